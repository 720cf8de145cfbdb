/*
 * Builds the three dispatcher base URLs from one root, which the TELMERIA_WS_URL environment
 * variable can override.
 */
namespace Telmeria.WS
{
	public class Dispatcher {
		
		/// <summary>
		/// Paths are appended without a separator, so an override must end with a slash.
		/// </summary>
		static readonly string Root = System.Environment.GetEnvironmentVariable("TELMERIA_WS_URL") ?? "https://api.service.example/";
		public static readonly string Sysatia = Root + "sysatia/r5/rest.dispatcher/";
		public static readonly string SessionHandler = Root + "sessionHandler/r4/rest.dispatcher/";
		public static readonly string Common = Root + "_applications/common/r1/rest.dispatcher/";
	}
}
