/*
 * Limits how many requests the wrapped IHttp has in flight to max and queues the rest in arrival
 * order. Request either starts the call at once and counts it in outstanding, or stores its
 * arguments and a pending promise in the queue. When a started call settles, Resolve frees its
 * slot and starts the oldest queued request by calling Get or Post again. Those go back through
 * Request, which takes the freed slot. Each caller's promise is settled with the wrapped client's
 * response or error.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace SOLBENIX
{
  public class HttpThrottle : IHttp
  {
    private IHttp http;
    private Queue<RequestData> queue;
    /// <summary>
    /// Counts calls that have started and not yet settled; it only rises in Request and only falls
    /// in Resolve.
    /// </summary>
    private int outstanding;
    private int max;

    public HttpThrottle(IHttp http, int max)
    {
      this.http = http;
      queue = new Queue<RequestData>();
      outstanding = 0;
      // With max at 0 or below, outstanding < max never holds, so every request is queued and none
      // starts.
      this.max = max;
    }

    public Promise<IHttpResponse, Error> Get(System.Uri url, HttpOptions options = null)
    {
      return Get(url, new Dictionary<string, string>(), options);
    }

    public Promise<IHttpResponse, Error> Get(System.Uri url, Dictionary<string, string> headers, HttpOptions options = null)
    {
      return Request(RequestType.GET, url, headers, null, options);
    }

    public Promise<IHttpResponse, Error> Post(System.Uri url, byte[] postData, HttpOptions options = null)
    {
      return Post(url, postData, new Dictionary<string, string>(), options);
    }

    public Promise<IHttpResponse, Error> Post(System.Uri url, byte[] postData, Dictionary<string, string> headers, HttpOptions options = null)
    {
      return Request(RequestType.POST, url, headers, postData, options);
    }

    private enum RequestType
    {
      GET,
      POST
    }

    private class RequestData
    {
      public RequestType type;
      public System.Uri url;
      public Dictionary<string, string> headers;
      public HttpOptions options;
      public byte[] postData;
      public Promise<IHttpResponse, Error> promise;
    }

    private Promise<IHttpResponse, Error> Request(
        RequestType type,
        System.Uri url,
        Dictionary<string, string> headers,
        byte[] postData,
        HttpOptions options)
    {
      Promise<IHttpResponse, Error> promise = new Promise<IHttpResponse, Error>();
      if (outstanding < max)
      {
        outstanding++;
        Promise<IHttpResponse, Error> p = null;
        if (type == RequestType.GET)
        {
          p = http.Get(url, headers, options);
        }
        else if (type == RequestType.POST)
        {
          p = http.Post(url, postData, headers, options);
        }
        // Resolve runs before the caller's promise settles, so the next queued request starts
        // first.
        p.Then(delegate(IHttpResponse response) {
          Resolve();
          promise.Accept(response);
        }, delegate(Error error) {
          Resolve();
          promise.Reject(error);
        });
      }
      else
      {
        queue.Enqueue(new RequestData {
          type = type,
          url = url,
          headers = headers,
          options = options,
          postData = postData,
          promise = promise
        });
      }

      return promise;
    }

    private void Resolve()
    {
      // Example: with max 2 and three requests, the third waits. When the first settles,
      // outstanding drops to 1, and the dequeued request goes back through Request, finds 1 < 2
      // and raises the count to 2 again.
      outstanding--;
      if (queue.Count > 0)
      {
        // Only one queued request starts per settled call, which matches the single slot that was
        // freed.
        RequestData request = queue.Dequeue();
        if (request.type == RequestType.GET)
        {
          Get(request.url, request.headers, request.options).Then(response => request.promise.Accept(response),
                                                                  error => request.promise.Reject(error));
        }
        else
        {
          Post(request.url, request.postData, request.headers, request.options)
              .Then(response => request.promise.Accept(response),
                    error => request.promise.Reject(error));
        }
      }
    }
  }
}
