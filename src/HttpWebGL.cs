/*
 * Sends HTTP requests on WebGL by handing each one to the surrounding page instead of opening a
 * connection. The four public overloads only choose the method and whether headers or a body go
 * along, then meet in Request. Request registers a one-shot callback with the ServiceProvider's
 * ExternalCallback and passes the id it gets back as the last argument of
 * Application.ExternalCall. When the page answers under that id, the JSON is parsed into a
 * PageResponse and wrapped in an HttpWebGLResponse to accept the promise; a parse failure rejects
 * it instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using SOLBENIX.JSON;

namespace SOLBENIX
{
  /// <summary>
  /// The WebGL transport: each request is handed to the page with Application.ExternalCall
  /// (method, address, headers as JSON, body in base64, useCredentials, callback id), and its
  /// promise settles when the page answers through ExternalCallback.
  /// </summary>
  public class HttpWebGL : IHttp
  {
    public Promise<IHttpResponse, Error> Get(Uri url, HttpOptions options = null)
    {
      return Request("GET", url, null, null, options);
    }

    public Promise<IHttpResponse, Error> Get(Uri url, Dictionary<string, string> headers, HttpOptions options = null)
    {
      return Request("GET", url, headers, null, options);
    }

    public Promise<IHttpResponse, Error> Post(Uri url, byte[] postData, HttpOptions options = null)
    {
      return Request("POST", url, null, postData, options);
    }

    public Promise<IHttpResponse, Error> Post(Uri url, byte[] postData, Dictionary<string, string> headers, HttpOptions options = null)
    {
      return Request("POST", url, headers, postData, options);
    }

    private Promise<IHttpResponse, Error> Request(string method, Uri url, Dictionary<string, string> headers, byte[] postData, HttpOptions options)
    {
      var promise = new Promise<IHttpResponse, Error>();
      // Registration comes before ExternalCall because its id is one of the call's arguments; the
      // callback is removed after its first answer, so each id settles exactly one promise.
      var id = ServiceProvider.Get().externalCallback.Register(data => {
        ObjectParser.Load<PageResponse>(data).Match(
          answer => promise.Accept(new HttpWebGLResponse(url, answer)),
          err => promise.Reject(new Error("Answer for " + url + " failed to parse: " + err, "HWGL-1")));
      });
      // Null headers are sent as an empty JSON object, a null body as null rather than an empty
      // base64 string, and null options as useCredentials false.
      Application.ExternalCall("SOLBENIX_HttpRequest",
        method,
        url.AbsoluteUri,
        ObjectParser.Save(headers ?? new Dictionary<string, string>()),
        postData == null ? null : Convert.ToBase64String(postData),
        options != null && options.useCredentials,
        id);
      return promise;
    }

    /// <summary>
    /// The page's answer: the body in base64.
    /// </summary>
    private class PageResponse
    {
      public uint status;
      public string error;
      public Uri url;
      public Dictionary<string, List<string>> headers;
      public string body;
    }

    private class HttpWebGLResponse : IHttpResponse
    {
      public uint status { get; private set; }
      public string error { get; private set; }
      public Uri url { get; private set; }
      public Dictionary<string, List<string>> headers { get; private set; }
      public byte[] bodyBytes { get; private set; }

      /// <summary>
      /// Decoded from the bytes again on every read.
      /// </summary>
      public string bodyText { get { return Encoding.UTF8.GetString(bodyBytes); } }

      public Texture2D bodyTexture
      {
        get
        {
          // The 2x2 size is only a starting size that LoadImage replaces. Each read decodes a new
          // texture, and bytes that are not an image give null.
          var texture = new Texture2D(2, 2);
          return texture.LoadImage(bodyBytes) ? texture : null;
        }
      }

      public HttpWebGLResponse(Uri requestUrl, PageResponse answer)
      {
        status = answer.status;
        // An empty error string counts as no error, so callers only need to test for null.
        error = string.IsNullOrEmpty(answer.error) ? null : answer.error;
        // Falls back to the requested address when the answer names none.
        url = answer.url ?? requestUrl;
        // Header names are lowercased so lookups can use lowercase keys. Two names that differ
        // only in case would collide here, and ToDictionary throws.
        headers = (answer.headers ?? new Dictionary<string, List<string>>()).ToDictionary(pair => pair.Key.ToLower(), pair => pair.Value);
        // A missing body becomes an empty array, so bodyText gives "" and bodyTexture gives null.
        bodyBytes = answer.body == null ? new byte[0] : Convert.FromBase64String(answer.body);
      }
    }
  }
}
