/*
 * Adapts a finished WWW to IHttpResponse. The constructor fixes status and headers once, while
 * error and the three body properties read from the wrapped WWW on every call. Status starts at
 * 200 and is replaced by the code from the STATUS line when that line matches. It is set to 0 when
 * WWW reports an error that holds no three-digit code followed by text. Headers are rebuilt from
 * the raw header string, which is read by reflection, so a repeated name such as set-cookie keeps
 * all of its values.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;

namespace SOLBENIX
{

  public class HttpWWWResponse : IHttpResponse
  {
    public uint status { get; private set; }
    public string error 
    {
        get
        {
            // An empty error string is reported as null, so callers need to test for null only.
            return !string.IsNullOrEmpty(_www.error) ? _www.error : null;
        }
    }

    public System.Uri url { get; private set; }

    public Dictionary<string, List<string>> headers { get; private set; }

    public byte[] bodyBytes
    {
        get
        {
            return _www.bytes;
        }
    }

    public string bodyText
    {
        get
        {
            return _www.text;
        }
    }

    public Texture2D bodyTexture
    {
        get
        {
            return _www.texture;
        }
    }

    public HttpWWWResponse(WWW www)
    {
      status = 200;
      url = new System.Uri(www.url, UriKind.Absolute);
      _www = www;
      string httpStatusLine;
      if (www.responseHeaders.TryGetValue("STATUS", out httpStatusLine))
      {
        // A status line of any HTTP version is recognised, with or without a reason phrase.
        System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"HTTP/[\d.]+ (\d\d\d)");
        var m = r.Match(httpStatusLine);
        if (m.Success)
        {
          string s = m.Groups[1].Value;
          status = Convert.ToUInt32(s);
        }
      }
      headers = ParseRawHeaderString(www);
      if (!string.IsNullOrEmpty(www.error)) 
      {
        // Error text such as "404 Not Found" keeps the status already parsed; any other error text
        // sets 0.
        var r2 = new System.Text.RegularExpressions.Regex(@"\d\d\d .+");
        var m = r2.Match(www.error);
        if (!m.Success)
        {
          status = 0;
        }
      }
    }

    private Dictionary<string, List<string>> ParseRawHeaderString(WWW www)
    {
      Dictionary<string, List<string>> localHeaders = new Dictionary<string, List<string>>();
      string rawHeaderString = null;
      try
      {
        // Reflection finds responseHeadersString whether it is public or not; when it is missing
        // or fails, an error is logged and headers stay empty, while status still comes from
        // responseHeaders.
        var propertyInfo = typeof(WWW).GetProperty("responseHeadersString", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        if (propertyInfo == null)
        {
          UnityEngine.Debug.LogError("www.responseHeadersString not found. Deprecated?");
          return localHeaders;
        }
        rawHeaderString = propertyInfo.GetValue(_www, null) as string;
        if (rawHeaderString == null)
        {
          return localHeaders;
        }
      }
      catch (Exception e)
      {
        UnityEngine.Debug.LogError("www.responseHeadersString value not accessible. Deprecated? " + e.Message);
        return localHeaders;
      }

      List<string> headers = rawHeaderString.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
      headers.ForEach(header =>
      {
        // Splitting at the first ':' only keeps colons inside values such as times. Lines with no
        // colon, like the status line, are skipped.
        var keyValuePair = header.Split(new[] { ':' }, 2).Select(s => s.Trim()).ToList();
        if (keyValuePair.Count == 2)
        {
          // Keys are lowercased, so lookups such as "location" and "set-cookie" match whatever
          // casing the server sent.
          var key = keyValuePair[0].ToLower();
          List<string> values;
          if (!localHeaders.TryGetValue(key, out values))
          {
            values = new List<string>();
          }
          values.Add(keyValuePair[1]);
          localHeaders[key] = values;
        }
      });
      return localHeaders;
    }

    private UnityEngine.WWW _www;
  }
}
