/*
 * Holds the endpoint and token for one Swift session, records when the holder was created, and
 * makes SwiftClient instances that share it.
 */
#region Statements

using System;

#endregion

namespace Telmeria.EvriLix.Swift
{
    internal class SwiftCredentialsHolder
    {
        public readonly SysatiaSwiftAccount Account;
        public readonly Uri Endpoint;
        public readonly string Token;
        public readonly DateTime StartDate;

        public SwiftCredentialsHolder(SysatiaSwiftAccount account, Uri endpoint, string token)
        {
            Account = account;
            Endpoint = endpoint;
            Token = token;
            StartDate = DateTime.UtcNow;
        }

        /// <summary>
        /// True while less than TOKEN_TTL has passed since this holder was constructed.
        /// </summary>
        public bool IsAlive
        {
            get { return DateTime.UtcNow - StartDate < SwiftConstants.TOKEN_TTL; }
        }

        public SwiftClient CreateClient(System.Threading.CancellationToken token)
        {
            return new SwiftClient(this, token);
        }
    }
}
