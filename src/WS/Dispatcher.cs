namespace Telmeria.WS
{
	public class Dispatcher {
		
		/// <summary>
		/// All three end with a slash, which InternalRequest also appends when it is missing.
		/// </summary>
		public static readonly string Sysatia = "https://api.service.example/sysatia/r5/rest.dispatcher/";
		public static readonly string SessionHandler = "https://api.service.example/sessionHandler/r4/rest.dispatcher/";
		public static readonly string Common = "https://api.service.example/_applications/common/r1/rest.dispatcher/";
	}
}
