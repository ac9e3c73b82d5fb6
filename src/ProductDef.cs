using System;
using System.Collections.Generic;

namespace SOLBENIX
{
  // The asset definitions that JsonLoader loads from the asset server.

  public class ProductDef
  {
    public List<ObjectDef> objects;
  }

  public class ObjectDef
  {
    public SkeletonRefDef skeleton;
    public List<MeshGroupRefDef> meshGroups;
    /// <summary>
    /// Material name to material; mesh groups name them by slot.
    /// </summary>
    public Dictionary<string, MaterialDef> materials;
    /// <summary>
    /// The root's bone this object is attached to; null for the root.
    /// </summary>
    public string parentBone;
  }

  public class SkeletonRefDef
  {
    public string url;
    /// <summary>
    /// Bone name to x, y, z scale.
    /// </summary>
    public Dictionary<string, float[]> boneScales;
  }

  public class MeshGroupRefDef
  {
    public string url;
    /// <summary>
    /// Material slot to material name.
    /// </summary>
    public Dictionary<string, string> materials;
  }

  public class MaterialDef
  {
    public bool enableBlending;
    public string blendMode;
    public bool twoSided;
    public float alphaTestValue;
    public List<StageDef> stages;
  }

  public class StageDef
  {
    public string texture;
    public AnimatorDef animator;
  }

  public class AnimatorDef
  {
    public string type;
    // scrolling
    public float[] initialOffset;
    public float[] scrollRate;
    public float stepsPerSecond;
    // cell
    public float[] cellSize;
    public float[] firstCellOffset;
    public int cellCount;
    public int firstCellIndex;
    public int firstRowColumnCount;
    public int otherRowColumnCount;
    public float secondsPerCell;
  }

  public class SkeletonDef
  {
    /// <summary>
    /// Parents come before their children.
    /// </summary>
    public List<BoneDef> bones;
  }

  public class BoneDef
  {
    public string name;
    public string parent;
    public TransformDef relativeTransform;
    public TransformDef inverseBindPoseTransform;
  }

  public class TransformDef
  {
    public float[] translation;
    public float[] rotation;
  }

  public class MeshGroupDef
  {
    public List<MeshDef> meshes;
  }

  public class MeshDef
  {
    public float[] positions;
    public float[] normals;
    public float[] tex0;
    /// <summary>
    /// RGBA, one byte each, red in the high byte.
    /// </summary>
    public uint[] colors;
    public int[] indices;
    /// <summary>
    /// Per vertex: weight, bone, weight, bone... with bones indexing influenceMap.
    /// </summary>
    public float[][] influences;
    public int[] influenceMap;
    public string materialSlot;
  }
}
