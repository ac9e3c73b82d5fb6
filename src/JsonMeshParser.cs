/*
 * Builds Unity meshes from meshes already parsed out of JSON, one per MeshDef and in order, each
 * paired with its material slot name. Flat float arrays are regrouped into vectors, X is mirrored
 * and triangle winding reversed, and each vertex is rescaled through BoneScaler. Unlike the binary
 * path, nothing here checks lengths or indices against each other first.
 */
using System.Collections.Generic;
using System.Linq;

using UnityEngine;


namespace SOLBENIX
{
    public class JsonMeshParser
    {
        /// <summary>
        /// Unpacks a color stored as 0xRRGGBBAA, red in the top byte. For example, 0xFF8000FF →
        /// (255, 128, 0, 255).
        /// </summary>
        private static Color32 BuildColor(uint baseColor)
        {
            return new Color32(
                (byte)((baseColor & 0xff000000) >> 24),
                (byte)((baseColor & 0x00ff0000) >> 16),
                (byte)((baseColor & 0x0000ff00) >> 8),
                (byte)((baseColor & 0x000000ff))
            );
        }

        public static List<Pair<Mesh, string>> ParseMeshGroup(
            MeshGroupDef meshGroup, BoneScaler scaler)
        {
            return meshGroup.meshes.Select(def => ParseMesh(def, scaler)).ToList();
        }

        private static Pair<Mesh, string> ParseMesh(MeshDef meshDef, BoneScaler scaler)
        {
            var mesh = new Mesh();
            mesh.Clear();

            // Positions are flat X, Y, Z triples with X negated. Any leftover one or two floats
            // are ignored.
            var verts = new Vector3[meshDef.positions.Length / 3];
            for (int i = 0; i < meshDef.positions.Length / 3; i++)
            {
                verts[i] = new Vector3(
                    -meshDef.positions[i * 3],
                    meshDef.positions[i * 3 + 1],
                    meshDef.positions[i * 3 + 2]);
            }
            mesh.vertices = verts;

            var colors = new Color32[meshDef.colors.Length];
            for (int i = 0; i < meshDef.colors.Length; i++)
            {
                colors[i] = BuildColor(meshDef.colors[i]);
            }
            mesh.colors32 = colors;

            var uvs = new Vector2[meshDef.tex0.Length / 2];
            for (int i = 0; i < meshDef.tex0.Length / 2; i++)
            {
                uvs[i] = new Vector2(
                    meshDef.tex0[i * 2],
                    1.0f - meshDef.tex0[i * 2 + 1]);
            }
            mesh.uv = uvs;

            // Each triangle's order is reversed (a, b, c → c, b, a), which undoes the handedness
            // change from negating X.
            var tris = new int[meshDef.indices.Length];
            for (int i = 0; i < meshDef.indices.Length / 3; i++)
            {
                tris[i * 3] = meshDef.indices[i * 3 + 2];
                tris[i * 3 + 1] = meshDef.indices[i * 3 + 1];
                tris[i * 3 + 2] = meshDef.indices[i * 3];
            }

            var norms = new Vector3[meshDef.normals.Length / 3];
            for (int i = 0; i < meshDef.normals.Length / 3; i++)
            {
                norms[i] = new Vector3(
                    -meshDef.normals[i * 3],
                    meshDef.normals[i * 3 + 1],
                    meshDef.normals[i * 3 + 2]);
            }
            mesh.normals = norms;

            // Each influence list is flat pairs of weight and influenceMap slot, at most four
            // pairs. Slots are stored as floats and cast to int before remapping to skeleton
            // bones. The loop indexes verts by the same i, so influences and vertices line up one
            // to one.
            var boneWeights = new BoneWeight[meshDef.influences.Length];
            for (int i = 0; i < meshDef.influences.Length; i++)
            {
                boneWeights[i] = new BoneWeight();
                if (meshDef.influences[i].Length > 0)
                {
                    boneWeights[i].weight0 = meshDef.influences[i][0];
                    boneWeights[i].boneIndex0 = meshDef.influenceMap[(int)meshDef.influences[i][1]];
                    if (meshDef.influences[i].Length > 2)
                    {
                        boneWeights[i].weight1 = meshDef.influences[i][2];
                        boneWeights[i].boneIndex1 = meshDef.influenceMap[(int)meshDef.influences[i][3]];
                        if (meshDef.influences[i].Length > 4)
                        {
                            boneWeights[i].weight2 = meshDef.influences[i][4];
                            boneWeights[i].boneIndex2 = meshDef.influenceMap[(int)meshDef.influences[i][5]];
                            if (meshDef.influences[i].Length > 6)
                            {
                                boneWeights[i].weight3 = meshDef.influences[i][6];
                                boneWeights[i].boneIndex3 = meshDef.influenceMap[(int)meshDef.influences[i][7]];
                            }
                        }
                    }
                }

                // weight0 is replaced so the four weights sum to 1, whatever the first stored
                // weight was. A vertex with no influences ends up with weight0 = 1 on bone 0.
                boneWeights[i].weight0 = 1 - (
                    boneWeights[i].weight1 + boneWeights[i].weight2 + boneWeights[i].weight3);

                // This is the same weighted blend the binary parser uses, and the scaled positions
                // are written back into verts before they are reassigned to the mesh.
                Vector3 scaledVertex = Vector3.zero;

                scaledVertex += scaler.ScaleVertex(verts[i], boneWeights[i].boneIndex0, boneWeights[i].weight0);
                scaledVertex += scaler.ScaleVertex(verts[i], boneWeights[i].boneIndex1, boneWeights[i].weight1);
                scaledVertex += scaler.ScaleVertex(verts[i], boneWeights[i].boneIndex2, boneWeights[i].weight2);
                scaledVertex += scaler.ScaleVertex(verts[i], boneWeights[i].boneIndex3, boneWeights[i].weight3);

                verts[i] = scaledVertex;
            }
            mesh.vertices = verts;
            mesh.boneWeights = boneWeights;

            mesh.SetIndices(tris, MeshTopology.Triangles, 0);
            mesh.RecalculateBounds();

            return new Pair<Mesh, string>(mesh, meshDef.materialSlot);
        }
    }
}
