// Stand-in for the SOLBENIX REST and asset servers (not the real service): a small HTTP/1.1
// server on 127.0.0.1 that answers GET /<host>/<path>, the query ignored, with the file <data>/<host>/<path> and
// creates a resource for each POST. An optional sidecar <file>.headers holds the answer's status
// line ("302 Found") and extra header lines, each sent as written; a "Delay: ms" line holds the
// answer back that long.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StandIn
{
  public class StandInServer
  {
    public class Request
    {
      public string method, url, cookie, sauce, accept;
      public byte[] body;
    }

    readonly TcpListener listener;
    readonly string data;
    readonly Dictionary<string, string> created = new Dictionary<string, string>();
    int inFlight;

    public readonly List<Request> requests = new List<Request>();
    public int maxInFlight;
    /// <summary>Called with each request before it is answered; false drops it unanswered.</summary>
    public Func<Request, bool> received = request => true;

    public StandInServer(int port, string dataFolder)
    {
      data = Path.GetFullPath(dataFolder);
      listener = new TcpListener(IPAddress.Loopback, port);
    }

    public void Start()
    {
      listener.Start();
      Task.Run(async () => {
        while (true)
        {
          TcpClient client;
          try { client = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
          var _ = Task.Run(() => Serve(client));
        }
      });
    }

    async Task Serve(TcpClient client)
    {
      using (client)
      {
        try
        {
          var stream = client.GetStream();
          var head = new StringBuilder();
          while (!head.ToString().EndsWith("\r\n\r\n"))
          {
            var b = stream.ReadByte();
            if (b < 0) return;
            head.Append((char)b);
          }
          var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
          var headers = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2)).ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
          string length;
          var body = new byte[headers.TryGetValue("content-length", out length) ? int.Parse(length) : 0];
          for (int read = 0; read < body.Length;) read += await stream.ReadAsync(body, read, body.Length - read);
          string cookie, sauce, accept;
          headers.TryGetValue("cookie", out cookie);
          headers.TryGetValue("accept", out accept);
          headers.TryGetValue("x-solbenix-sauce", out sauce);
          var record = new Request { method = lines[0].Split(' ')[0], url = lines[0].Split(' ')[1], cookie = cookie, sauce = sauce, accept = accept, body = body };
          Console.WriteLine(record.method + " " + record.url + " cookie=" + cookie + " sauce=" + sauce);
          lock (requests) { requests.Add(record); maxInFlight = Math.Max(maxInFlight, ++inFlight); }
          try
          {
            if (received(record)) await Answer(record, stream);
          }
          finally
          {
            lock (requests) inFlight--;
          }
        }
        catch (Exception e)
        {
          Console.Error.WriteLine(e.Message);
        }
      }
    }

    async Task Answer(Request request, Stream stream)
    {
      var path = Uri.UnescapeDataString(request.url.Split('?')[0]).TrimStart('/');
      var parts = path.Split(new[] { '/' }, 2);
      var address = "https://" + parts[0] + "/" + (parts.Length > 1 ? parts[1] : "");
      var file = Path.GetFullPath(Path.Combine(data, path));
      var body = File.Exists(file) && file.StartsWith(data) ? File.ReadAllBytes(file) : null;
      var status = "200 OK";
      var extra = new List<string>();
      if (File.Exists(file + ".headers"))
      {
        foreach (var line in File.ReadAllLines(file + ".headers").Where(l => l.Trim() != ""))
        {
          var pair = line.Split(new[] { ':' }, 2);
          if (pair.Length == 1) status = line.Trim();
          else if (pair[0].Trim() == "Delay") await Task.Delay(int.Parse(pair[1].Trim()));
          else extra.Add(line.Trim());
        }
        body = body ?? new byte[0];
      }
      else if (request.method == "POST")
      {
        lock (created)
        {
          address = address.TrimEnd('/') + "/" + (created.Count + 1);
          created[address] = "{\"id\": \"" + address + "\", \"denormalized\": {\"" + address + "\": {\"relations\": {}, \"data\": " + Encoding.UTF8.GetString(request.body) + "}}}";
          body = Encoding.UTF8.GetBytes(created[address]);
        }
        status = "201 Created";
      }
      else if (body == null)
      {
        lock (created)
        {
          string envelope;
          if (created.TryGetValue(address, out envelope)) body = Encoding.UTF8.GetBytes(envelope);
        }
      }
      if (body == null)
      {
        status = "404 Not Found";
        body = Encoding.UTF8.GetBytes("{\"message\": \"" + address + " not found\"}");
      }
      if (!extra.Any(l => l.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))) extra.Add("Content-Type: " + ContentType(file));
      var head = "HTTP/1.1 " + status + "\r\n" + string.Join("", extra.Select(l => l + "\r\n")) +
        "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
      var bytes = Encoding.ASCII.GetBytes(head);
      await stream.WriteAsync(bytes, 0, bytes.Length);
      await stream.WriteAsync(body, 0, body.Length);
    }

    static string ContentType(string file)
    {
      switch (Path.GetExtension(file).ToLowerInvariant())
      {
        case ".marm": return "model/x-solbenix-mesh+marm";
        case ".png": return "image/png";
        case ".jpg": return "image/jpeg";
        default: return "application/json";
      }
    }

    /// <summary>Arguments: port, data folder.</summary>
    public static void Main(string[] args)
    {
      var server = new StandInServer(int.Parse(args[0]), args[1]);
      server.Start();
      Console.WriteLine("Stand-in server on http://127.0.0.1:" + args[0] + "/ serving " + args[1]);
      Thread.Sleep(Timeout.Infinite);
    }
  }
}
