// Stand-in for the SOLBENIX REST and asset servers (not the real service): an HttpListener on
// 127.0.0.1 that answers GET /<host>/<path> with the file <data>/<host>/<path> and creates a
// resource for each POST. An optional sidecar <file>.headers holds the answer's status line
// ("302 Found") and extra header lines; a "Delay: ms" line holds the answer back that long.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StandIn
{
  public class StandInServer
  {
    public class Request
    {
      public string method, url, cookie, sauce;
      public byte[] body;
    }

    readonly HttpListener listener = new HttpListener();
    readonly string data;
    readonly Dictionary<string, string> created = new Dictionary<string, string>();
    int inFlight;

    public readonly List<Request> requests = new List<Request>();
    public int maxInFlight;

    public StandInServer(int port, string dataFolder)
    {
      data = Path.GetFullPath(dataFolder);
      listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    public void Start()
    {
      listener.Start();
      Task.Run(async () => {
        while (listener.IsListening)
        {
          HttpListenerContext context;
          try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
          var _ = Task.Run(() => Answer(context));
        }
      });
    }

    public void Stop() { listener.Close(); }

    void Answer(HttpListenerContext context)
    {
      var req = context.Request;
      var res = context.Response;
      var record = new Request {
        method = req.HttpMethod, url = req.Url.AbsolutePath, cookie = req.Headers["Cookie"], sauce = req.Headers["X-solbenix-sauce"],
        body = new BinaryReader(req.InputStream).ReadBytes((int)Math.Max(0, req.ContentLength64)),
      };
      lock (requests)
      {
        requests.Add(record);
        maxInFlight = Math.Max(maxInFlight, ++inFlight);
      }
      Console.WriteLine(record.method + " " + record.url + " cookie=" + record.cookie + " sauce=" + record.sauce);
      try
      {
        var parts = req.Url.AbsolutePath.TrimStart('/').Split(new[] { '/' }, 2);
        var address = "https://" + parts[0] + "/" + (parts.Length > 1 ? parts[1] : "");
        var file = Path.GetFullPath(Path.Combine(data, req.Url.AbsolutePath.TrimStart('/')));
        var body = File.Exists(file) && file.StartsWith(data) ? File.ReadAllBytes(file) : null;
        var status = 200;
        if (File.Exists(file + ".headers"))
        {
          foreach (var line in File.ReadAllLines(file + ".headers").Where(l => l.Trim() != ""))
          {
            var pair = line.Split(new[] { ':' }, 2);
            if (pair.Length == 1) status = int.Parse(line.Trim().Split(' ')[0]);
            else if (pair[0].Trim() == "Delay") Thread.Sleep(int.Parse(pair[1].Trim()));
            else res.Headers.Add(pair[0].Trim(), pair[1].Trim());
          }
          body = body ?? new byte[0];
        }
        else if (record.method == "POST")
        {
          lock (created)
          {
            address = address.TrimEnd('/') + "/" + (created.Count + 1);
            created[address] = "{\"id\": \"" + address + "\", \"denormalized\": {\"" + address + "\": {\"relations\": {}, \"data\": " + Encoding.UTF8.GetString(record.body) + "}}}";
            body = Encoding.UTF8.GetBytes(created[address]);
          }
          status = 201;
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
          status = 404;
          body = Encoding.UTF8.GetBytes("{\"message\": \"" + address + " not found\"}");
        }
        res.StatusCode = status;
        if (res.Headers["Content-Type"] == null) res.ContentType = ContentType(file);
        res.OutputStream.Write(body, 0, body.Length);
        res.Close();
      }
      catch (Exception e)
      {
        Console.Error.WriteLine(e);
        res.Abort();
      }
      finally
      {
        lock (requests) inFlight--;
      }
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
