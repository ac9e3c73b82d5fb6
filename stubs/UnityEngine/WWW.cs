// Stand-in for Unity's WWW (not the Unity engine): a real HTTP request through HttpClient.
// When UNITY_STANDIN_SERVER is set (e.g. http://127.0.0.1:8765), every request goes to that
// server instead, with the original host as the first part of the path; url stays the original.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
  public class WWW
  {
    /// <summary>
    /// Redirects are not followed and cookies are not kept, whereas Unity's WWW follows redirects.
    /// </summary>
    static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

    readonly Task task;
    byte[] body;
    string headerLines;
    Texture2D decoded;

    public string url { get; private set; }
    public byte[] postData { get; private set; }
    public Dictionary<string, string> headers { get; private set; }
    public string error { get; private set; }
    public Dictionary<string, string> responseHeaders { get; private set; }

    public WWW(string url, byte[] postData, Dictionary<string, string> headers)
    {
      this.url = url;
      this.postData = postData;
      this.headers = headers;
      responseHeaders = new Dictionary<string, string>();
      task = Send();
    }

    async Task Send()
    {
      var request = new HttpRequestMessage(postData != null ? HttpMethod.Post : HttpMethod.Get, Route(url));
      if (postData != null) request.Content = new ByteArrayContent(postData);
      foreach (var h in headers ?? new Dictionary<string, string>())
      {
        if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
        {
          if (request.Content != null) request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
        }
        else request.Headers.TryAddWithoutValidation(h.Key, h.Value);
      }
      try
      {
        using (var response = await client.SendAsync(request))
        {
          body = await response.Content.ReadAsByteArrayAsync();
          var status = "HTTP/" + response.Version.ToString(2) + " " + (int)response.StatusCode + " " + response.ReasonPhrase;
          var lines = new StringBuilder(status + "\r\n");
          responseHeaders["STATUS"] = status;
          foreach (var h in response.Headers.Concat(response.Content.Headers))
            foreach (var v in h.Value)
            {
              lines.Append(h.Key + ": " + v + "\r\n");
              responseHeaders[h.Key.ToUpperInvariant()] = v;
            }
          headerLines = lines.ToString();
          if ((int)response.StatusCode >= 400) error = (int)response.StatusCode + " " + response.ReasonPhrase;
        }
      }
      catch (Exception)
      {
        body = new byte[0];
        error = "Cannot connect to destination host";
      }
    }

    static Uri Route(string url)
    {
      var server = Environment.GetEnvironmentVariable("UNITY_STANDIN_SERVER");
      var uri = new Uri(url);
      if (string.IsNullOrEmpty(server)) return uri;
      return new Uri(server.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery);
    }

    public bool isDone { get { return task.IsCompleted; } }
    public byte[] bytes { get { return body; } }
    public string text { get { return body == null ? null : Encoding.UTF8.GetString(body); } }
    public Texture2D texture
    {
      get
      {
        if (decoded == null && body != null)
        {
          var tex = new Texture2D(2, 2);
          if (tex.LoadImage(body)) decoded = tex;
        }
        return decoded;
      }
    }

    /// <summary>Every header line as received, repeated ones kept.</summary>
    string responseHeadersString { get { return headerLines; } }
  }
}
