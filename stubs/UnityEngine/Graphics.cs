// Stand-in for Unity's meshes, textures, materials, renderers, camera and avatars (not the Unity
// engine): no rendering; each keeps what is set on it, readable back, and does the real maths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
  public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

  public struct BoneWeight
  {
    public float weight0, weight1, weight2, weight3;
    public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
  }

  public class Mesh : Object
  {
    int[] indices = new int[0];
    public Vector3[] vertices = new Vector3[0];
    public Vector3[] normals = new Vector3[0];
    public Vector2[] uv = new Vector2[0];
    public Color32[] colors32 = new Color32[0];
    public BoneWeight[] boneWeights = new BoneWeight[0];
    public Matrix4x4[] bindposes = new Matrix4x4[0];
    public Bounds bounds;

    public int vertexCount { get { return vertices.Length; } }
    public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors32 = new Color32[0]; boneWeights = new BoneWeight[0]; indices = new int[0]; }
    /// <summary>
    /// Topology and submesh are ignored, so the mesh holds one index array, unlike Unity, which
    /// keeps indices and topology per submesh.
    /// </summary>
    public void SetIndices(int[] indices, MeshTopology topology, int submesh) { this.indices = indices; }
    public int[] GetIndices(int submesh) { return indices; }

    public void RecalculateBounds()
    {
      if (vertices.Length == 0) { bounds = new Bounds(); return; }
      var b = new Bounds(vertices[0], Vector3.zero);
      foreach (var v in vertices) b.Encapsulate(v);
      bounds = b;
    }

    /// <summary>There is no GPU here: the data stays where it is.</summary>
    public void UploadMeshData(bool markNoLongerReadable) { }
  }

  public class Texture : Object
  {
    public virtual int width { get; protected set; }
    public virtual int height { get; protected set; }
  }

  /// <summary>Pixels held bottom row first, as in Unity.</summary>
  public class Texture2D : Texture
  {
    Color[] pixels;

    public Texture2D(int width, int height)
    {
      this.width = width;
      this.height = height;
      pixels = new Color[width * height];
    }

    /// <summary>
    /// There is no range check, so an x past the width writes into the next row, unlike Unity,
    /// which clamps or repeats by the wrap mode.
    /// </summary>
    public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
    public Color GetPixel(int x, int y)
    {
      // Coordinates outside the texture are clamped to the edge whatever the wrap mode, whereas
      // Unity clamps or repeats them by the texture's wrap mode.
      x = Math.Max(0, Math.Min(width - 1, x));
      y = Math.Max(0, Math.Min(height - 1, y));
      return pixels[y * width + x];
    }

    /// <summary>u and v from 0 to 1, blending the four nearest pixels.</summary>
    public Color GetPixelBilinear(float u, float v)
    {
      float fx = u * width - 0.5f, fy = v * height - 0.5f;
      int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
      float tx = fx - x0, ty = fy - y0;
      var bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
      var top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
      return Color.Lerp(bottom, top, ty);
    }

    /// <summary>
    /// The body is empty: reads come straight from the pixel array, whereas Unity's Apply uploads
    /// changed pixels to the GPU.
    /// </summary>
    public void Apply() { }

    public byte[] EncodeToJPG(int quality = 75)
    {
      var rgba = new byte[width * height * 4];
      for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
          var c = pixels[(height - 1 - y) * width + x];
          int i = (y * width + x) * 4;
          rgba[i] = ToByte(c.r); rgba[i + 1] = ToByte(c.g); rgba[i + 2] = ToByte(c.b); rgba[i + 3] = ToByte(c.a);
        }
      using (var stream = new MemoryStream())
      {
        new StbImageWriteSharp.ImageWriter().WriteJpg(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
        return stream.ToArray();
      }
    }

    /// <summary>Decodes PNG or JPEG bytes into this texture; false when they hold no image.</summary>
    public bool LoadImage(byte[] data)
    {
      StbImageSharp.ImageResult image;
      try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
      catch (Exception) { return false; }
      if (image == null) return false;
      width = image.Width;
      height = image.Height;
      pixels = new Color[width * height];
      var d = image.Data;
      for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
          int i = (y * width + x) * 4;
          SetPixel(x, height - 1 - y, new Color(d[i] / 255f, d[i + 1] / 255f, d[i + 2] / 255f, d[i + 3] / 255f));
        }
      return true;
    }

    static byte ToByte(float f) { return (byte)Math.Round(Mathf.Clamp01(f) * 255f); }
  }

  /// <summary>Shaders are engine art: Find gives a placeholder shader of that name.</summary>
  public class Shader : Object
  {
    /// <summary>
    /// Never gives null, unlike Unity, which returns null for a shader name it cannot find.
    /// </summary>
    public static Shader Find(string name) { return new Shader { name = name }; }
  }

  public class Material : Object
  {
    public Shader shader;
    public int renderQueue = -1;
    public HashSet<string> shaderKeywords = new HashSet<string>();
    public Dictionary<string, float> floats = new Dictionary<string, float>();
    public Dictionary<string, int> ints = new Dictionary<string, int>();
    public Dictionary<string, Color> colors = new Dictionary<string, Color>();
    public Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
    public Dictionary<string, Vector2> textureOffsets = new Dictionary<string, Vector2>();
    public Dictionary<string, Vector2> textureScales = new Dictionary<string, Vector2>();

    public Material(Shader shader)
    {
      if (shader == null) throw new ArgumentNullException("shader");
      this.shader = shader;
      name = shader.name;
    }

    public void EnableKeyword(string keyword) { shaderKeywords.Add(keyword); }
    public void DisableKeyword(string keyword) { shaderKeywords.Remove(keyword); }
    public void SetFloat(string name, float value) { floats[name] = value; }
    public void SetInt(string name, int value) { ints[name] = value; }
    public void SetColor(string name, Color value) { colors[name] = value; }
    public void SetTexture(string name, Texture value) { textures[name] = value; }
    public Texture GetTexture(string name) { Texture t; return textures.TryGetValue(name, out t) ? t : null; }
    public void SetTextureOffset(string name, Vector2 value) { textureOffsets[name] = value; }
    public void SetTextureScale(string name, Vector2 value) { textureScales[name] = value; }
  }

  public class Renderer : Component
  {
    public bool enabled = true;
    public int sortingOrder;
    public Material material;
    internal virtual Bounds localBounds { get { return new Bounds(); } }

    /// <summary>The world-space box around the local bounds' corners.</summary>
    public Bounds bounds
    {
      get
      {
        var local = localBounds;
        var m = transform.localToWorldMatrix;
        var b = new Bounds(m.MultiplyPoint(local.min), Vector3.zero);
        for (int i = 0; i < 8; i++)
        {
          var corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
          b.Encapsulate(m.MultiplyPoint(corner));
        }
        return b;
      }
    }
  }

  public class SkinnedMeshRenderer : Renderer
  {
    public Mesh sharedMesh;
    public Transform[] bones;
    public bool updateWhenOffscreen;
    internal override Bounds localBounds { get { return sharedMesh == null ? new Bounds() : sharedMesh.bounds; } }
  }

  public class Camera : Behaviour
  {
    public float fieldOfView = 60f;
    /// <summary>The first enabled camera of an active object in the scene.</summary>
    public static Camera main
    {
      get
      {
        // No tag is checked, whereas Unity's Camera.main takes only a camera tagged MainCamera.
        return StandInHost.scene.Where(g => g.activeInHierarchy).Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);
      }
    }
  }

  public class Avatar : Object
  {
    public bool isHuman { get; internal set; }
  }

  public class Animator : Behaviour
  {
    public Avatar avatar;
  }

  public struct HumanLimit
  {
    public bool useDefaultValues;
  }

  public struct HumanBone
  {
    public string boneName;
    public string humanName;
    public HumanLimit limit;
  }

  public struct SkeletonBone
  {
    public string name;
    public Vector3 position;
    public Quaternion rotation;
    public Vector3 scale;
  }

  public struct HumanDescription
  {
    public HumanBone[] human;
    public SkeletonBone[] skeleton;
    public float upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, armStretch, legStretch, feetSpacing;
  }

  public static class AvatarBuilder
  {
    /// <summary>Human when every required human bone is mapped to a bone of the skeleton.</summary>
    public static Avatar BuildHumanAvatar(GameObject go, HumanDescription description)
    {
      var names = new HashSet<string>(description.skeleton.Select(b => b.name));
      var mapped = new HashSet<string>(description.human.Where(h => names.Contains(h.boneName)).Select(h => h.humanName));
      bool human = Enumerable.Range(0, HumanTrait.BoneCount).All(i => !HumanTrait.RequiredBone(i) || mapped.Contains(HumanTrait.BoneName[i]));
      return new Avatar { name = go.name, isHuman = human };
    }

    public static Avatar BuildGenericAvatar(GameObject go, string rootMotionTransformName)
    {
      // rootMotionTransformName is ignored here, whereas Unity uses it to pick the root-motion
      // transform.
      return new Avatar { name = go.name, isHuman = false };
    }
  }

  /// <summary>Unity's human bones, in Unity's order, and which of them a human avatar needs.</summary>
  public static class HumanTrait
  {
    public static readonly string[] BoneName = new[] {
      "Hips", "LeftUpperLeg", "RightUpperLeg", "LeftLowerLeg", "RightLowerLeg", "LeftFoot", "RightFoot",
      "Spine", "Chest", "Neck", "Head", "LeftShoulder", "RightShoulder", "LeftUpperArm", "RightUpperArm",
      "LeftLowerArm", "RightLowerArm", "LeftHand", "RightHand", "LeftToes", "RightToes", "LeftEye", "RightEye", "Jaw",
      "Left Thumb Proximal", "Left Thumb Intermediate", "Left Thumb Distal",
      "Left Index Proximal", "Left Index Intermediate", "Left Index Distal",
      "Left Middle Proximal", "Left Middle Intermediate", "Left Middle Distal",
      "Left Ring Proximal", "Left Ring Intermediate", "Left Ring Distal",
      "Left Little Proximal", "Left Little Intermediate", "Left Little Distal",
      "Right Thumb Proximal", "Right Thumb Intermediate", "Right Thumb Distal",
      "Right Index Proximal", "Right Index Intermediate", "Right Index Distal",
      "Right Middle Proximal", "Right Middle Intermediate", "Right Middle Distal",
      "Right Ring Proximal", "Right Ring Intermediate", "Right Ring Distal",
      "Right Little Proximal", "Right Little Intermediate", "Right Little Distal",
      "UpperChest" };

    static readonly HashSet<string> required = new HashSet<string> {
      "Hips", "LeftUpperLeg", "RightUpperLeg", "LeftLowerLeg", "RightLowerLeg", "LeftFoot", "RightFoot",
      "Spine", "Head", "LeftUpperArm", "RightUpperArm", "LeftLowerArm", "RightLowerArm", "LeftHand", "RightHand" };

    public static int BoneCount { get { return BoneName.Length; } }
    public static bool RequiredBone(int i) { return required.Contains(BoneName[i]); }
  }
}

namespace UnityEngine.Rendering
{
  public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
  public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}
