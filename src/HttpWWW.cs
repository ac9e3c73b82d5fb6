using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

namespace SOLBENIX
{
  public class HttpOptions
  {
    public bool useCredentials = false;
  }

  public class HttpWWW : MonoBehaviour, IHttp
  {
    public Promise<IHttpResponse, Error> Get(System.Uri url, HttpOptions options = null)
    {
      return Request("GET", url);
    }

    public Promise<IHttpResponse, Error> Get(System.Uri url, Dictionary<string, string> headers, HttpOptions options = null)
    {
      return Request("GET", url, headers);
    }

    public Promise<IHttpResponse, Error> Post(System.Uri url, byte[] postData, HttpOptions options = null)
    {
      return Request("POST", url, new Dictionary<string, string>(), postData);
    }

    // send a post request with a binary payload and the given headers
    public Promise<IHttpResponse, Error> Post(System.Uri url, byte[] postData, Dictionary<string, string> headers, HttpOptions options = null)
    {
      return Request("POST", url, headers, postData);
    }

    private Promise<IHttpResponse, Error> Request(string method, System.Uri url)
    {
      return Request(method, url, new Dictionary<string, string>(), null);
    }

    private Promise<IHttpResponse, Error> Request(string method, System.Uri url, Dictionary<string, string> headers, byte[] postData = null)
    {
      var promise = new Promise<IHttpResponse, Error>();
      StartCoroutine(RequestCoroutine(method, url, headers, promise, postData));
      return promise;
    }

    private IEnumerator RequestCoroutine(string method, System.Uri url, Dictionary<string, string> headers, Promise<IHttpResponse, Error> promise, byte[] postData = null)
    {
      // The method travels as a METHOD entry, which is written into the caller's own headers
      // dictionary.
      headers["METHOD"] = method;
      // WWW sends a POST when postData is non-null and a GET when it is null.
      var www = new UnityEngine.WWW(url.AbsoluteUri, postData, headers);
      while(!www.isDone) 
      {
        yield return www;
      }
      // The promise is never rejected; failures show up only through the response's status and
      // error.
      promise.Accept(new HttpWWWResponse(www));
    }
  }
}
