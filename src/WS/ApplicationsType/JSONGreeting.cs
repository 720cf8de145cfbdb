/*
 * Holds the greeting data carried in a JSON answer. Converter maps IGreeting to this class, and
 * Json.NET fills the internal setters because each property has a JsonProperty name.
 */
using Newtonsoft.Json;
using Telmeria.Sysatia.Interface.Exceptions;
using System.Web;
using System.Security.Cryptography;
using Telmeria.WS.Util;
using Telmeria.WS.SessionType;

namespace Telmeria.WS.ApplicationsType
{
	internal class JSONGreeting : IGreeting
	{
		/// <summary>
		/// The parameterless constructor satisfies the new() constraint that ConcreteTypeConverter
		/// needs to create the object.
		/// </summary>
		public JSONGreeting () {}
		
		[JsonProperty(PropertyName="upgradeNeeded")]
		public bool UpgradeNeeded { get; internal set; }
		
		[JsonProperty(PropertyName="trackingEnable")]
		public bool TrackingEnable { get; internal set; }
		
		[JsonProperty(PropertyName="canContinue")]
		public bool CanContinue { get; internal set; }
		
		[JsonProperty(PropertyName="ratingEnable")]
		public bool RatingEnable { get; internal set; }
		
		[JsonProperty(PropertyName="flashMessage")]
		public string FlashMessage { get; internal set; }
		
		[JsonProperty(PropertyName="upgradeLink")]
		public string UpgradeLink { get; internal set; }
	}
}
