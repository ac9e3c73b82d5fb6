using System;

namespace SOLBENIX
{
  public class HttpUtil
  {
    public static System.Uri AddQueryParameter(System.Uri url, string name, string val)
    {
      // The address is taken as written, escapes kept, and any fragment is put back at the end.
      string[] f = (url.IsAbsoluteUri ? url.AbsoluteUri : url.OriginalString).Split(new char[] { '#' }, 2);
      // Splits only at the first '?', so any later '?' stays part of the query.
      string[] q = f[0].Split(new char[] { '?' }, 2);
      // The name and value are escaped; an empty query gets no leading '&', e.g. "a?" becomes
      // "a?n=v".
      return new System.Uri(q[0] + "?" + ((q.Length < 2 || q[1].Length == 0) ? "" : q[1] + "&") + Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(val) + (f.Length < 2 ? "" : "#" + f[1]),
                            url.IsAbsoluteUri ? UriKind.Absolute : UriKind.Relative);
    }
  }
}
