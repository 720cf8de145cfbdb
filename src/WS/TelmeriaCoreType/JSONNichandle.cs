/*
 * Maps a contact record from JSON for the INichandle interface. Converter creates it through the
 * parameterless constructor, and Json.NET fills each named property through its internal setter.
 * Every field except CreationDate is kept as text.
 */
using Newtonsoft.Json;
using System;

namespace Telmeria.WS.TelmeriaCoreType
{
	internal class JSONNichandle : INichandle
	{
		public JSONNichandle () {}
		
		[JsonProperty(PropertyName="city")]
		public string City { get; internal set; }
		
		[JsonProperty(PropertyName="fax")]
		public string Fax { get; internal set; }
		
		[JsonProperty(PropertyName="zip")]
		public string Zip { get; internal set; }
		
		[JsonProperty(PropertyName="name")]
		public string Name { get; internal set; }
		
		[JsonProperty(PropertyName="firstname")]
		public string Firstname { get; internal set; }
		
		[JsonProperty(PropertyName="area")]
		public string Area { get; internal set; }
		
		[JsonProperty(PropertyName="country")]
		public string Country { get; internal set; }
		
		[JsonProperty(PropertyName="organisation")]
		public string Organisation { get; internal set; }
		
		[JsonProperty(PropertyName="phone")]
		public string Phone { get; internal set; }
		
		[JsonProperty(PropertyName="email")]
		public string Email { get; internal set; }
		
		/// <summary>
		/// Plain text, unlike JSONUserData, which reads its legal form as an enum.
		/// </summary>
		[JsonProperty(PropertyName="legalform")]
		public string Legalform { get; internal set; }
		
		[JsonProperty(PropertyName="language")]
		public string Language { get; internal set; }
		
		[JsonProperty(PropertyName="state")]
		public string State { get; internal set; }
		
		[JsonProperty(PropertyName="customerZone")]
		public string CustomerZone { get; internal set; }
		
		[JsonProperty(PropertyName="address")]
		public string Address { get; internal set; }
		
		/// <summary>
		/// Not nullable: when absent it stays DateTime.MinValue, and a JSON null fails
		/// deserialization.
		/// </summary>
		[JsonProperty(PropertyName="creationDate")]
		public DateTime CreationDate { get; internal set; }
		
		[JsonProperty(PropertyName="id")]
		public string Id { get; internal set; }
		
		[JsonProperty(PropertyName="vat")]
		public string Vat { get; internal set; }
	}
}
