/*
 * Lazily builds one shared ServiceProvider that owns a persistent GameObject and wires up the HTTP
 * stack and the loaders. On WebGL the base HTTP client is a class found by full name through
 * reflection, and an ExternalCallback component is added; elsewhere the base client is an HttpWWW
 * component. That client is then wrapped in layers: cookies on the listed platforms, then retry, a
 * throttle of 8 active requests, and redirect handling. Reset tears down the GameObject so that
 * the next Get builds a fresh stack.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;

namespace SOLBENIX
{
  public class ServiceProvider
  {
    /// <summary>
    /// Set by Get on first use and cleared by Reset.
    /// </summary>
    static ServiceProvider instance_ = null;
    public GameObject obj_ = null;

    public IHttp http = null;
    internal AssetLoader assetLoader = null;
    internal JsonLoader jsonLoader = null;
    public TextureLoader textureLoader = null;
    public MeshLoader meshLoader = null;
    internal SkeletonLoader skeletonLoader = null;
    internal ObjectLoader objectLoader = null;
    public ExternalCallback externalCallback = null;
    public RestCache restCache = null;

    ServiceProvider()
    {
      obj_ = new GameObject("SOLBENIX ServiceProvider");
      // Keeps the object and its components alive across scene loads; Reset destroys it
      // explicitly.
      GameObject.DontDestroyOnLoad(obj_);

      if (Application.platform == RuntimePlatform.WebGLPlayer)
      {
        // Scans every type in every loaded assembly for a class named SOLBENIX.HttpWebGL. Single
        // throws if there is no match or more than one.
        Type httpImplementation = (from a in AppDomain.CurrentDomain.GetAssemblies().SelectMany(asm => asm.GetTypes(), (asm, type) => new { asm = asm, type = type })
                                    where a.type.IsClass && a.type.FullName == "SOLBENIX.HttpWebGL"
                                    select a.type).Single();
        if (httpImplementation != null)
          http = Activator.CreateInstance(httpImplementation) as IHttp;
        else
          UnityEngine.Debug.Log("Cannot find SOLBENIX.HttpWebGL class");

        externalCallback = obj_.AddComponent<ExternalCallback>();
      }
      else
      {
        // The base client is a component, so it lives on obj_ and is destroyed with it.
        http = obj_.AddComponent<HttpWWW>();
      }

      if (Application.platform == RuntimePlatform.Android ||
          Application.platform == RuntimePlatform.OSXEditor ||
          Application.platform == RuntimePlatform.WindowsEditor ||
          Application.platform == RuntimePlatform.OSXPlayer ||
          Application.platform == RuntimePlatform.WindowsPlayer ||
          Application.platform == RuntimePlatform.IPhonePlayer)
      {
        // Each wrapper takes the previous client as its inner one. The last wrapper built,
        // HttpRedirect, is what callers see through the http field.
        http = new Cookies(http);
      }

      http = new HttpRetry(http);

      const int maxActive = 8;
      // The limit of 8 is passed to HttpThrottle as its maximum number of active requests.
      http = new HttpThrottle(http, maxActive);
      http = new HttpRedirect(http);

      assetLoader = new AssetLoader();
      jsonLoader = new JsonLoader();
      textureLoader = new TextureLoader();
      meshLoader = new MeshLoader();
      skeletonLoader = new SkeletonLoader();
      objectLoader = new ObjectLoader();
      // RestCache is a component on obj_, so Reset destroys it along with the GameObject, unlike
      // the plain loader objects.
      restCache = obj_.AddComponent<RestCache>();
    }

    /// <summary>
    /// Creates the provider on the first call; later calls return the same instance until Reset.
    /// </summary>
    public static ServiceProvider Get()
    {
      if (instance_ == null)
      {
        instance_ = new ServiceProvider();
      }
      return instance_;
    }

    public static void Reset()
    {
      // after this one may create a new ServiceProvider that replaces the old one.
      if (instance_ != null)
      {
        // Destroys the GameObject and its components now rather than at frame end, so a following
        // Get can build a replacement at once.
        GameObject.DestroyImmediate(instance_.obj_);
        instance_ = null;
      }
    }
  
    /// <summary>
    /// Only the OSX and Windows editor platforms count as edit mode here; every other platform gets
    /// the deferred Destroy.
    /// </summary>
    public static void Destroy(UnityEngine.Object obj)
    {
      // use DestroyImmediate in EDIT MODE. It's recommended to use DestroyImmediate in EDIT MODE
      // since Destroy() is delayed until the end of the frame, which may not be so useful in editor
      // scripts
      if (Application.platform == RuntimePlatform.OSXEditor ||
          Application.platform == RuntimePlatform.WindowsEditor)
      {
        GameObject.DestroyImmediate(obj);
      } else
      {
        GameObject.Destroy(obj);
      }
    }
  }
}
