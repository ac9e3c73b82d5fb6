/*
 * Declares the HTTP contract used across the code. Every request method returns a promise that
 * settles to either a response or an Error. A response exposes the status, error, final URL and
 * headers, plus the body as bytes, text or texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLBENIX
{
  public interface IHttpResponse
  {
    uint status { get; }
    string error { get; }
    Uri url { get; }
    /// <summary>
    /// Each header name maps to a list because a header can appear more than once in a response.
    /// </summary>
    Dictionary<string, List<string>> headers { get; }
    byte[] bodyBytes { get; }
    string bodyText { get; }
    Texture2D bodyTexture { get; }
  };

  public interface IHttp
  {
    Promise<IHttpResponse, Error> Get(Uri url, HttpOptions options = null);
    Promise<IHttpResponse, Error> Get(Uri url, Dictionary<string,string> headers, HttpOptions options = null);
    Promise<IHttpResponse, Error> Post(Uri url, byte[] postData, HttpOptions options = null);
    Promise<IHttpResponse, Error> Post(Uri url, byte[] postData, Dictionary<string, string> headers, HttpOptions options = null);
  };
}
