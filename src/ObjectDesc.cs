/*
 * Holds an ObjectDef together with its skeleton, bone scaler, and meshes keyed by LodLevel then by
 * name; skeleton starts null and both dictionaries start empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SOLBENIX
{
  internal class ObjectDesc
  {
    public ObjectDesc(ObjectDef def)
    {
      this.def = def;
      skeleton = null;
      meshes = new Dictionary<LodLevel, Dictionary<string, List<Pair<Mesh, string>>>>();
      textures = new Dictionary<string, Texture2D>();
    }
    public ObjectDef def;
    public SkeletonDef skeleton;
    public BoneScaler scaler;
    public Dictionary<LodLevel, Dictionary<string, List<Pair<Mesh, string>>>> meshes;
    public Dictionary<string, Texture2D> textures;
  }

}
