using System;

namespace Telmeria.Sysatia.Interface.Exceptions
{
    /// <summary>
    /// The log-in failed or the session expired; UserMessage is the text to show the user.
    /// </summary>
    public class LoginException : Exception
    {
        public LoginException(string message, string userMessage, Exception inner = null) : base(message, inner)
        {
            UserMessage = userMessage;
        }

        public string UserMessage { get; private set; }
    }

    /// <summary>
    /// The static instances are thrown as they are, so callers may compare them by reference.
    /// </summary>
    public class StorageError : Exception
    {
        public static readonly StorageError FileNotFound = new StorageError("File not found");
        public static readonly StorageError IncorrectSize = new StorageError("Incorrect size");
        public static readonly StorageError HashCheckFailed = new StorageError("Hash check failed");
        public static readonly StorageError QuotaExceeded = new StorageError("Quota exceeded");
        public static readonly StorageError ContainerAlreadyExists = new StorageError("Container already exists");
        public static readonly StorageError ContanierNotEmpty = new StorageError("Container not empty");
        public static readonly StorageError ContainerMissing = new StorageError("Container missing");

        public StorageError(string message) : base(message)
        {
        }
    }

    public class NetworkError : Exception
    {
        public static readonly NetworkError TimeoutError = new NetworkError("Timeout", null, null);

        public NetworkError(string message, string detail, Exception inner) : base(message, inner)
        {
            Detail = detail;
        }

        public string Detail { get; private set; }
    }
}
