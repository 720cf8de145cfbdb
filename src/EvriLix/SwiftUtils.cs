/*
 * Looks up a header value by name, ignoring case, in any sequence of key/value pairs.
 */
using System.Linq;
using System.Collections.Generic;
using System;

namespace Telmeria.EvriLix
{
    static class SwiftUtils
    {
        public static string GetHeader(this IEnumerable<KeyValuePair<string, string>> headers, string name)
        {
            // Throws InvalidOperationException when no key matches.
            return headers.First(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        public static string GetHeaderOrDefault(this IEnumerable<KeyValuePair<string, string>> headers, string name)
        {
            // A miss yields the default pair, whose Value is null.
            return headers.FirstOrDefault(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        }
    }
}
