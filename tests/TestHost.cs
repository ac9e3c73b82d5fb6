/*
 * Runs one StandInServer for the whole test process and lets tests wait on promises by running
 * frames. Start runs lazily and only once: it takes a free loopback port, makes a temporary data
 * folder deleted at process exit, starts the server on that folder, and publishes its address in
 * UNITY_STANDIN_SERVER. Put writes files into that folder by host and path, which is how tests
 * serve answers. Await and Fail share Settle, which attaches callbacks and runs StandInHost frames
 * until one of them fires.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using StandIn;
using UnityEngine;

namespace SOLBENIX.Tests
{
  /// <summary>The tests' host part: one stand-in server on a fresh data folder, and frames run
  /// until a promise settles.</summary>
  static class TestHost
  {
    static StandInServer server;
    static string data;

    public static StandInServer Server { get { Start(); return server; } }

    static void Start()
    {
      if (server != null) return;
      // Port 0 lets the system pick a free port, which is read back and then released for the
      // server.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      var port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      data = Path.Combine(Path.GetTempPath(), "solbenix-tests-" + Guid.NewGuid());
      Directory.CreateDirectory(data);
      AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(data, true);
      server = new StandInServer(port, data);
      server.Start();
      Environment.SetEnvironmentVariable("UNITY_STANDIN_SERVER", "http://127.0.0.1:" + port);
    }

    /// <summary>A fresh ServiceProvider on this platform, with the request log cleared.</summary>
    public static void Reset(RuntimePlatform platform = RuntimePlatform.LinuxPlayer)
    {
      Start();
      Application.platform = platform;
      // The platform is set before ServiceProvider.Reset, so the fresh provider is built for it.
      ServiceProvider.Reset();
      LoginHelper.sauce = null;
      // received and maxInFlight are put back to these values, so a change made by one test
      // doesn't carry into the next.
      server.received = request => true;
      lock (server.requests) server.requests.Clear();
      server.maxInFlight = 0;
    }

    /// <summary>Serves content at the address (https://host/path), with an optional sidecar.</summary>
    public static Uri Put(string address, string content, string headers = null)
    {
      return Put(address, content == null ? null : System.Text.Encoding.UTF8.GetBytes(content), headers);
    }

    public static Uri Put(string address, byte[] content, string headers = null)
    {
      Start();
      var url = new Uri(address);
      var file = Path.Combine(data, url.Host + url.AbsolutePath);
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      // Null content leaves an existing file in place, so only its headers change.
      if (content != null) File.WriteAllBytes(file, content);
      if (headers != null) File.WriteAllText(file + ".headers", headers);
      else if (File.Exists(file + ".headers")) File.Delete(file + ".headers");
      return url;
    }

    public static T Await<T>(Promise<T, Error> promise)
    {
      var result = Settle(promise);
      return result.Match(v => v, e => { throw new Exception("Rejected: " + e); });
    }

    public static Error Fail<T>(Promise<T, Error> promise)
    {
      return Settle(promise).Match(v => { throw new Exception("Accepted: " + v); }, e => e);
    }

    static Result<T, Error> Settle<T>(Promise<T, Error> promise)
    {
      Result<T, Error> result = null;
      promise.Then(v => { result = Result<T, Error>.Ok(v); }, e => { result = Result<T, Error>.Err(e); });
      // If RunUntil gives false, the promise never settled, and a TimeoutException is thrown
      // instead of returning a null result.
      if (!StandInHost.RunUntil(() => result != null)) throw new TimeoutException("The promise did not settle");
      return result;
    }
  }
}
