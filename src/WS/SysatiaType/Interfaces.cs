using Telmeria.WS.SessionType;
using System;
using System.Collections.Generic;

namespace Telmeria.WS.SysatiaType
{
	public enum SysatiaOfferEnum
	{
		Unknown,
		Trial,
		Paid
	}

	public enum SysatiaStatusEnum
	{
		OK,
		CREATION,
		CLOSED
	}

	public enum SysatiaFeatureEnum
	{
		publication
	}

	public enum PublishModeEnum
	{
		Public
	}

	public enum ResourceTypeEnum
	{
		Container,
		FileObject
	}

	public enum LegalFormEnum
	{
		individual,
		corporation
	}

	public interface IPublicationParameters
	{
		string Language { get; }
		PublishModeEnum? Privileges { get; }
		string Message { get; }
		string Method { get; }
		long? Delay { get; }
		ResourceTypeEnum FileResourceType { get; }
		List<string> Emails { get; }
	}

	public interface IQuotaStruct
	{
		long Used { get; }
		long Quota { get; }
	}

	public interface IPublishUrl
	{
		string ContainerName { get; }
		string FileResource { get; }
		string DirectUrl { get; }
		PublishModeEnum Mode { get; }
		string IndirectUrl { get; }
		string Message { get; }
		DateTime CreationDate { get; }
		DateTime ExpirationDate { get; }
	}

	public interface INewSysatiaStruct
	{
		ISessionWithToken Session { get; }
		string SysatiaId { get; }
	}

	public interface IContract
	{
		string NormalFileName { get; }
		string Name { get; }
		string Url { get; }
		string Text { get; }
		DateTime PublishDate { get; }
		string Version { get; }
	}

	public interface IUserData
	{
		string City { get; }
		string Zip { get; }
		string Name { get; }
		string Language { get; }
		string Firstname { get; }
		string Organisation { get; }
		string CountryCode { get; }
		LegalFormEnum? LegalForm { get; }
		string Phone { get; }
		string Address { get; }
		string Email { get; }
		string Vat { get; }
	}

	public interface IPublicationInformations
	{
		string Owner { get; }
		string Comment { get; }
		string Id { get; }
		DateTime ExpirationDate { get; }
	}

	public interface IOrderStruct
	{
		long OrderId { get; }
		string TotalPrice { get; }
		string OrderUrl { get; }
		string TotalPriceWithVat { get; }
		string OrderPassword { get; }
		string Vat { get; }
	}

	public interface ISysatiaFullStruct
	{
		SysatiaStatusEnum Status { get; }
		string Domain { get; }
		string Used { get; }
		string Name { get; }
		DateTime? LastConnectionDate { get; }
		SysatiaOfferEnum Offer { get; }
		string Url { get; }
		string Quota { get; }
		string Email { get; }
		List<SysatiaFeatureEnum> ActivatedFeatures { get; }
		long Version { get; }
		DateTime? ExpirationDate { get; }
		ICredentialsStruct Credentials { get; }
		DateTime? CreationDate { get; }
		string Id { get; }
	}

	public interface ISysatiaStruct
	{
		SysatiaStatusEnum Status { get; }
		string Name { get; }
		SysatiaOfferEnum Offer { get; }
		string Nic { get; }
		long? InfraVersion { get; }
		DateTime? CreationDate { get; }
		string Id { get; }
	}

	public interface ICredentialsStruct
	{
		string Username { get; }
		string Secret { get; }
	}
}
