/*
 * Builds authenticated HTTP requests against a Swift endpoint: a resource name and query pairs are
 * encoded onto the credentials' endpoint URI, and an X-Auth-Token header is appended.
 * SwiftContainer sends each of its calls through RequestResponse, which returns the response for
 * the caller to dispose.
 */
#region Statements

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

#endregion

namespace Telmeria.EvriLix.Swift
{
    internal class SwiftClient
    {
        /// <summary>
        /// Supplies the endpoint and the token, both read again on each request.
        /// </summary>
        private readonly SwiftCredentialsHolder _credentials;

        #region Ctor

        public SwiftClient(SwiftCredentialsHolder credentials, System.Threading.CancellationToken cancelToken)
        {
            _credentials = credentials;
            CancelToken = cancelToken;
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Passed to every request this client builds.
        /// </summary>
        public readonly System.Threading.CancellationToken CancelToken;

        public IHttpRequest Request(
            string method,
            string resource,
            IEnumerable<KeyValuePair<string, string>> query = null,
            IEnumerable<KeyValuePair<string, string>> headers = null)
        {
            UriBuilder builder = new UriBuilder(_credentials.Endpoint);
            if (!string.IsNullOrEmpty(resource))
            {
                // HttpUtility.UrlEncode turns spaces into '+', which a path would keep literally,
                // so they are rewritten as %20. Slashes are encoded too, so a name containing '/'
                // stays a single path segment.
                builder.Path += '/' + System.Web.HttpUtility.UrlEncode(resource, Encoding.UTF8).Replace("+", "%20");
            }

            if (null != query)
            {
                // Replaces any query already on the endpoint.
                builder.Query = EncodeUriQuery(query);
            }

            KeyValuePair<string, string>[] authHeader = {new KeyValuePair<string, string>("X-Auth-Token", _credentials.Token)};
            // The token header goes after any headers the caller passed.
            headers = headers == null ? authHeader : headers.Concat(authHeader);
            return HttpFactory.Request(method, builder.Uri, headers, CancelToken);
        }

        public IHttpResponse RequestResponse(
            string method,
            string resource,
            IEnumerable<KeyValuePair<string, string>> query = null,
            IEnumerable<KeyValuePair<string, string>> headers = null)
        {
            // The request is released with the returned response, which the caller owns and must
            // dispose; without a response it is released at once.
            var req = this.Request(method, resource, query, headers);
            try
            {
                return req.GetResponse();
            }
            catch
            {
                req.Dispose();
                throw;
            }
        }

        #endregion

        #region Utils

        /// <summary>
        /// Joins the pairs as key=value with '&amp;' and encodes only the values, so ("prefix", "a
        /// b") gives "prefix=a+b"; keys are sent as they are.
        /// </summary>
        private static string EncodeUriQuery(IEnumerable<KeyValuePair<string, string>> query)
        {
            var pairs = query.Select(p => string.Format("{0}={1}", p.Key, System.Web.HttpUtility.UrlEncode(p.Value)));

            return string.Join("&", pairs);
        }

        #endregion
    }
}
