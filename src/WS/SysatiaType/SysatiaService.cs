/*
 * Json.NET targets for the answers and parameters of the account-related calls, each created
 * through the interface mapping in Converter. Enum members marked with StringEnumConverter accept
 * enum names as strings. Nullable members stay null when the JSON lacks them or holds null, and
 * non-nullable value members keep their default value when absent. Members typed as interfaces,
 * such as sessions and credentials, are themselves built through the same converters.
 */
using Newtonsoft.Json;
using Telmeria.WS.SessionType;
using System;
using System.Collections.Generic;

namespace Telmeria.WS.SysatiaType
{

	/// <summary>
	/// Describes how a publication is made; Privileges and Delay are nullable, so an unset value
	/// stays distinct from a real one.
	/// </summary>
	internal class JSONPublicationParameters : IPublicationParameters
	{
		public JSONPublicationParameters () {}
		
		[JsonProperty(PropertyName="language")]
		public  string Language { get; internal set; }
		
		/// <summary>
		/// With a nullable enum, a JSON null gives null instead of failing.
		/// </summary>
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		[JsonProperty(PropertyName="privileges")]
		public  PublishModeEnum? Privileges { get; internal set; }
		
		[JsonProperty(PropertyName="message")]
		public  string Message { get; internal set; }
		
		[JsonProperty(PropertyName="method")]
		public  string Method { get; internal set; }
		
		[JsonProperty(PropertyName="delay")]
		public  long? Delay { get; internal set; }
		
		/// <summary>
		/// Not nullable, so when the member is absent the enum keeps its zero value.
		/// </summary>
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		[JsonProperty(PropertyName="fileResourceType")]
		public  ResourceTypeEnum FileResourceType { get; internal set; }
		
		/// <summary>
		/// The list is null, not empty, when emails is absent.
		/// </summary>
		[JsonProperty(PropertyName="emails")]
		public  List<string> Emails { get; internal set; }
	}



	/// <summary>
	/// Storage usage as two 64-bit counts; both are 0 when absent.
	/// </summary>
	internal class JSONQuotaStruct : IQuotaStruct
	{
		public JSONQuotaStruct () {}
		
		[JsonProperty(PropertyName="used")]
		public  long Used { get; internal set; }
		
		[JsonProperty(PropertyName="quota")]
		public  long Quota { get; internal set; }
	}


	/// <summary>
	/// Publication result; Mode has no nullable form, so a missing mode keeps the enum's zero
	/// value.
	/// </summary>
	internal class JSONPublishUrl : IPublishUrl
	{
		public JSONPublishUrl () {}
		
		[JsonProperty(PropertyName="containerName")]
		public  string ContainerName { get; internal set; }
		
		[JsonProperty(PropertyName="fileResource")]
		public  string FileResource { get; internal set; }
		
		[JsonProperty(PropertyName="directUrl")]
		public  string DirectUrl { get; internal set; }
		
		[JsonProperty(PropertyName="mode")]
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public  PublishModeEnum Mode { get; internal set; }
		
		[JsonProperty(PropertyName="indirectUrl")]
		public  string IndirectUrl { get; internal set; }
		
		[JsonProperty(PropertyName="message")]
		public  string Message { get; internal set; }
		
		/// <summary>
		/// Non-nullable dates stay DateTime.MinValue when absent, and a JSON null here fails
		/// deserialization.
		/// </summary>
		[JsonProperty(PropertyName="creationDate")]
		public  DateTime CreationDate { get; internal set; }
		
		[JsonProperty(PropertyName="expirationDate")]
		public  DateTime ExpirationDate { get; internal set; }
	}


	internal class JSONNewSysatiaStruct : INewSysatiaStruct
	{
		public JSONNewSysatiaStruct () {}
		
		/// <summary>
		/// Interface-typed, so Converter builds a JSONSessionWithToken, which in turn builds its
		/// inner JSONSession.
		/// </summary>
		[JsonProperty(PropertyName="session")]
		public  ISessionWithToken Session { get; internal set; }
		
		[JsonProperty(PropertyName="sysatiaId")]
		public  string SysatiaId { get; internal set; }
	}

	/// <summary>
	/// Contract text and metadata; Version is a string here.
	/// </summary>
	internal class JSONContract : IContract
	{
		public JSONContract () {}
		
		[JsonProperty(PropertyName="normalFileName")]
		public string NormalFileName { get; internal set; }
		
		[JsonProperty(PropertyName="name")]
		public string Name { get; internal set; }
		
		[JsonProperty(PropertyName="url")]
		public string Url { get; internal set; }
		
		[JsonProperty(PropertyName="text")]
		public string Text { get; internal set; }
		
		[JsonProperty(PropertyName="publishDate")]
		public DateTime PublishDate { get; internal set; }
		
		[JsonProperty(PropertyName="version")]
		public string Version { get; internal set; }
	}



	/// <summary>
	/// Account holder data; every field is text except LegalForm.
	/// </summary>
	internal class JSONUserData : IUserData
	{
		public JSONUserData () {}
		
		[JsonProperty(PropertyName="city")]
		public string City { get; internal set; }
		
		[JsonProperty(PropertyName="zip")]
		public string Zip { get; internal set; }
		
		[JsonProperty(PropertyName="name")]
		public string Name { get; internal set; }
		
		[JsonProperty(PropertyName="language")]
		public string Language { get; internal set; }
		
		[JsonProperty(PropertyName="firstname")]
		public string Firstname { get; internal set; }
		
		[JsonProperty(PropertyName="organisation")]
		public string Organisation { get; internal set; }
		
		[JsonProperty(PropertyName="countryCode")]
		public string CountryCode { get; internal set; }
		
		/// <summary>
		/// Nullable, so a missing or null legalForm stays null.
		/// </summary>
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		[JsonProperty(PropertyName="legalForm")]
		public LegalFormEnum? LegalForm { get; internal set; }
		
		[JsonProperty(PropertyName="phone")]
		public string Phone { get; internal set; }
		
		[JsonProperty(PropertyName="address")]
		public string Address { get; internal set; }
		
		[JsonProperty(PropertyName="email")]
		public string Email { get; internal set; }
		
		[JsonProperty(PropertyName="vat")]
		public string Vat { get; internal set; }
	}

	/// <summary>
	/// Publication summary; ExpirationDate is not nullable, unlike the dates of the account
	/// records.
	/// </summary>
	internal class JSONPublicationInformations : IPublicationInformations
	{
		public JSONPublicationInformations () {}
		
		[JsonProperty(PropertyName="owner")]
		public string Owner { get; internal set; }
		
		[JsonProperty(PropertyName="comment")]
		public string Comment { get; internal set; }
		
		[JsonProperty(PropertyName="id")]
		public string Id { get; internal set; }
		
		[JsonProperty(PropertyName="expirationDate")]
		public DateTime ExpirationDate { get; internal set; }
	}


	/// <summary>
	/// Order result; prices and VAT are kept as the strings the server sends, with no numeric
	/// parsing.
	/// </summary>
	internal class JSONOrderStruct : IOrderStruct
	{
		public JSONOrderStruct () {}
		
		[JsonProperty(PropertyName="orderId")]
		public long OrderId { get; internal set; }
		
		[JsonProperty(PropertyName="totalPrice")]
		public string TotalPrice { get; internal set; }
		
		[JsonProperty(PropertyName="orderUrl")]
		public string OrderUrl { get; internal set; }
		
		[JsonProperty(PropertyName="totalPriceWithVat")]
		public string TotalPriceWithVat { get; internal set; }
		
		[JsonProperty(PropertyName="orderPassword")]
		public string OrderPassword { get; internal set; }
		
		[JsonProperty(PropertyName="vat")]
		public string Vat { get; internal set; }
	}

	/// <summary>
	/// Full account record; Used and Quota are strings here, unlike the long counts in
	/// JSONQuotaStruct.
	/// </summary>
	internal class JSONSysatiaFullStruct : ISysatiaFullStruct
	{
		public JSONSysatiaFullStruct () {}
		
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		[JsonProperty(PropertyName="status")]
		public SysatiaStatusEnum Status { get; internal set; }
		
		[JsonProperty(PropertyName="domain")]
		public string Domain { get; internal set; }
		
		[JsonProperty(PropertyName="used")]
		public string Used { get; internal set; }
		
		[JsonProperty(PropertyName="name")]
		public string Name { get; internal set; }
		
		/// <summary>
		/// The three dates here are nullable, so a null date is accepted.
		/// </summary>
		[JsonProperty(PropertyName="lastConnectionDate")]
		public DateTime? LastConnectionDate { get; internal set; }
		
		[JsonProperty(PropertyName="offer")]
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public SysatiaOfferEnum Offer { get; internal set; }
		
		[JsonProperty(PropertyName="url")]
		public string Url { get; internal set; }
		
		[JsonProperty(PropertyName="quota")]
		public string Quota { get; internal set; }
		
		[JsonProperty(PropertyName="email")]
		public string Email { get; internal set; }
		
		/// <summary>
		/// Items are read without StringEnumConverter, so the JSON must supply values Json.NET can
		/// map to SysatiaFeatureEnum.
		/// </summary>
		[JsonProperty(PropertyName="activatedFeatures")]
		public List<SysatiaFeatureEnum> ActivatedFeatures { get; internal set; }
		
		/// <summary>
		/// Numeric here, unlike the string version of JSONContract.
		/// </summary>
		[JsonProperty(PropertyName="version")]
		public long Version { get; internal set; }
		
		[JsonProperty(PropertyName="expirationDate")]
		public DateTime? ExpirationDate { get; internal set; }
		
		/// <summary>
		/// Built as JSONCredentialsStruct through Converter; null when the JSON has no credentials.
		/// </summary>
		[JsonProperty(PropertyName="credentials")]
		public ICredentialsStruct Credentials { get; internal set; }
		
		[JsonProperty(PropertyName="creationDate")]
		public DateTime? CreationDate { get; internal set; }
		
		[JsonProperty(PropertyName="id")]
		public string Id { get; internal set; }
	}

	/// <summary>
	/// Short account record with status, offer and identifiers only.
	/// </summary>
	internal class JSONSysatiaStruct : ISysatiaStruct
	{
		public JSONSysatiaStruct () {}
		
		[JsonProperty(PropertyName="status")]
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public SysatiaStatusEnum Status { get; internal set; }
		
		[JsonProperty(PropertyName="name")]
		public string Name { get; internal set; }
		
		[JsonProperty(PropertyName="offer")]
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public SysatiaOfferEnum Offer { get; internal set; }
		
		[JsonProperty(PropertyName="nic")]
		public string Nic { get; internal set; }
		
		/// <summary>
		/// Nullable, so an absent or null infraVersion stays null.
		/// </summary>
		[JsonProperty(PropertyName="infraVersion")]
		public long? InfraVersion { get; internal set; }
		
		[JsonProperty(PropertyName="creationDate")]
		public DateTime? CreationDate { get; internal set; }
		
		[JsonProperty(PropertyName="id")]
		public string Id { get; internal set; }
	}

	/// <summary>
	/// Username and secret, read as plain strings.
	/// </summary>
	internal class JSONCredentialsStruct : ICredentialsStruct
	{
		public JSONCredentialsStruct () {}
		
		[JsonProperty(PropertyName="username")]
		public string Username { get; internal set; }
		
		[JsonProperty(PropertyName="secret")]
		public string Secret { get; internal set; }
	}
}
