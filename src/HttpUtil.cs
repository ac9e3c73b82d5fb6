using System;

namespace SOLBENIX
{
  public class HttpUtil
  {
    public static System.Uri AddQueryParameter(System.Uri url, string name, string val)
    {
      // Splits only at the first '?', so any later '?' stays part of the query.
      string[] q = url.ToString().Split(new char[] { '?' }, 2);
      // The name and value are added without escaping; an empty query gets no leading '&', e.g.
      // "a?" becomes "a?n=v".
      return new System.Uri(q[0] + "?" + ((q.Length < 2 || q[1].Length == 0) ? "" : q[1] + "&") + name + "=" + val,
                            url.IsAbsoluteUri ? UriKind.Absolute : UriKind.Relative);
    }
  }
}
