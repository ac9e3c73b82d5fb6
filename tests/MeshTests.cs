/*
 * Parses mesh groups from MARM binary data and from JSON definitions with a BoneScaler that
 * doubles the child bone. It checks the mirrored and scaled positions, index order, normals,
 * colours, texture coordinates and bone weights, and the error codes for misaligned chunks and bad
 * attributes or indices. ChildScaledTwice and the positions array are shared by every test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace SOLBENIX.Tests
{
  public class MeshTests
  {
    static readonly Vector3[] positions = { new Vector3(1, 3, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) };

    static BoneScaler ChildScaledTwice()
    {
      // Only the child bone, one unit above the root, is scaled by 2 on each axis.
      return new BoneScaler(Marm.Skeleton(), new Dictionary<string, float[]> { { "child", new[] { 2f, 2f, 2f } } });
    }

    static void AssertNear(Vector3 expected, Vector3 actual)
    {
      Assert.True(Vector3.Distance(expected, actual) < 1e-4f, "expected " + expected + ", got " + actual);
    }

    [Fact]
    public void BinaryMeshGroupIsParsedFromMarmWithBoneScaling()
    {
      // The influence map [1] sends each vertex's bone 0 to skeleton bone 1, the child, so the
      // scaling applies.
      var marm = Marm.Parse(Marm.MeshGroup(Marm.Mesh(positions, new ushort[] { 0, 1, 2 }, "skin", new[] { 1 })));
      Assert.True(marm.MatchesType("MESH"));
      // The two children are the DATA chunk and the JSON chunk.
      Assert.Equal(2, marm.children.Count);

      var group = BinaryMeshParser.ParseMeshGroup(marm, ChildScaledTwice()).Match(g => g, e => { throw new Exception(e.ToString()); });

      var mesh = group.Single().a;
      Assert.Equal("skin", group.Single().b);
      // x is mirrored, then scaled by 2 about the child bone at y = 1.
      AssertNear(new Vector3(-2, 5, 0), mesh.vertices[0]);
      // (0, 1, 0) sits on the child bone, so scaling leaves it in place. (1, 3, 0) mirrors to (-1,
      // 3, 0), lies (-1, 2, 0) from the bone, doubles to (-2, 4, 0) and lands at (-2, 5, 0).
      AssertNear(new Vector3(0, 1, 0), mesh.vertices[1]);
      AssertNear(new Vector3(0, -1, 2), mesh.vertices[2]);
      // The binary triangle 0, 1, 2 comes back as 0, 2, 1.
      Assert.Equal(new[] { 0, 2, 1 }, mesh.GetIndices(0));
      Assert.Equal(1, mesh.boneWeights[0].boneIndex0);
      Assert.Equal(1f, mesh.boneWeights[0].weight0);
      AssertNear(new Vector3(0, 1, 0), mesh.normals[0]);
      // The texture coordinate was written as (0.25, 0.75), so y reads back as 1 - 0.75.
      Assert.Equal(0.25f, mesh.uv[0].y);
    }

    [Fact]
    public void JsonMeshGroupIsParsedWithBoneScaling()
    {
      var def = new MeshGroupDef { meshes = new List<MeshDef> { new MeshDef {
        positions = new[] { 1f, 3, 0, 0, 1, 0, 0, 0, 1 }, normals = new[] { 1f, 0, 0, 0, 1, 0, 0, 0, 1 },
        tex0 = new[] { 0f, 0.25f, 1, 1, 0, 0 }, colors = new uint[] { 0xff000080, 0, 0 }, indices = new[] { 0, 1, 2 },
        influences = new[] { new[] { 1f, 0 }, new[] { 1f, 0 }, new[] { 1f, 0 } }, influenceMap = new[] { 1 }, materialSlot = "skin" } } };

      var mesh = JsonMeshParser.ParseMeshGroup(def, ChildScaledTwice()).Single().a;

      AssertNear(new Vector3(-2, 5, 0), mesh.vertices[0]);
      AssertNear(new Vector3(0, -1, 2), mesh.vertices[2]);
      // Mirroring x turns the normal (1, 0, 0) into (-1, 0, 0).
      AssertNear(new Vector3(-1, 0, 0), mesh.normals[0]);
      // Unlike the binary path, JSON indices come back fully reversed.
      Assert.Equal(new[] { 2, 1, 0 }, mesh.GetIndices(0));
      // 0xff000080 is read from its high byte down as red 255, green 0, blue 0, alpha 128.
      Assert.Equal(new Color32(255, 0, 0, 128), mesh.colors32[0]);
      // A v of 0.25 reads back as 1 - 0.25.
      Assert.Equal(0.75f, mesh.uv[0].y);
      Assert.Equal(1, mesh.boneWeights[2].boneIndex0);
    }

    [Fact]
    public void MarmChunksMustBeAlignedAndWhole()
    {
      var group = Marm.MeshGroup(Marm.Mesh(positions, new ushort[] { 0, 1, 2 }, "skin"));
      var url = new Uri("https://asset-server.example/m");
      // Returns "ok" or the parse error's code.
      Func<byte[], string> code = data => MarmLoader.Parse(data, url).Match(c => "ok", e => e.code);

      Assert.Equal("ok", code(group));
      // Sixteen trailing bytes after the container give ML-6, a container cut short by sixteen
      // bytes gives ML-7, and a wrong signature gives ML-5.
      Assert.Equal("ML-6", code(group.Concat(new byte[16]).ToArray()));
      Assert.Equal("ML-7", code(group.Take(group.Length - 16).ToArray()));
      Assert.Equal("ML-5", code(Encoding.ASCII.GetBytes("MRAM0000")));
      // A data chunk whose padding runs past the end of its list.
      var unpadded = Marm.List("MESH", Marm.Data("DATA", new byte[3]).Take(19).ToArray());
      Assert.Equal("ML-7", code(unpadded));
    }

    [Fact]
    public void MeshAttributesAndIndicesAreChecked()
    {
      var scaler = ChildScaledTwice();
      Func<byte[][], string> code = mesh => BinaryMeshParser.ParseMeshGroup(Marm.Parse(Marm.MeshGroup(mesh)), scaler).Match(g => "ok", e => e.code);
      var good = Marm.Mesh(positions, new ushort[] { 0, 1, 2 }, "skin");
      // The second child is the generated JSON description, reused as the base for broken
      // variants.
      var json = Encoding.UTF8.GetString(Marm.Parse(Marm.MeshGroup(good)).children[1].GetChunkBytes());

      Assert.Equal("ok", code(good));
      // Renaming the weights attribute gives BMP-7, and declaring the snorm normal as u16 gives
      // BMP-8.
      Assert.Equal("BMP-7", code(Marm.Mesh(positions, new ushort[] { 0, 1, 2 }, "skin", null, json.Replace("\"weights\"", "\"other\""))));
      Assert.Equal("BMP-8", code(Marm.Mesh(positions, new ushort[] { 0, 1, 2 }, "skin", null, json.Replace("\"type\": \"u8\", \"element_count\": 4, \"conversion\": \"snorm\"", "\"type\": \"u16\", \"element_count\": 4, \"conversion\": \"snorm\""))));
      // Declaring nine vertices when the data holds three gives BMP-12.
      Assert.Equal("BMP-12", code(Marm.Mesh(positions, new ushort[] { 0, 1, 2 }, "skin", null, json.Replace("\"vertexCount\": 3", "\"vertexCount\": 9"))));
      // Influence map entry 2 gives BMP-14, since the skeleton has only bones 0 and 1.
      Assert.Equal("BMP-14", code(Marm.Mesh(positions, new ushort[] { 0, 1, 2 }, "skin", new[] { 2 })));
      // Index 3 in a three-vertex mesh gives BMP-17, and an index count of 2 gives BMP-16.
      Assert.Equal("BMP-17", code(Marm.Mesh(positions, new ushort[] { 0, 1, 3 }, "skin")));
      Assert.Equal("BMP-16", code(Marm.Mesh(positions, new ushort[] { 0, 1 }, "skin")));
    }
  }
}
