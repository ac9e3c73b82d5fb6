using UnityEngine;
using System.Collections.Generic;

namespace SOLBENIX
{
  /// <summary>
  /// Decorator that follows 3xx responses carrying a location header, with no limit on the number
  /// of hops.
  /// </summary>
  public class HttpRedirect : IHttp
  {
    private IHttp http;

    public HttpRedirect(IHttp http) { this.http = http; }

    public Promise<IHttpResponse, Error> Get(System.Uri url, HttpOptions options = null)
    {
      return Get(url, new Dictionary<string, string>(), options);
    }

    public Promise<IHttpResponse, Error> Get(System.Uri url, Dictionary<string, string> headers, HttpOptions options = null)
    {
      return http.Get(url, headers, options).Then(delegate(IHttpResponse response) {
          List<string> location = null;
          if (response.status >= 300 && response.status < 400 && response.headers.TryGetValue("location", out location)) {
            // Only the first location value is used; it must be absolute or the Uri constructor
            // throws.
            return Get(new System.Uri(location[0]), headers, options);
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
      return http.Post(url, postData, headers, options).Then(delegate(IHttpResponse response) {
          List<string> location = null;
          if (response.status >= 300 && response.status < 400 && response.headers.TryGetValue("location", out location)) {
            // A 303 switches to GET as the status requires; every other redirect repeats the POST
            // with the same body.
            if (response.status == 303) {
              return Get(new System.Uri(location[0]), headers, options);
            } else {
              return Post(new System.Uri(location[0]), postData, headers, options);
            }
          }
          return new Promise<IHttpResponse, Error>(response);
      });
    }
  }
}
