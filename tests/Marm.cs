/*
 * Builds MARM containers as bytes for the tests. Chunk writes each chunk as a 16-byte header: a
 * four-byte signature, the payload length, a list type or four zero bytes, and four more zero
 * bytes. The payload follows, padded to a multiple of 16. List wraps concatenated children under
 * the "MARM" signature, Mesh yields a DATA chunk and a JSON chunk that describes it, and MeshGroup
 * puts meshes into a "MESH" list. Parse runs the real MarmLoader, and Skeleton gives a two-bone
 * definition for bone scaling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace SOLBENIX.Tests
{
  /// <summary>Builds MARM containers and binary mesh groups in code, for the tests.</summary>
  static class Marm
  {
    /// <summary>
    /// The type is written raw into the four-byte signature slot, so only four-character ASCII
    /// types keep the header at 16 bytes.
    /// </summary>
    public static byte[] Data(string type, byte[] payload)
    {
      return Chunk(Encoding.ASCII.GetBytes(type), payload, false, null);
    }

    public static byte[] List(string type, params byte[][] children)
    {
      // The children are already padded, so concatenating them keeps every child aligned inside
      // the list.
      return Chunk(Encoding.ASCII.GetBytes("MARM"), children.SelectMany(c => c).ToArray(), true, Encoding.ASCII.GetBytes(type));
    }

    static byte[] Chunk(byte[] signature, byte[] payload, bool list, byte[] listType)
    {
      var s = new MemoryStream();
      var w = new BinaryWriter(s);
      w.Write(signature);
      // The recorded length excludes the padding written afterwards.
      w.Write((uint)payload.Length);
      w.Write(list ? listType : new byte[4]);
      w.Write(new byte[4]);
      w.Write(payload);
      // Pads to the next multiple of 16: a 3-byte payload gets 13 bytes, and a 16-byte payload
      // gets none.
      w.Write(new byte[(16 - payload.Length % 16) % 16]);
      return s.ToArray();
    }

    /// <summary>One mesh: each vertex on bone 0 of influenceMap with full weight.</summary>
    public static byte[][] Mesh(Vector3[] positions, ushort[] indices, string slot, int[] influenceMap = null, string json = null)
    {
      // 12 bytes of position, 4 of normal, 8 of texture coordinate, 4 of bone indices and 8 of
      // weights make 36. Their offsets 0, 12, 16, 24 and 28 match the attribute entries.
      const int stride = 36;
      var s = new MemoryStream();
      var w = new BinaryWriter(s);
      foreach (var p in positions)
      {
        w.Write(p.x); w.Write(p.y); w.Write(p.z);
        w.Write(new byte[] { 127, 254, 127, 0 });
        w.Write(0.25f); w.Write(0.75f);
        w.Write(new byte[4]);
        w.Write(new byte[8]);
      }
      // 16-bit indices follow the vertices directly, which is why the index offset is
      // positions.Length * stride.
      foreach (var i in indices) w.Write(i);
      // A caller's json replaces the generated description, so tests can break a single field.
      json = json ?? "{\"vertexCount\": " + positions.Length + ", \"materialSlot\": \"" + slot + "\", \"influenceMap\": [" + string.Join(",", influenceMap ?? new[] { 0 }) + "], " +
        "\"indices\": {\"count\": " + indices.Length + ", \"offset\": " + positions.Length * stride + ", \"type\": \"u16\"}, \"attributes\": {" +
        "\"position\": " + Attribute("float", 3, "default", 0) + ", \"normal\": " + Attribute("u8", 4, "snorm", 12) + ", " +
        "\"texCoord\": " + Attribute("float", 2, "default", 16) + ", \"boneIndices\": " + Attribute("u8", 4, "default", 24) + ", " +
        "\"weights\": " + Attribute("u16", 4, "unorm", 28) + "}}";
      return new[] { Data("DATA", s.ToArray()), Data("JSON", Encoding.UTF8.GetBytes(json)) };
    }

    static string Attribute(string type, int count, string conversion, int offset)
    {
      // The stride is fixed at 36 to match the vertex layout written in Mesh.
      return "{\"type\": \"" + type + "\", \"element_count\": " + count + ", \"conversion\": \"" + conversion + "\", \"offset\": " + offset + ", \"stride\": 36}";
    }

    public static byte[] MeshGroup(params byte[][][] meshes)
    {
      return List("MESH", meshes.SelectMany(m => m).ToArray());
    }

    public static MarmLoader.IChunk Parse(byte[] data)
    {
      // Parse errors are thrown with their text rather than returned.
      return MarmLoader.Parse(data, new Uri("https://asset-server.example/m")).Match(c => c, e => { throw new Exception(e.ToString()); });
    }

    /// <summary>A two-bone skeleton: root at the origin, child one unit up.</summary>
    public static SkeletonDef Skeleton()
    {
      return new SkeletonDef {
        bones = new List<BoneDef> {
          new BoneDef { name = "root", relativeTransform = Identity(), inverseBindPoseTransform = Identity() },
          new BoneDef { name = "child", parent = "root",
            relativeTransform = new TransformDef { translation = new[] { 0f, 1f, 0f }, rotation = new[] { 0f, 0f, 0f, 1f } },
            inverseBindPoseTransform = new TransformDef { translation = new[] { 0f, -1f, 0f }, rotation = new[] { 0f, 0f, 0f, 1f } } },
        }
      };
    }

    static TransformDef Identity()
    {
      return new TransformDef { translation = new[] { 0f, 0f, 0f }, rotation = new[] { 0f, 0f, 0f, 1f } };
    }
  }
}
