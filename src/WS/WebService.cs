using System;

namespace Telmeria.WS
{
	/// <summary>
	/// The "status" number of a reply's error block.
	/// </summary>
	public enum WebserviceStatus
	{
		BAD_PARAMETERS = 1,
		NOT_CREDENTIALS = 2,
		BAD_LOGIN = 3
	}

	public class WebServiceException : Exception
	{
		public WebServiceException(WebserviceStatus status, string message) : base(message)
		{
			Status = status;
		}

		public WebserviceStatus Status { get; private set; }
	}
}
