using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Telmeria.Sysatia.Interface.Exceptions;

namespace Telmeria.EvriLix
{
    /// <summary>
    /// Makes the storage HTTP requests. The bandwidth limits are in bytes per second, 0 for no
    /// limit, and are read at each read or write so a change applies at once.
    /// </summary>
    static class HttpFactory
    {
        public static long UploadBandwidth { get; set; }

        public static long DownloadBandwidth { get; set; }

        public static IHttpRequest Request(string method, Uri uri, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancelToken)
        {
            var req = (HttpWebRequest) WebRequest.Create(uri);
            req.Method = method;
            req.AllowWriteStreamBuffering = false;
            foreach (var h in headers)
            {
                switch (h.Key.ToLowerInvariant())
                {
                    case "content-length":
                        req.ContentLength = long.Parse(h.Value);
                        break;
                    case "content-type":
                        req.ContentType = h.Value;
                        break;
                    default:
                        req.Headers[h.Key] = h.Value;
                        break;
                }
            }

            return new HttpRequest(req, cancelToken);
        }

        class HttpRequest : IHttpRequest
        {
            readonly HttpWebRequest _request;
            readonly CancellationToken _cancelToken;
            readonly CancellationTokenRegistration _registration;

            public HttpRequest(HttpWebRequest request, CancellationToken cancelToken)
            {
                _request = request;
                _cancelToken = cancelToken;
                _registration = cancelToken.Register(request.Abort);
            }

            public Stream GetRequestStream()
            {
                return new ThrottledStream(Call(_request.GetRequestStream), () => UploadBandwidth);
            }

            /// <summary>
            /// Every HTTP status gives a response but 401, which is the session error that makes
            /// the caller renew its credentials.
            /// </summary>
            public IHttpResponse GetResponse()
            {
                var resp = Call(() =>
                {
                    try
                    {
                        return (HttpWebResponse) _request.GetResponse();
                    }
                    catch (WebException e) when (e.Response is HttpWebResponse)
                    {
                        return (HttpWebResponse) e.Response;
                    }
                });

                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    resp.Dispose();
                    throw new LoginException("Storage refused the token for " + _request.RequestUri, null);
                }

                return new HttpResponse(resp, this);
            }

            T Call<T>(Func<T> call)
            {
                try
                {
                    return call();
                }
                catch (WebException e)
                {
                    _cancelToken.ThrowIfCancellationRequested();
                    throw new NetworkError("WebException while calling storage", e.Message, e);
                }
            }

            public void Dispose()
            {
                _registration.Dispose();
            }
        }

        class HttpResponse : IHttpResponse
        {
            readonly HttpWebResponse _response;
            readonly HttpRequest _request;

            public HttpResponse(HttpWebResponse response, HttpRequest request)
            {
                _response = response;
                _request = request;
                // Copied with lower-case names, so they stay readable once the response is closed.
                Headers = response.Headers.AllKeys.Select(k => new KeyValuePair<string, string>(k.ToLowerInvariant(), response.Headers[k])).ToList();
            }

            public int StatusCode
            {
                get { return (int) _response.StatusCode; }
            }

            public string StatusDescription
            {
                get { return _response.StatusDescription; }
            }

            public Stream ResponseStream
            {
                get { return new ThrottledStream(_response.GetResponseStream(), () => DownloadBandwidth); }
            }

            public IEnumerable<KeyValuePair<string, string>> Headers { get; private set; }

            public void Close()
            {
                _response.Close();
            }

            public void Dispose()
            {
                _response.Dispose();
                _request.Dispose();
            }
        }

        /// <summary>
        /// Sleeps after each read or write for as long as its bytes take at the current limit.
        /// </summary>
        class ThrottledStream : Stream
        {
            readonly Stream _inner;
            readonly Func<long> _limit;

            public ThrottledStream(Stream inner, Func<long> limit)
            {
                _inner = inner;
                _limit = limit;
            }

            void Wait(int bytes)
            {
                long limit = _limit();
                if (limit > 0 && bytes > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds((double) bytes / limit));
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int r = _inner.Read(buffer, offset, count);
                Wait(r);
                return r;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                _inner.Write(buffer, offset, count);
                Wait(count);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _inner.Dispose();
                }

                base.Dispose(disposing);
            }

            public override bool CanRead { get { return _inner.CanRead; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return _inner.CanWrite; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { _inner.Flush(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }
}
