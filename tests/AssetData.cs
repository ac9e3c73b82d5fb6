/*
 * Builds the asset-server content the tests fetch and registers it with TestHost under Host plus
 * /t/. Skeleton, JsonMesh and Material assemble SOLBENIX.JSON definitions, and Skeleton and
 * JsonMesh turn theirs into text with ObjectParser.Save. PutProduct puts the shared texture, both
 * skeletons and both meshes again on each call, then lets the optional change callback edit the
 * product before saving it under the given name. MaximumOnly is a single-entry LOD list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLBENIX.JSON;
using UnityEngine;

namespace SOLBENIX.Tests
{
  /// <summary>Asset-server data built in code: skeletons, meshes, a texture and products.</summary>
  static class AssetData
  {
    public const string Host = "https://asset-server.example";

    /// <summary>The bones a human avatar needs; each child of the first, 0.1 further up.</summary>
    public static readonly string[] HumanBones = { "PelvisNode", "lfThigh", "rtThigh", "lfCalf", "rtCalf", "lfFoot", "rtFoot",
      "Spine02", "Head", "lfShoulder", "rtShoulder", "lfElbow", "rtElbow", "lfHand", "rtHand" };

    /// <summary>
    /// The first name is the root with a null parent, and every other bone is its direct child;
    /// bone i has a relative translation of 0.1*i up and an inverse bind pose of the same amount
    /// down, so ("A", "B", "C") puts B at y 0.1 and C at y 0.2, both under A.
    /// </summary>
    public static string Skeleton(params string[] names)
    {
      return ObjectParser.Save(new SkeletonDef { bones = names.Select((name, i) => new BoneDef {
        name = name, parent = i == 0 ? null : names[0],
        relativeTransform = new TransformDef { translation = new[] { 0f, i * 0.1f, 0 }, rotation = new[] { 0f, 0, 0, 1 } },
        inverseBindPoseTransform = new TransformDef { translation = new[] { 0f, -i * 0.1f, 0 }, rotation = new[] { 0f, 0, 0, 1 } } }).ToList() });
    }

    public static string JsonMesh(string slot)
    {
      return ObjectParser.Save(new MeshGroupDef { meshes = new List<MeshDef> { new MeshDef {
        // Builds one triangle at (0,0,0), (1,0,0) and (0,1,0), with zeroed normals, texture
        // coordinates and colours, and the same influence entry on every vertex.
        positions = new[] { 0f, 0, 0, 1, 0, 0, 0, 1, 0 }, normals = new float[9], tex0 = new float[6], colors = new uint[3],
        indices = new[] { 0, 1, 2 }, influences = new[] { new[] { 1f, 0 }, new[] { 1f, 0 }, new[] { 1f, 0 } },
        influenceMap = new[] { 0 }, materialSlot = slot } } });
    }

    public static MaterialDef Material(params StageDef[] stages)
    {
      // With no stages given, a single stage textured from /t/tex.jpg is used, which PutProduct
      // serves.
      return new MaterialDef { stages = stages.Length > 0 ? stages.ToList() : new List<StageDef> { new StageDef { texture = "/t/tex.jpg" } } };
    }

    /// <summary>Serves the pieces under /t/ and a product of a human body (a MARM mesh on Head,
    /// scaled 2) and a hat on its Head; gives the product's address relative to the asset server.</summary>
    public static Uri PutProduct(string name, Action<ProductDef> change = null)
    {
      // This blank 8 by 4 texture, encoded as JPEG, is what Material's default stage points at.
      var texture = new Texture2D(8, 4);
      TestHost.Put(Host + "/t/tex.jpg", texture.EncodeToJPG());
      TestHost.Put(Host + "/t/body-skeleton.json", Skeleton(HumanBones));
      TestHost.Put(Host + "/t/hat-skeleton.json", Skeleton("HatRoot"));
      // The body triangle spans y from 0.8 to 1.8.
      TestHost.Put(Host + "/t/body.marm", Marm.MeshGroup(Marm.Mesh(new[] { new Vector3(0, 0.8f, 0), new Vector3(0, 1.8f, 0), new Vector3(1, 0.8f, 0) }, new ushort[] { 0, 1, 2 }, "skin", new[] { 8 })));
      TestHost.Put(Host + "/t/hat.json", JsonMesh("hat"));
      var product = new ProductDef { objects = new List<ObjectDef> {
        new ObjectDef { parentBone = "Head", skeleton = new SkeletonRefDef { url = "/t/hat-skeleton.json", boneScales = new Dictionary<string, float[]>() },
          meshGroups = new List<MeshGroupRefDef> { new MeshGroupRefDef { url = "/t/hat.json", materials = new Dictionary<string, string> { { "hat", "hat" } } } },
          materials = new Dictionary<string, MaterialDef> { { "hat", Material() } } },
        new ObjectDef { skeleton = new SkeletonRefDef { url = "/t/body-skeleton.json", boneScales = new Dictionary<string, float[]> { { "Head", new[] { 2f, 2f, 2f } } } },
          meshGroups = new List<MeshGroupRefDef> { new MeshGroupRefDef { url = "/t/body.marm", materials = new Dictionary<string, string> { { "skin", "skin" } } } },
          materials = new Dictionary<string, MaterialDef> { { "skin", Material() } } } } };
      if (change != null) change(product);
      TestHost.Put(Host + "/t/" + name + ".json", ObjectParser.Save(product));
      // The product is stored under Host, but the address is returned without Host.
      return new Uri("/t/" + name + ".json", UriKind.Relative);
    }

    public static readonly List<LodSetting> MaximumOnly = new List<LodSetting> { new LodSetting(LodLevel.Maximum, 100) };
  }
}
