using UnityEngine;
using System.Collections.Generic;

namespace SOLBENIX
{

  /// <summary>
  /// Decorator over another IHttp that sends stored cookies with every request and stores any
  /// set-cookie values from responses.
  /// </summary>
  class Cookies : IHttp
  {
    private System.Net.CookieContainer _cookieContainer = new System.Net.CookieContainer();
    private IHttp _http;
    public Cookies(IHttp http) { _http = http; }

    public Promise<IHttpResponse, Error> Get(System.Uri url, HttpOptions options = null)
    {
      return Get(url, new Dictionary<string, string>(), options);
    }

    public Promise<IHttpResponse, Error> Get(System.Uri url, Dictionary<string, string> headers, HttpOptions options = null)
    {
      return ListenToParseCookies(_http.Get(url, AddCookieHeader(headers, url), options), url);
    }

    public Promise<IHttpResponse, Error> Post(System.Uri url, byte[] postData, HttpOptions options = null)
    {
      return Post(url, postData, new Dictionary<string, string>(), options);
    }

    public Promise<IHttpResponse, Error> Post(System.Uri url, byte[] postData, Dictionary<string, string> headers, HttpOptions options = null)
    {
      return ListenToParseCookies(_http.Post(url, postData, AddCookieHeader(headers, url), options), url);
    }

    private Dictionary<string,string> AddCookieHeader(Dictionary<string,string> headers, System.Uri url)
    {
      // Overwrites any caller-supplied cookie header and mutates the caller's dictionary, so a
      // reused headers object carries this value onward.
      headers["cookie"] = _cookieContainer.GetCookieHeader(url);
      return headers;
    }

    private Promise<IHttpResponse, Error> ListenToParseCookies(Promise<IHttpResponse, Error> promise, System.Uri url)
    {
      // Cookies are stored only on success; a rejected promise leaves the container unchanged.
      promise.Then(delegate(IHttpResponse response) {
        List<string> cookies;
        if (response.headers.TryGetValue("set-cookie", out cookies))
        {
          ParseCookies(cookies, url.Host);
        }
      });
      return promise;
    }

    private delegate void HandleCookieValue(string name, string value, System.Net.Cookie cookie);

    private static HandleCookieValue expiresHandler = (name, value, cookie) =>
    {
      // Substring(5) drops a leading weekday such as "Thu, " before parsing; the first format
      // expects a two-digit-capable year with a literal UTC suffix, the others are the common
      // GMT forms with a four-digit year.
      System.DateTime dt = System.DateTime.ParseExact(value.Substring(5), new[] { "d-MMM-y HH:mm:ss 'UTC'", "d-MMM-yyyy HH:mm:ss 'GMT'", "d MMM yyyy HH:mm:ss 'GMT'" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal);
      // A two-digit year like 38 may parse as 1938, so years before 1970 are shifted forward a
      // century to 2038; 1970 itself, the usual date for deleting a cookie, stays in the past.
      if (dt.Year < 1970)
      {
        dt = dt.AddYears(100);
      }
      cookie.Expires = dt;
    };

    /// <summary>
    /// Max-age is recognised so it is not mistaken for the cookie name and value, but it is
    /// ignored.
    /// </summary>
    private static HandleCookieValue maxAgeHandler = (name, value, cookie) => {};

    private static HandleCookieValue domainHandler = (name, value, cookie) => cookie.Domain = value;

    private static HandleCookieValue pathHandler = (name, value, cookie) => cookie.Path = value;

    static Dictionary<string, HandleCookieValue> attributeHandlers = new Dictionary<string, HandleCookieValue>()
    {
      { "expires", expiresHandler },
      { "max-age", maxAgeHandler },
      { "domain",  domainHandler },
      { "path",    pathHandler },
    };

    private void ParseCookies(List<string> cookies, string strHost)
    {
      // The first key that is not a known attribute is taken as the cookie's own name and value;
      // later unknown attributes, such as SameSite, are ignored.
      HandleCookieValue defaultValueHandler = (name, value, cookie) => {
        if (cookie.Name.Length > 0) return;
        cookie.Name = name;
        cookie.Value = value;
      };
      // Splits combined headers on a comma followed by space, except where a digit follows, so the
      // comma inside an expires date like "Thu, 01-Jan" is kept.
      System.Text.RegularExpressions.Regex expiresSplitter = new System.Text.RegularExpressions.Regex(",\\s(?!\\d)");
      foreach (string c in cookies)
      {
        if (c != null)
        {
          foreach(string singleCookieString in expiresSplitter.Split(c))
          {
            System.Net.Cookie cookie = new System.Net.Cookie();
            // Defaults the domain to the request host; a domain attribute later in the string
            // overrides it.
            cookie.Domain = strHost;
            foreach (string key_value in singleCookieString.Split(';'))
            {
              string[] key_val_array = key_value.Split('=', 2);
              // Pairs without an '=' are skipped, such as flags like HttpOnly; a value may itself
              // contain '='.
              if (key_val_array.Length == 2)
              {
                HandleCookieValue handler;
                if (!attributeHandlers.TryGetValue(key_val_array[0].Trim().ToLower(), out handler))
                {
                  handler = defaultValueHandler;
                }
                handler(key_val_array[0].Trim(), key_val_array[1].Trim(), cookie);
              }
            }
            _cookieContainer.Add(cookie);
          }
        }
      }
    }
  }
}
