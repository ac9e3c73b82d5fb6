/*
 * Wraps another IHttp and gives each GET one extra attempt when the status is in the 5xx range or
 * is 0, logging the failure before retrying. Results are relayed into a fresh promise that is
 * returned at once, so the caller gets either the first acceptable response or the outcome of the
 * second attempt. POST calls go straight to the wrapped client with no retry.
 */
using UnityEngine;
using System.Collections.Generic;

namespace SOLBENIX
{
  public class HttpRetry : IHttp
  {
    private IHttp http;

    public HttpRetry(IHttp http) { this.http = http; }

    public Promise<IHttpResponse, Error> Get(System.Uri url, HttpOptions options = null)
    {
      return Get(url, new Dictionary<string, string>(), options);
    }

    public Promise<IHttpResponse, Error> Get(
        System.Uri url,
        Dictionary<string, string> headers,
        HttpOptions options = null)
    {
      Promise<IHttpResponse, Error> promise = new Promise<IHttpResponse, Error>();
      http.Get(url, headers, options).Then(delegate(IHttpResponse response) {
          // Status 0 means no HTTP status was obtained; HttpWWWResponse sets it for errors that
          // carry no code.
          if ((response.status >= 500 && response.status < 600) || response.status == 0)
          {
            if (response.error != null) {
              Debug.Log("Loading " + url + " failed with status code " + response.status + ": " + response.error + "\nRetrying...");
            } else {
              Debug.Log("Loading " + url + " failed with status code " + response.status + "\nRetrying...");
            }
            // The retry's result is returned as-is even if it fails again.
            http.Get(url, headers, options)
                .Then(response2 => promise.Accept(response2),
                      error => promise.Reject(error));
          }
          else
          {
            promise.Accept(response);
          }
        }, error => promise.Reject(error));

      return promise;
    }

    public Promise<IHttpResponse, Error> Post(System.Uri url, byte[] postData, HttpOptions options = null)
    {
      return http.Post(url, postData, options);
    }

    public Promise<IHttpResponse, Error> Post(System.Uri url, byte[] postData, Dictionary<string, string> headers, HttpOptions options = null)
    {
      return http.Post(url, postData, headers, options);
    }
  }
}
