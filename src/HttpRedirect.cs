/*
 * Wraps another IHttp and issues the request again when a 3xx response names a location, counting
 * hops through private overloads that carry the count along. A GET is followed with a GET. A POST
 * is followed with a GET only on 303, and otherwise with a POST of the same body. Headers for each
 * hop go through HeadersFor, which returns the caller's dictionary unchanged when the host stays
 * the same and builds a filtered copy when it changes. The chained promise yields the first
 * response that is not followed.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;

namespace SOLBENIX
{
  /// <summary>
  /// Decorator that follows 3xx responses carrying a location header, for at most maxRedirects
  /// hops; past that, the last 3xx response is passed on as it is.
  /// </summary>
  public class HttpRedirect : IHttp
  {
    private IHttp http;

    /// <summary>
    /// The first request plus at most 20 followed hops makes up to 21 requests; the twenty-first
    /// 3xx response is returned as it is.
    /// </summary>
    const int maxRedirects = 20;

    // Headers that carry the caller's credentials; a redirect to another host goes without them.
    static readonly string[] credentialHeaders = { "authorization", "cookie", "x-solbenix-sauce" };

    public HttpRedirect(IHttp http) { this.http = http; }

    public Promise<IHttpResponse, Error> Get(System.Uri url, HttpOptions options = null)
    {
      return Get(url, new Dictionary<string, string>(), options);
    }

    public Promise<IHttpResponse, Error> Get(System.Uri url, Dictionary<string, string> headers, HttpOptions options = null)
    {
      return Get(url, headers, options, 0);
    }

    /// <summary>
    /// hops counts the redirects already followed; the public overloads start it at 0.
    /// </summary>
    private Promise<IHttpResponse, Error> Get(System.Uri url, Dictionary<string, string> headers, HttpOptions options, int hops)
    {
      return http.Get(url, headers, options).Then(delegate(IHttpResponse response) {
          List<string> location = null;
          // Any status from 300 to 399 counts, but only when a location header is present; a 3xx
          // without one is returned.
          if (hops < maxRedirects && response.status >= 300 && response.status < 400 && response.headers.TryGetValue("location", out location)) {
            // Only the first location value is used; a relative one is resolved against the
            // request address.
            var next = new System.Uri(url, location[0]);
            // Each recursive call adds one hop and reuses the same options.
            return Get(next, HeadersFor(url, next, headers), options, hops + 1);
          }
          return new Promise<IHttpResponse, Error>(response);
      });
    }

    public Promise<IHttpResponse, Error> Post(System.Uri url, byte[] postData, HttpOptions options = null)
    {
      return Post(url, postData, new Dictionary<string, string>(), options);
    }

    public Promise<IHttpResponse, Error> Post(System.Uri url, byte[] postData, Dictionary<string,string> headers, HttpOptions options = null)
    {
      return Post(url, postData, headers, options, 0);
    }

    private Promise<IHttpResponse, Error> Post(System.Uri url, byte[] postData, Dictionary<string,string> headers, HttpOptions options, int hops)
    {
      return http.Post(url, postData, headers, options).Then(delegate(IHttpResponse response) {
          List<string> location = null;
          if (hops < maxRedirects && response.status >= 300 && response.status < 400 && response.headers.TryGetValue("location", out location)) {
            var next = new System.Uri(url, location[0]);
            // On 303 the POST becomes a bodiless GET; every other 3xx, such as 301, 302 or 307,
            // posts the same body again to the new address.
            if (response.status == 303) {
              return Get(next, HeadersFor(url, next, headers), options, hops + 1);
            } else {
              return Post(next, postData, HeadersFor(url, next, headers), options, hops + 1);
            }
          }
          return new Promise<IHttpResponse, Error>(response);
      });
    }

    private static Dictionary<string, string> HeadersFor(System.Uri from, System.Uri to, Dictionary<string, string> headers)
    {
      // Only host names are compared, so a change of scheme or port on the same host keeps every
      // header.
      if (from.Host == to.Host) return headers;
      // Names are lowercased before the check, so "Authorization" is dropped as well; the caller's
      // dictionary itself is left unchanged.
      return headers.Where(h => !credentialHeaders.Contains(h.Key.ToLowerInvariant())).ToDictionary(h => h.Key, h => h.Value);
    }
  }
}
