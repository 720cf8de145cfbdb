using System;

namespace Telmeria.EvriLix.Swift
{
    static class SwiftConstants
    {
        /// <summary>
        /// How long storage credentials are used before a failed call renews them.
        /// </summary>
        public static readonly TimeSpan TOKEN_TTL = TimeSpan.FromHours(12);

        /// <summary>
        /// How long an object marked as uploading is taken for an upload still in progress.
        /// </summary>
        public static readonly TimeSpan FILE_CREATETAG_TIMEOUT = TimeSpan.FromHours(12);
    }
}
