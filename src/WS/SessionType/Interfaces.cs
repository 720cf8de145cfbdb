using System;

namespace Telmeria.WS.SessionType
{
	/// <summary>
	/// ToString().ToLower() of a member is the login context sent to the service.
	/// </summary>
	public enum PasswordTypeEnum
	{
		password,
		Sysatia
	}

	public interface ISession
	{
		DateTime StartDate { get; }
		string Login { get; }
		string Id { get; }
		string Language { get; }
		string BillingCountry { get; }
	}

	public interface ISessionWithToken
	{
		string Token { get; }
		ISession Session { get; }
	}
}
