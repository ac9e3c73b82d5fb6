// Stand-in for the Unity engine's object model and player loop (not the Unity engine). It keeps
// the scene's GameObjects, runs one frame a call (StandInHost.RunFrame) and does what src/ calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
  public class Object
  {
    string _name;
    public virtual string name { get { return _name; } set { _name = value; } }
    internal bool destroyed;

    public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }

    /// <summary>A copy of a GameObject with its children and components; references between
    /// them point into the copy, as in Unity.</summary>
    public static Object Instantiate(Object original)
    {
      var go = original as GameObject;
      if (go == null) throw new ArgumentException("Only GameObjects can be instantiated here");
      var map = new Dictionary<Object, Object>();
      var copy = go.Clone(map);
      foreach (var c in map.Values.OfType<Component>().ToList())
      {
        for (var t = c.GetType(); t != typeof(Component) && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
        {
          foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
          {
            var v = f.GetValue(c) as Object;
            Object mapped;
            if (v != null && map.TryGetValue(v, out mapped)) f.SetValue(c, mapped);
          }
        }
      }
      copy.name = go.name + "(Clone)";
      return copy;
    }

    /// <summary>Done at the end of the frame.</summary>
    public static void Destroy(Object obj) { StandInHost.pendingDestroys.Add(obj); }

    public static void DestroyImmediate(Object obj)
    {
      var go = obj as GameObject;
      if (go != null) go.DestroyTree();
      var c = obj as Component;
      if (c != null && !(c is Transform)) { c.gameObject.components.Remove(c); c.destroyed = true; }
    }

    public static void DontDestroyOnLoad(Object obj) { }
  }

  public class GameObject : Object
  {
    internal List<Component> components = new List<Component>();
    bool active = true;

    public GameObject(string name = "New Game Object") : this(name, true) { }

    internal GameObject(string name, bool inScene)
    {
      this.name = name;
      var t = new Transform();
      t.gameObject = this;
      components.Add(t);
      if (inScene) StandInHost.scene.Add(this);
    }

    public Transform transform { get { return (Transform)components[0]; } }
    public bool activeSelf { get { return active; } }
    public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
    public void SetActive(bool value) { active = value; }

    public T AddComponent<T>() where T : Component
    {
      var c = (T)Activator.CreateInstance(typeof(T));
      c.gameObject = this;
      components.Add(c);
      return c;
    }

    public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
    public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

    /// <summary>Calls the named method, public or not, on every behaviour of this object.</summary>
    public void SendMessage(string methodName, object value)
    {
      foreach (var b in components.OfType<MonoBehaviour>().ToList())
      {
        var m = b.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (m != null) m.Invoke(b, m.GetParameters().Length == 0 ? null : new[] { value });
      }
    }

    public static GameObject Find(string name) { return StandInHost.scene.FirstOrDefault(g => g.name == name); }

    internal GameObject Clone(Dictionary<Object, Object> map)
    {
      var copy = new GameObject(name);
      copy.active = active;
      map[this] = copy;
      map[transform] = copy.transform;
      var t = copy.transform;
      t.localPosition = transform.localPosition; t.localRotation = transform.localRotation; t.localScale = transform.localScale;
      foreach (var c in components.Skip(1))
      {
        var cc = c.MemberwiseCopy();
        cc.gameObject = copy;
        copy.components.Add(cc);
        map[c] = cc;
      }
      foreach (var child in transform.children.ToList()) child.gameObject.Clone(map).transform.SetParent(t);
      return copy;
    }

    internal void DestroyTree()
    {
      foreach (var child in transform.children.ToList()) child.gameObject.DestroyTree();
      transform.SetParent(null);
      destroyed = true;
      foreach (var c in components) c.destroyed = true;
      StandInHost.scene.Remove(this);
    }
  }

  public class Component : Object
  {
    public GameObject gameObject { get; internal set; }
    public Transform transform { get { return gameObject.transform; } }
    public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
    public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    internal Component MemberwiseCopy() { return (Component)MemberwiseClone(); }
  }

  public class Behaviour : Component
  {
    public bool enabled = true;
  }

  public class MonoBehaviour : Behaviour
  {
    internal bool started;

    /// <summary>Runs the coroutine to its first yield now; each later yield waits one frame.</summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
      if (routine.MoveNext()) StandInHost.coroutines.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(this, routine));
      return new Coroutine();
    }
  }

  public class Coroutine { }

  public class Transform : Component, IEnumerable
  {
    Transform _parent;
    internal List<Transform> children = new List<Transform>();
    public Vector3 localPosition = Vector3.zero;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent { get { return _parent; } set { SetParent(value); } }

    /// <summary>Local position, rotation and scale are kept as they are.</summary>
    public void SetParent(Transform p)
    {
      if (_parent != null) _parent.children.Remove(this);
      _parent = p;
      if (p != null) p.children.Add(this);
    }

    public int childCount { get { return children.Count; } }
    public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }

    public Matrix4x4 localToWorldMatrix
    {
      get
      {
        var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
        return _parent == null ? local : _parent.localToWorldMatrix * local;
      }
    }

    public Vector3 position { get { return localToWorldMatrix.MultiplyPoint(Vector3.zero); } }
    public Vector3 lossyScale { get { return _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale); } }
  }

  public static class Debug
  {
    public static void Log(object message) { Console.WriteLine(message); }
    public static void LogError(object message) { Console.Error.WriteLine(message); }
  }

  public static class Time
  {
    static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    internal static float offset;
    public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds + offset; } }
  }

  public enum RuntimePlatform
  {
    OSXEditor = 0,
    OSXPlayer = 1,
    WindowsPlayer = 2,
    WindowsEditor = 7,
    IPhonePlayer = 8,
    Android = 11,
    LinuxPlayer = 13,
    WebGLPlayer = 17,
  }

  public static class Application
  {
    /// <summary>Set by the host's part.</summary>
    public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
    public static string absoluteURL { get; set; } = "";

    /// <summary>Hands the call to the page handler that the host's part registered.</summary>
    public static void ExternalCall(string functionName, params object[] args)
    {
      if (StandInHost.page == null) throw new InvalidOperationException("No page handler registered for " + functionName);
      StandInHost.page(functionName, args);
    }
  }

  /// <summary>Prefabs are engine assets: the host's part registers them; any other name gives a
  /// blank placeholder GameObject.</summary>
  public static class Resources
  {
    internal static Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    public static T Load<T>(string path) where T : Object { return (T)Load(path); }
    public static Object Load(string path)
    {
      GameObject prefab;
      return prefabs.TryGetValue(path, out prefab) ? prefab : new GameObject(path, false);
    }
  }

  public enum KeyCode { Tab = 9, RightShift = 303, LeftShift = 304 }

  public static class Input
  {
    internal static HashSet<KeyCode> held = new HashSet<KeyCode>();
    internal static HashSet<KeyCode> released = new HashSet<KeyCode>();
    public static bool GetKey(KeyCode key) { return held.Contains(key); }
    public static bool GetKeyUp(KeyCode key) { return released.Contains(key); }
  }

  /// <summary>The host's part of the stand-in: what Unity's player loop, its input and the page
  /// around a WebGL player would do.</summary>
  public static class StandInHost
  {
    internal static List<GameObject> scene = new List<GameObject>();
    internal static List<KeyValuePair<MonoBehaviour, IEnumerator>> coroutines = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
    internal static List<Object> pendingDestroys = new List<Object>();
    internal static Action<string, object[]> page;

    /// <summary>One frame: Start once, then Update, on each enabled behaviour of an active
    /// object; each coroutine resumes once; then pending Destroys are done.</summary>
    public static void RunFrame()
    {
      foreach (var go in scene.ToList())
      {
        if (go.destroyed || !go.activeInHierarchy) continue;
        foreach (var b in go.components.OfType<MonoBehaviour>().ToList())
        {
          if (b.destroyed || !b.enabled) continue;
          if (!b.started) { b.started = true; Call(b, "Start"); }
          Call(b, "Update");
        }
      }
      foreach (var co in coroutines.ToList())
      {
        if (co.Key.destroyed || !co.Value.MoveNext()) coroutines.Remove(co);
      }
      foreach (var obj in pendingDestroys.ToList()) Object.DestroyImmediate(obj);
      pendingDestroys.Clear();
      Input.released.Clear();
    }

    static void Call(MonoBehaviour b, string method)
    {
      var m = b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
      if (m != null) m.Invoke(b, null);
    }

    /// <summary>Runs frames until done() holds; false when the time runs out first.</summary>
    public static bool RunUntil(Func<bool> done, float timeoutSeconds = 30f)
    {
      var clock = System.Diagnostics.Stopwatch.StartNew();
      while (!done())
      {
        if (clock.Elapsed.TotalSeconds > timeoutSeconds) return false;
        RunFrame();
        System.Threading.Thread.Sleep(1);
      }
      return true;
    }

    public static void RegisterPrefab(string name, GameObject prefab)
    {
      scene.Remove(prefab);
      Resources.prefabs[name] = prefab;
    }

    /// <summary>Holds a key down, or lets it go: GetKeyUp is true for the next frame.</summary>
    public static void SetKey(KeyCode key, bool down)
    {
      if (down) Input.held.Add(key); else if (Input.held.Remove(key)) Input.released.Add(key);
    }

    public static void AdvanceTime(float seconds) { Time.offset += seconds; }

    /// <summary>The page's script: receives each Application.ExternalCall.</summary>
    public static void SetPage(Action<string, object[]> handler) { page = handler; }

    /// <summary>The objects in the scene, for a host that prints or checks them.</summary>
    public static GameObject[] sceneObjects { get { return scene.ToArray(); } }
  }
}
