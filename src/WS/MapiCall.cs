/*
 * Sends form-encoded POST calls to a dispatcher URL and reads the JSON reply into a
 * JsonResponse<T>. Subclasses of RestRequestFactory decide how the Session is obtained through
 * GetNewSession. Request retries a call after refreshing the session when the server answers
 * NOT_CREDENTIALS. With a session, the parameters carry the session id and are signed with SHA-1
 * over the URL, the whitespace-free JSON, a random nonce and the session token. The
 * session-fetching overrides call InternalRequest with a null session, so getting a session is
 * itself an unsigned call that does not pass through the retry loop.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Telmeria.Sysatia.Interface.Exceptions;
using Telmeria.WS.SessionType;
using Telmeria.WS.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;

namespace Telmeria.WS
{
    /// <summary>
    /// RESTful API webservice call wrapper.
    /// </summary>
    public abstract class RestRequestFactory
    {
        private static readonly JsonSerializer _serializer;

        /// <summary>
        /// Gets the current session.
        /// </summary>
        /// <value>The session.</value>
        public ISessionWithToken Session { get; private set; }

        /// <summary>
        /// Refreshs the session.
        /// </summary>
        public void RefreshSession()
        {
            // Replaces the session with whatever the subclass returns, which may be null; failures
            // from GetNewSession propagate to the caller.
            Session = GetNewSession();
        }

        static RestRequestFactory()
        {
            // Registers the interface-to-class converters so that answers with interface-typed
            // members can be deserialized; parameters are serialized separately with JsonConvert's
            // defaults.
            _serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = Converter.Converters });
        }

        /// <summary>
        /// Gets a new session.
        /// </summary>
        /// <returns>The new session</returns>
        protected abstract ISessionWithToken GetNewSession();

        private static byte[] EncodeFormData(Dictionary<string, string> data)
        {
            // Only values are URL-encoded, because the keys are the fixed field names
            // InternalRequest uses; for example, params {} is sent as params=%7b%7d, and pairs are
            // joined by &.
            var p = data.Select(d => string.Format("{0}={1}", d.Key, HttpUtility.UrlEncode(d.Value)));
            return Encoding.UTF8.GetBytes(string.Join("&", p));
        }

        /// <summary>
        /// Perform a RESTful API call
        /// </summary>
        /// <returns>The deserialized call result.</returns>
        /// <param name="restDispatcher">REST Dispatcher</param>
        /// <param name="function">REST function</param>
        /// <param name="parameters">REST call params</param>
        /// <typeparam name="T">Expected type returned by the RESTful API</typeparam>
        public JsonResponse<T> Request<T>(string restDispatcher, string function, object parameters = null)
        {
            JsonResponse<T> response = null;
            // Request does not throw on an error answer, so callers use Check or CheckAnswer on
            // the result. It makes at most five attempts and stops at the first answer with no
            // error or with any status other than NOT_CREDENTIALS. Otherwise it refreshes the
            // session and tries again, so after five credential failures the last failed response
            // is returned.
            for (int i = 0; i < 5; i++)
            {
                response = InternalRequest<T>(restDispatcher, function, Session, parameters);
                if (response.error == null || response.error.Status != WebserviceStatus.NOT_CREDENTIALS)
                    break;
                RefreshSession();
            }
            return response;
        }

        /// <summary>
        /// Internals the request.
        /// </summary>
        /// <returns>The request.</returns>
        /// <param name="restDispatcher">Rest dispatcher.</param>
        /// <param name="function">Function.</param>
        /// <param name="sess">Sess.</param>
        /// <param name="parameters">Parameters.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        protected virtual JsonResponse<T> InternalRequest<T>(string restDispatcher, string function, ISessionWithToken sess, object parameters = null)
        {
            // Dispatcher constants already end with '/', so this only matters for other roots; it
            // keeps function a separate path segment.
            if (!restDispatcher.EndsWith("/", StringComparison.Ordinal))
                restDispatcher += '/';

            // A sorted dictionary fixes the property order of the serialized JSON, so the same
            // parameters always produce the same signed text.
            var par = new SortedDictionary<string, object>();
            if (parameters != null)
            {
                // Reads every public instance property of the argument, so an anonymous object
                // such as new { anonymous = true } becomes {"anonymous":true}.
                foreach (var p in parameters.GetType().GetProperties())
                {
                    par[p.Name] = p.GetValue(parameters, null);
                }
            }

            var url = restDispatcher + function;
            var formDict = new Dictionary<string, string>(3);
            // Without a session the call is unsigned: session is empty and no nonce or sign field
            // is sent.
            if (sess == null)
            {
                formDict["session"] = string.Empty;
                formDict["params"] = Newtonsoft.Json.JsonConvert.SerializeObject(par);
            }
            else
            {
                // Added before serializing so the session id is part of the signed text; it
                // replaces any caller property of the same name.
                par["sessionId"] = sess.Session.Id;
                var jsonP = Newtonsoft.Json.JsonConvert.SerializeObject(par);
                var sha1 = System.Security.Cryptography.SHA1.Create();
                var nonceBytes = new byte[4];
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    rng.GetBytes(nonceBytes);
                }
                // Clearing the sign bit keeps the nonce in 0..2147483647; bytes read as -5 give -5
                // & int.MaxValue = 2147483643.
                string nonce = (BitConverter.ToInt32(nonceBytes, 0) & int.MaxValue).ToString();
                // The signed text is url+params+nonce+token, with all whitespace removed from
                // params, including inside string values, while params are sent unchanged; the
                // 20-byte hash becomes 40 lowercase hex digits.
                var hash =
                    sha1.ComputeHash(
                        Encoding.UTF8.GetBytes(
                            string.Format("{0}+{1}+{2}+{3}",
                            url, System.Text.RegularExpressions.Regex.Replace(jsonP, @"\s", string.Empty), nonce, sess.Token)));
                formDict["nonce"] = nonce;
                formDict["sign"] = string.Concat(hash.Select(b => b.ToString("x2")));
                formDict["session"] = sess.Session.Id;
                formDict["params"] = jsonP;
            }
            var formData = EncodeFormData(formDict);

            // ContentLength is set from the encoded bytes before the body is written.
            var webRequest = HttpWebRequest.Create(url) as HttpWebRequest;
            webRequest.Method = "POST";
            webRequest.ContentLength = formData.Length;
            webRequest.ContentType = "application/x-www-form-urlencoded";
            try
            {
                using (var stream = webRequest.GetRequestStream())
                {
                    stream.Write(formData, 0, formData.Length);
                }
                // Error HTTP statuses surface as WebException and become NetworkError; JSON parse
                // failures are not caught here and propagate as they are.
                using (var webResponse = webRequest.GetResponse() as HttpWebResponse)
                {
                    return _serializer.Deserialize<JsonResponse<T>>(
                        new JsonTextReader(new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8)));
                }
            }
            catch (WebException ex)
            {
                throw new NetworkError("WebException while making WS call", ex.Message, ex);
            }
        }
    }

    public class SessionLessRequestFactory : RestRequestFactory
    {
        /// <summary>
        /// Created on first access of Instance and then reused.
        /// </summary>
        private static SessionLessRequestFactory _instance;

        public SessionLessRequestFactory() : base()
        {
        }

        public static SessionLessRequestFactory Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SessionLessRequestFactory();
                }
                return _instance;
            }
        }

        protected override ISessionWithToken GetNewSession()
        {
            // A null session keeps every call unsigned, and a refresh from Request yields null
            // again.
            return null;
        }
    }

    public class AnonymousRequestFactory : RestRequestFactory
    {
        private static AnonymousRequestFactory _instance;
        /// <summary>
        /// Serializes creation so that concurrent first accesses build only one instance.
        /// </summary>
        private static readonly object _instanceLock = new object();

        public AnonymousRequestFactory() : base()
        {

        }

        public static AnonymousRequestFactory Instance
        {
            get
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        var instance = new AnonymousRequestFactory();
                        // Fetches the anonymous session at once, so the first access performs a
                        // network call; the instance is handed out only once it has its session.
                        instance.RefreshSession();
                        _instance = instance;
                    }
                }
                return _instance;
            }
        }

        protected override ISessionWithToken GetNewSession()
        {
            // Uses InternalRequest directly with no session, so a failing fetch is not retried;
            // CheckAnswer throws WebServiceException if the answer has an error.
            var resp = InternalRequest<JSONSessionWithToken>(Dispatcher.SessionHandler, "getAnonymousSession", null, new { anonymous = true });

            return resp.CheckAnswer();
        }
    }

    /// <summary>
    /// Returns a session ID linked to an Sysatia account.
    /// </summary>
    public class RegisteredSessionFactory : RestRequestFactory
    {
        /// <summary>
        /// Kept so that each refresh can log in again with the same credentials.
        /// </summary>
        private readonly string Username;
        private readonly string Password;
        private readonly PasswordTypeEnum Context;

        public RegisteredSessionFactory(string username, string password, PasswordTypeEnum context = PasswordTypeEnum.Sysatia)
            : base()
        {
            Username = username;
            Password = password;
            Context = context;
            // The constructor performs the login call, so a bad login or a network failure throws
            // here and no factory is returned.
            RefreshSession();
        }

        protected override ISessionWithToken GetNewSession()
        {
            // context is the lowercase enum name, so PasswordTypeEnum.Sysatia sends "sysatia"; the
            // anonymous flag is sent as true here too.
            return
                InternalRequest<JSONSessionWithToken>(Dispatcher.SessionHandler, "login",
                    null, new { login = Username, password = Password, context = Context.ToString().ToLower(), anonymous = true }).
                        CheckAnswer();
        }
    }
}
