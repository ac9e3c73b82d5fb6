/*
 * Drives the HTTP client from ServiceProvider against the test server. It covers redirects,
 * cookies, one retry of a failed GET, a cap on concurrent requests, and reading status and headers
 * from a raw WWW answer. Each test resets the host and stores answers with TestHost.Put, whose
 * third argument holds a status line followed by one header per line. Log snapshots the shared
 * request list under its lock as "METHOD url" lines, so tests can check the order and the method
 * of every request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace SOLBENIX.Tests
{
  public class HttpTests
  {
    const string Host = "https://asset-server.example";

    static string[] Log()
    {
      lock (TestHost.Server.requests) return TestHost.Server.requests.Select(r => r.method + " " + r.url).ToArray();
    }

    [Fact]
    public void RedirectsAreFollowed()
    {
      TestHost.Reset();
      // Redirect answers carry no body, only a status and a Location header.
      TestHost.Put(Host + "/moved", (byte[])null, "302 Found\nLocation: " + Host + "/target.json");
      TestHost.Put(Host + "/target.json", "{\"here\": true}");
      TestHost.Put(Host + "/post-see-other", (byte[])null, "303 See Other\nLocation: " + Host + "/target.json");
      TestHost.Put(Host + "/post-temporary", (byte[])null, "307 Temporary Redirect\nLocation: " + Host + "/items");
      TestHost.Put(Host + "/relative", (byte[])null, "302 Found\nLocation: /target.json");
      TestHost.Put(Host + "/loop", (byte[])null, "302 Found\nLocation: " + Host + "/loop");
      TestHost.Put(Host + "/elsewhere", (byte[])null, "307 Temporary Redirect\nLocation: https://other.example/items");
      var http = ServiceProvider.Get().http;

      Assert.Equal("{\"here\": true}", TestHost.Await(http.Get(new Uri(Host + "/moved"))).bodyText);
      var seeOther = TestHost.Await(http.Post(new Uri(Host + "/post-see-other"), Encoding.UTF8.GetBytes("{\"a\": 1}")));
      // A 303 turns the POST into a GET of the target, which answers 200.
      Assert.Equal(200u, seeOther.status);
      var temporary = TestHost.Await(http.Post(new Uri(Host + "/post-temporary"), Encoding.UTF8.GetBytes("{\"a\": 1}")));
      // A 307 repeats the POST to the new location, which answers 201.
      Assert.Equal(201u, temporary.status);

      Assert.Equal(new[] {
        "GET /asset-server.example/moved", "GET /asset-server.example/target.json",
        "POST /asset-server.example/post-see-other", "GET /asset-server.example/target.json",
        "POST /asset-server.example/post-temporary", "POST /asset-server.example/items" }, Log());

      Assert.Equal("{\"here\": true}", TestHost.Await(http.Get(new Uri(Host + "/relative"))).bodyText);
      // A loop ends after twenty redirects with the last answer.
      Assert.Equal(302u, TestHost.Await(http.Get(new Uri(Host + "/loop"))).status);
      // 21 is the first request plus twenty redirects.
      Assert.Equal(21, Log().Count(line => line.EndsWith("/loop")));
      // The sauce goes to the host it was given for, and not on to another.
      var sauce = new Dictionary<string, string> { { "X-solbenix-sauce", "s3cret" } };
      TestHost.Await(http.Post(new Uri(Host + "/elsewhere"), Encoding.UTF8.GetBytes("{}"), sauce));
      // The last two requests are the original POST and the redirected one. Only the first carries
      // the header, because the redirect goes to a different host.
      Assert.Equal(new[] { "s3cret", null }, TestHost.Server.requests.TakeLast(2).Select(r => r.sauce));
    }

    [Fact]
    public void CookiesAreSentBackToTheirHost()
    {
      TestHost.Reset(RuntimePlatform.WindowsPlayer);
      // Four cookies, one with SameSite, one whose value contains '=' padding and one with a
      // future expiry.
      TestHost.Put(Host + "/session", "{}", "200 OK\nSet-Cookie: session=abc; path=/; SameSite=Lax\nSet-Cookie: theme=dark; path=/\nSet-Cookie: token=YWJj==; path=/\n" +
        "Set-Cookie: lang=en; expires=Wed, 21 Oct 2037 07:28:00 GMT; path=/");
      TestHost.Put(Host + "/next.json", "{}", "200 OK\nSet-Cookie: theme=; expires=Thu, 01-Jan-70 00:00:00 UTC; path=/");
      var http = ServiceProvider.Get().http;

      TestHost.Await(http.Get(new Uri(Host + "/session")));
      TestHost.Await(http.Get(new Uri(Host + "/next.json")));
      // The first /next.json request still sends all four cookies, in the order they were set,
      // with their attributes stripped and the '=' inside the token value kept.
      Assert.Equal("session=abc; theme=dark; token=YWJj==; lang=en", TestHost.Server.requests.Last().cookie);
      // A date in the past deletes the cookie.
      TestHost.Await(http.Get(new Uri(Host + "/next.json")));
      Assert.Equal("session=abc; token=YWJj==; lang=en", TestHost.Server.requests.Last().cookie);
    }

    [Fact]
    public void AFailedGetIsSentOnceMoreAndTheSecondAnswerCounts()
    {
      TestHost.Reset();
      TestHost.Put(Host + "/busy.json", "{\"busy\": false}", "503 Service Unavailable");
      TestHost.Put(Host + "/dropped.json", "{\"dropped\": false}");
      int busySeen = 0, droppedSeen = 0;
      // The hook runs for each incoming request. On the second busy request it swaps the stored
      // answer to 200. Returning false for the first dropped request means that request gets no
      // answer.
      TestHost.Server.received = request => {
        if (request.url.EndsWith("busy.json") && busySeen++ == 1) TestHost.Put(Host + "/busy.json", "{\"busy\": false}");
        return !(request.url.EndsWith("dropped.json") && droppedSeen++ == 0);
      };
      var http = ServiceProvider.Get().http;

      var busy = TestHost.Await(http.Get(new Uri(Host + "/busy.json"), new Dictionary<string, string> { { "accept", "application/json" } }));
      var dropped = TestHost.Await(http.Get(new Uri(Host + "/dropped.json")));

      Assert.Equal(200u, busy.status);
      Assert.Equal(200u, dropped.status);
      Assert.Equal("{\"dropped\": false}", dropped.bodyText);
      // Four requests in all: each URL is tried twice.
      Assert.Equal(4, Log().Length);
      // The second logged request is the retried busy GET, and it still carries the accept header.
      Assert.Equal("application/json", TestHost.Server.requests[1].accept);
    }

    [Fact]
    public void AtMostEightRequestsAreInFlight()
    {
      TestHost.Reset();
      // Twelve answers, each delayed 300 ms. Put returns the URL it stored.
      var urls = Enumerable.Range(0, 12).Select(i => TestHost.Put(Host + "/slow/" + i + ".json", "{}", "200 OK\nDelay: 300")).ToList();
      var http = ServiceProvider.Get().http;

      var all = Promise<IHttpResponse, Error>.All(urls.Select(url => http.Get(url)).ToList());
      Assert.Equal(12, TestHost.Await(all).Count);

      // The server saw at most eight requests open at once.
      Assert.Equal(8, TestHost.Server.maxInFlight);
      var log = Log();
      // The first eight requests logged are URLs 0 to 7, in any order, so both sides are sorted.
      Assert.Equal(Enumerable.Range(0, 8).Select(i => "GET /asset-server.example/slow/" + i + ".json").OrderBy(s => s), log.Take(8).OrderBy(s => s));
    }

    [Fact]
    public void ResponseStatusAndHeadersComeFromTheRawAnswer()
    {
      TestHost.Reset();
      TestHost.Put(Host + "/gone.json", "{}", "410 Gone\nX-Note: one\nX-Note: two");
      var www = new WWW(Host + "/gone.json", null, new Dictionary<string, string>());
      StandInHost.RunUntil(() => www.isDone);
      var gone = new HttpWWWResponse(www);
      Assert.Equal(410u, gone.status);
      Assert.Equal("410 Gone", gone.error);
      // Header names are lower-cased, and repeated headers keep all their values in order.
      Assert.Equal(new List<string> { "one", "two" }, gone.headers["x-note"]);
      // Overwriting the STATUS header changes the parsed status, so the status is read from that
      // header.
      www.responseHeaders["STATUS"] = "HTTP/1.0 404";
      Assert.Equal(404u, new HttpWWWResponse(www).status);

      // The hook now drops every request, and an unanswered request reads as status 0.
      TestHost.Server.received = request => false;
      www = new WWW(Host + "/gone.json", null, new Dictionary<string, string>());
      StandInHost.RunUntil(() => www.isDone);
      Assert.Equal(0u, new HttpWWWResponse(www).status);
    }
  }
}
