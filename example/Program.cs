// The host's part: what Unity and a game's script would do. It sets the platform, runs the
// stand-in's frame loop until each promise settles, and prints what came back, or the error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOLBENIX;
using SOLBENIX.JSON;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
  /// <summary>
  /// Dispatches on the first argument. Each known command returns 0 after printing. Any exception,
  /// such as a missing URL argument when args[1] is read, is caught and printed, and like an
  /// unknown command it ends with 1.
  /// </summary>
  static int Main(string[] args)
  {
    // LinuxPlayer is set here for every command. The webgl case is the one that switches it, and
    // it does so before any loader is created.
    Application.platform = RuntimePlatform.LinuxPlayer;
    try
    {
      switch (args.Length > 0 ? args[0] : "")
      {
        case "asset":
          // The optional third argument must match a MaterialType member name exactly, because
          // Enum.Parse throws otherwise. Without it, Lit is used.
          PrintAsset(LoadAsset(loader => loader.Load(new Uri(args[1], UriKind.RelativeOrAbsolute), null, args.Length > 2 ? (MaterialType)Enum.Parse(typeof(MaterialType), args[2]) : MaterialType.Lit)));
          return 0;
        case "user":
          User(new Uri(args[1]));
          return 0;
        case "post":
          Post(new Uri(args[1]), args[2]);
          return 0;
        case "webgl":
          Application.platform = RuntimePlatform.WebGLPlayer;
          Application.absoluteURL = "https://avatars.example/";
          // Application.ExternalCall throws when no page handler is registered, so this must
          // happen before the loader makes its first request.
          StandInHost.SetPage(Page);
          PrintAsset(LoadAsset(loader => loader.Load(new Uri(args[1], UriKind.RelativeOrAbsolute))));
          return 0;
      }
      Console.Error.WriteLine("usage: Example asset URL [Unlit|Lit|PhysicallyLit] | user LOGIN_URL | post LOGIN_URL IMAGE | webgl URL");
    }
    catch (Exception e)
    {
      Console.Error.WriteLine(e.Message);
    }
    return 1;
  }

  static T Await<T>(Promise<T, Error> promise)
  {
    Result<T, Error> result = null;
    promise.Then(v => { result = Result<T, Error>.Ok(v); }, e => { result = Result<T, Error>.Err(e); });
    // On WebGL, answers only arrive when AnswerPage delivers them, so it runs before every check.
    if (!StandInHost.RunUntil(() => { AnswerPage(); return result != null; })) throw new TimeoutException("No answer in time");
    return result.Match(v => v, e => { throw new Exception("Error: " + e); });
  }

  static GameObject LoadAsset(Func<LocalAssetLoader, Promise<AssetInfo, Error>> load)
  {
    var target = new GameObject("avatar");
    // One more frame after loading gives behaviours added to the object their Start and first
    // Update before anything is printed.
    Await(load(target.AddComponent<LocalAssetLoader>()));
    StandInHost.RunFrame();
    return target;
  }

  static void PrintAsset(GameObject obj, string indent = "")
  {
    // Skip(1) leaves out the Transform, which sits at index 0 of every GameObject's components.
    var parts = obj.GetComponents<Component>().Skip(1).Select(Describe);
    Console.WriteLine(indent + obj.name + (obj.activeSelf ? "" : " (inactive)") + " [" + string.Join("; ", parts) + "]");
    foreach (Transform child in obj.transform) PrintAsset(child.gameObject, indent + "  ");
  }

  static string Describe(Component c)
  {
    var animator = c as Animator;
    if (animator != null) return "Animator: " + (animator.avatar.isHuman ? "human" : "generic") + " avatar";
    var lod = c as LodComponent;
    // With settings (Hidden, 5) and (Maximum, 50), this prints "Hidden <= 5%, Maximum <= 50%".
    if (lod != null) return "LodComponent: " + string.Join(", ", lod.lodSettings.Select(s => s.lodLevel + " <= " + s.maxCoveragePercent + "%"));
    var renderer = c as SkinnedMeshRenderer;
    if (renderer == null) return c.GetType().Name;
    var m = renderer.material;
    // The triangle count is submesh 0's index count divided by 3; for example, 36 indices give 12
    // triangles.
    return "SkinnedMeshRenderer: " + renderer.sharedMesh.vertexCount + " vertices, " + renderer.sharedMesh.GetIndices(0).Length / 3 + " triangles, " +
      renderer.bones.Length + " bones, shader " + m.shader.name + ", keywords " + string.Join(" ", m.shaderKeywords) +
      ", textures " + string.Join(" ", m.textures.Select(t => t.Key + " " + t.Value.width + "x" + t.Value.height));
  }

  /// <summary>
  /// Each Await finishes before the next request starts, so the user's data is fetched strictly one
  /// request at a time, in the order written.
  /// </summary>
  static void User(Uri loginUrl)
  {
    var user = Await(LoginHelper.Login(loginUrl));
    PrintUser("user", user);
    var friends = Await(user.GetFriends(1));
    // The handler is attached before NextPage is awaited, so any add event raised during that wait
    // is printed too.
    friends.add += friend => PrintUser("  added", friend);
    foreach (var friend in friends.info.items) PrintUser("  friend", Await(friend));
    Console.WriteLine("  friends: " + friends.info.totalCount + " in all");
    Await(friends.NextPage());
    // Select(Await) is lazy, so each outfit is awaited only when the loop reaches it.
    foreach (var outfit in Await(user.GetOutfits()).info.items.Select(Await))
    {
      Console.WriteLine("outfit " + outfit.info.name + " (" + outfit.info.pids.Count + " products)");
      PrintProducts(Await(outfit.GetProducts()));
    }
    Console.WriteLine("current look");
    PrintProducts(Await(user.GetCurrentLook()));
    Console.WriteLine("personal feed");
    foreach (var element in Await(user.GetPersonalFeed()).info.items.Select(Await))
      Console.WriteLine("  " + element.info.type + " at " + element.info.time + " by " + Await(element.GetUser()).info.username + ": " + element.info.payload.url);
    Console.WriteLine("avatar");
    PrintAsset(LoadAsset(loader => loader.Load(user)));
    Console.WriteLine("first outfit");
    // The outfits are fetched again here. items[0] throws when there are none, which Main turns
    // into exit code 1.
    var first = Await(Await(user.GetOutfits()).info.items[0]);
    PrintAsset(LoadAsset(loader => loader.Load(first)));
  }

  static void PrintUser(string label, UserModel user)
  {
    Console.WriteLine(label + " " + user.info.username + " (" + user.info.country + ", " + (user.info.online ? "online" : "offline") + ") " + user.info.thumbnailUrl);
  }

  static void PrintProducts(ProductCollection products)
  {
    foreach (var product in products.info.items.Select(Await)) Console.WriteLine("  product " + product.info.pid + " " + product.info.name);
  }

  static void Post(Uri loginUrl, string imagePath)
  {
    var user = Await(LoginHelper.Login(loginUrl));
    var feed = Await(user.GetPersonalFeed());
    var image = new Texture2D(2, 2);
    // The 2x2 size is replaced by the decoded image's size.
    if (!image.LoadImage(File.ReadAllBytes(imagePath))) throw new Exception(imagePath + " holds no image");

    // The FeedUI prefab is an engine asset; the host registers one with the parts FeedPostUI uses.
    var prefab = new GameObject("FeedUI");
    var ui = prefab.AddComponent<FeedPostUI>();
    ui.image = prefab.AddComponent<RawImage>();
    ui.message = prefab.AddComponent<InputField>();
    StandInHost.RegisterPrefab("FeedUI", prefab);

    var posted = feed.PostImage(image);
    // RegisterPrefab took the prefab out of the scene, so this finds the copy that PostImage put
    // into the scene, not the prefab. First throws if there is none.
    var shown = StandInHost.sceneObjects.Select(g => g.GetComponent<FeedPostUI>()).First(c => c != null);
    shown.message.text = "Hello from the example";
    // Plays the user's part: OnPost accepts the promise that Show returned with the typed text.
    shown.OnPost();
    var element = Await(posted);
    Console.WriteLine("posted " + element.info.type + " element");
  }

  // The page around a WebGL player: it performs each request handed to it and answers through
  // SendMessage on the ServiceProvider's object.
  static readonly List<KeyValuePair<WWW, int>> pageRequests = new List<KeyValuePair<WWW, int>>();

  /// <summary>
  /// The arguments follow HttpWebGL's ExternalCall: URL at 1, headers JSON at 2, base64 body or
  /// null at 3, callback id at 5. The method name is not passed on, because WWW posts when given a
  /// body and gets otherwise. Headers that fail to parse become an empty set.
  /// </summary>
  static void Page(string function, object[] args)
  {
    var headers = ObjectParser.Load<Dictionary<string, string>>((string)args[2]).Match(h => h, e => new Dictionary<string, string>());
    var body = args[3] == null ? null : Convert.FromBase64String((string)args[3]);
    pageRequests.Add(new KeyValuePair<WWW, int>(new WWW((string)args[1], body, headers), (int)args[5]));
  }

  static void AnswerPage()
  {
    // ToList takes a snapshot so that finished requests can be removed while looping; unfinished
    // ones wait for a later frame.
    foreach (var request in pageRequests.Where(r => r.Key.isDone).ToList())
    {
      pageRequests.Remove(request);
      var www = request.Key;
      string status;
      // The status comes from the second word of the STATUS line, for example "HTTP/1.1 302 Found"
      // gives 302, or 0 when there is none. The other headers become one-item lists, matching
      // PageResponse's shape.
      var answer = new Dictionary<string, object> {
        { "status", www.responseHeaders.TryGetValue("STATUS", out status) ? uint.Parse(status.Split(' ')[1]) : 0u },
        { "error", www.error },
        { "url", www.url },
        { "headers", www.responseHeaders.Where(h => h.Key != "STATUS").ToDictionary(h => h.Key, h => new List<string> { h.Value }) },
        { "body", Convert.ToBase64String(www.bytes) },
      };
      // data holds the answer as a JSON string inside the message, and the id selects the callback
      // that HttpWebGL registered.
      var message = new Dictionary<string, object> { { "id", request.Value }, { "data", ObjectParser.Save(answer) } };
      GameObject.Find("SOLBENIX ServiceProvider").SendMessage("Callback", ObjectParser.Save(message));
    }
  }
}
