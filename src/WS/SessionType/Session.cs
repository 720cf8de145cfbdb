/*
 * Maps the session JSON returned by the session handler. The outer object carries the token used
 * to sign calls. Its inner session object, built as JSONSession through Converter, carries the id
 * sent with each call.
 */
using System;
using Newtonsoft.Json;

namespace Telmeria.WS.SessionType
{

	internal class JSONSession : ISession
	{
		public JSONSession () {}
		
		[JsonProperty(PropertyName="startDate")]
		public DateTime StartDate { get; internal set; }
		
		[JsonProperty(PropertyName="login")]
		public string Login { get; internal set; }
		
		[JsonProperty(PropertyName="id")]
		public string Id { get; internal set; }
		
		[JsonProperty(PropertyName="language")]
		public string Language { get; internal set; }
		
		[JsonProperty(PropertyName="billingCountry")]
		public string BillingCountry { get; internal set; }
	}


	internal class JSONSessionWithToken : ISessionWithToken
	{
		public JSONSessionWithToken () {}
		
		[JsonProperty(PropertyName="token")]
		public string Token { get; internal set; }
		
		[JsonProperty(PropertyName="session")]
		public ISession Session { get; internal set; }
	}
}
