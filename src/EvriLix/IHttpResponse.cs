/*
 * Abstracts an HTTP response exposing its status code and text, name-value headers and body
 * stream; it can be closed or disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Telmeria.EvriLix
{
  public interface IHttpResponse : IDisposable
  {
    int StatusCode { get; }

    string StatusDescription { get; }

    Stream ResponseStream { get; }

    IEnumerable<KeyValuePair<string, string>> Headers { get; }

    void Close();
  }
}
