/*
 * Abstracts an HTTP request that provides a body stream and returns its response.
 */
using System;
using System.IO;

namespace Telmeria.EvriLix
{
  public interface IHttpRequest : IDisposable
  {
    IHttpResponse GetResponse();

    Stream GetRequestStream();
  }
}
