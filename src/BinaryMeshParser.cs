/*
 * Turns a "MESH" chunk into Unity meshes, each paired with the material slot name from its JSON
 * description. ParseMeshGroup walks the chunk's children as DATA/JSON pairs and hands each pair to
 * ParseMesh. ParseMesh checks the JSON attribute layout against ExpectedAttributes, bounds-checks
 * the byte buffer, and decodes the interleaved vertices and 16-bit indices. Vertex positions go
 * through BoneScaler, which must be built for the same skeleton the mesh's influenceMap refers to.
 * The X axis is mirrored on the way in, and triangle winding is flipped to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;


namespace SOLBENIX
{
    public class BinaryMeshParser
    {
        /// <summary>
        /// Expected layout of one vertex attribute: component type name, component count,
        /// conversion name and whether the mesh JSON must contain it. GetSize gives its byte width
        /// inside one vertex.
        /// </summary>
        private class AttributeSpec
        {
            public readonly string type;
            public readonly int count;
            public readonly string conversion;
            public readonly bool required;

            public AttributeSpec(string type, int count, string conversion="default", bool required=true)
            {
                this.type = type;
                this.count = count;
                this.conversion = conversion;
                this.required = required;
            }

            public int GetSize()
            {
                return GetTypeSize() * count;
            }

            /// <summary>
            /// Only three type names are known; any other throws. It is only reached through
            /// GetSize, and every spec in ExpectedAttributes uses one of these names.
            /// </summary>
            private int GetTypeSize()
            {
                if (type == "u8")
                {
                    return 1;
                }
                else if (type == "u16")
                {
                    return 2;
                }
                else if (type == "float")
                {
                    return 4;
                }
                else
                {
                    throw new Exception();
                }
            }
        }

        /// <summary>
        /// The table each mesh's JSON attributes are checked against for type, conversion and
        /// component count. Byte widths follow from GetSize: position is 3 × 4 = 12, normal is 4 ×
        /// 1 = 4, texCoord is 2 × 4 = 8, weights is 4 × 2 = 8. Only color may be absent.
        /// </summary>
        private static Dictionary<string, AttributeSpec> ExpectedAttributes = new Dictionary<string, AttributeSpec>
        {
            { "position",     new AttributeSpec("float", 3, "default", true) },
            { "normal",       new AttributeSpec("u8",    4, "snorm",   true) },
            { "color",        new AttributeSpec("u8",    4, "unorm",   false) },
            { "texCoord",     new AttributeSpec("float", 2, "default", true) },
            { "boneIndices",  new AttributeSpec("u8",    4, "default", true) },
            { "weights",      new AttributeSpec("u16",   4, "unorm",   true) },
        };

        /// <summary>
        /// Returns Ok with one mesh per DATA/JSON pair, in chunk order, or Err on the first bad
        /// pair. An empty or pairless MESH chunk yields an empty list.
        /// </summary>
        public static Result<List<Pair<Mesh, string>>, Error> ParseMeshGroup(MarmLoader.IChunk marm, BoneScaler scaler)
        {
            // BitConverter reads in the platform's byte order, so the vertex and index reads below
            // are only correct when that order is little-endian.
            if (!BitConverter.IsLittleEndian)
            {
                throw new Exception(
                    "Mesh loader does not support big-endian platforms yet");
            }

            if (!marm.MatchesType("MESH"))
            {
                return Result<List<Pair<Mesh, string>>, Error>.Err(new Error("Unexpected mesh signature", "BMP-0"));
            }

            List<MarmLoader.IChunk> children = marm.children;
            int childIndex = 0;
            // Shares childIndex with the loop below and returns the next DATA or JSON child,
            // skipping every other chunk type. It returns null once the children run out, which is
            // how the loop ends.
            Func<MarmLoader.IChunk> GetNextChunk = delegate() {
                while (childIndex < children.Count) {
                    MarmLoader.IChunk chunk = children[childIndex];
                    childIndex++;
                    if (chunk.MatchesType("DATA") || chunk.MatchesType("JSON")) {
                        return chunk;
                    }
                }
                return null;
            };

            var meshGroup = new List<Pair<Mesh, string>>();
            // Each iteration consumes one DATA chunk and then the JSON chunk after it. A JSON
            // chunk where DATA is expected gives BMP-1, and two DATA chunks in a row give BMP-4.
            while (true)
            {
                var dataChunk = GetNextChunk();
                if (dataChunk == null)
                {
                    break;
                }
                if (!dataChunk.MatchesType("DATA"))
                {
                    return Result<List<Pair<Mesh, string>>, Error>.Err(new Error("Bad data chunk signature", "BMP-1"));
                }
                if (dataChunk.bytes == null)
                {
                    return Result<List<Pair<Mesh, string>>, Error>.Err(new Error("Expected DATA chunk to contain data", "BMP-2"));
                }

                var dataBytes = dataChunk.GetChunkBytes();

                var jsonChunk = GetNextChunk();
                if (jsonChunk == null)
                {
                    return Result<List<Pair<Mesh, string>>, Error>.Err(new Error("Missing JSON chunk at end of file", "BMP-3"));
                }
                if (!jsonChunk.MatchesType("JSON"))
                {
                    return Result<List<Pair<Mesh, string>>, Error>.Err(new Error("Missing JSON chunk", "BMP-4"));
                }

                if (jsonChunk.bytes == null)
                {
                    return Result<List<Pair<Mesh, string>>, Error>.Err(new Error("Expected JSON chunk to contain data", "BMP-5"));
                }

                // The JSON text is the slice of the chunk's shared byte array given by its offset
                // and count, not the whole array.
                var jsonString = System.Text.Encoding.UTF8.GetString(jsonChunk.bytes, jsonChunk.offset, jsonChunk.count);

                var meshResult = ParseMesh(jsonString, dataBytes, scaler);
                // Match turns the per-mesh result into a nullable Error: a success is appended to
                // the group and yields null, so only a failure stops the loop.
                var error = meshResult.Match<Error>(
                    meshPair => {
                        meshGroup.Add(meshPair);
                        // no error
                        return null;
                    },
                    // there was an error
                    err => err
                );

                if (error != null)
                {
                    return Result<List<Pair<Mesh, string>>, Error>.Err(error);
                }
            }

            return Result<List<Pair<Mesh, string>>, Error>.Ok(meshGroup);

        }

        /// <summary>
        /// Parses the JSON mesh definition and builds one mesh from dataBytes. Validation runs
        /// before decoding, so most layout faults return an Err before any vertex is read. A JSON
        /// parse failure is passed through unchanged.
        /// </summary>
        private static Result<Pair<Mesh, string>, Error> ParseMesh(string jsonString, byte[] dataBytes, BoneScaler scaler)
        {
            return SOLBENIX.JSON.ObjectParser.Load<BinaryMeshDef>(jsonString).Match<Result<Pair<Mesh, string>, Error>>(
                meshDef => {
                    int vertexCount = meshDef.vertexCount;

                    int indexCount = meshDef.indices.count;
                    int indexOffset = meshDef.indices.offset;

                    var mesh = new Mesh();
                    mesh.Clear();
                    
                    if (!meshDef.attributes.ContainsKey("position"))
                    {
                        return Result<Pair<Mesh, string>, Error>.Err(new Error("Missing position attribute", "BMP-6"));
                    }
                    
                    // All attributes are interleaved in one vertex record, so position's stride is
                    // taken as the stride every other attribute must match.
                    int stride = meshDef.attributes["position"].stride;
                    foreach (var kv in ExpectedAttributes)
                    {
                        string attribName = kv.Key;
                        AttributeSpec spec = kv.Value;
                        if (!meshDef.attributes.ContainsKey(attribName))
                        {
                            if (spec.required) {
                                return Result<Pair<Mesh, string>, Error>.Err(new Error(string.Format("Missing attribute {0}", attribName), "BMP-7"));
                            } else {
                                continue;
                            }
                        }


                        BinaryMeshAttributeDef attribDef = meshDef.attributes[attribName];

                        if (spec.type != attribDef.type)
                        {
                            return Result<Pair<Mesh, string>, Error>.Err(new Error(string.Format("Type mismatch in attribute {0}", attribName), "BMP-8"));
                        }

                        if (spec.conversion != attribDef.conversion)
                        {
                            return Result<Pair<Mesh, string>, Error>.Err(new Error(string.Format("Conversion mismatch in attribute {0}", attribName), "BMP-9"));
                        }

                        if (spec.count != attribDef.element_count)
                        {
                            return Result<Pair<Mesh, string>, Error>.Err(new Error(string.Format("Count mismatch in attribute {0}", attribName), "BMP-10"));
                        }

                        if (attribDef.stride != stride)
                        {
                            return Result<Pair<Mesh, string>, Error>.Err(new Error(string.Format("Stride mismatch in attribute {0}", attribName), "BMP-11"));
                        }

                        // Each attribute must fit inside one vertex record. For example, texCoord
                        // at offset 24 needs 24 + 8 = 32 bytes, so it passes with stride 32 and
                        // fails with stride 28.
                        int end = attribDef.offset + spec.GetSize();
                        if (end > stride)
                        {
                            return Result<Pair<Mesh, string>, Error>.Err(new Error(string.Format("Not enough room in attribute {0}", attribName), "BMP-12"));
                        }
                    }

                    // The loop above has proved every required key is present, so these lookups
                    // cannot miss. Color alone needs the ContainsKey guard.
                    int posOffset = meshDef.attributes["position"].offset;
                    int normOffset = meshDef.attributes["normal"].offset;
                    int texOffset = meshDef.attributes["texCoord"].offset;
                    int weightOffset = meshDef.attributes["weights"].offset;
                    int boneIndicesOffset = meshDef.attributes["boneIndices"].offset;
                    bool hasVertexColor = meshDef.attributes.ContainsKey("color");
                    int colorOffset = hasVertexColor ? meshDef.attributes["color"].offset : 0;

                    // Vertex records are assumed to start at byte 0 of dataBytes. For example, 100
                    // vertices × stride 32 need 3200 bytes.
                    int vertexDataLength = stride * vertexCount;
                    if (vertexDataLength > dataBytes.Length)
                    {
                        return Result<Pair<Mesh, string>, Error>.Err(new Error("Truncated vertex data", "BMP-12"));
                    }

                    // Indices are u16, two bytes each, read from indexOffset. For example, 300
                    // indices at offset 3200 need 3800 bytes in total.
                    int indexDataLength = 2 * indexCount;
                    if ((indexDataLength + indexOffset) > dataBytes.Length)
                    {
                        return Result<Pair<Mesh, string>, Error>.Err(new Error("Truncated index data", "BMP-13"));
                    }

                    if (meshDef.indices.type != "u16")
                    {
                        return Result<Pair<Mesh, string>, Error>.Err(new Error("Unsupported mesh index type", "BMP-13"));
                    }

                    var influenceMap = meshDef.influenceMap;
                    int influenceCount = influenceMap.Length;
                    // Each influenceMap entry indexes the scaler's per-bone lists, so it must lie
                    // in [0, boneCount). This keeps ScaleVertex in range later.
                    foreach (int bidx in influenceMap)
                    {
                        if ((bidx < 0) || (bidx >= scaler.boneCount))
                        {
                            return Result<Pair<Mesh, string>, Error>.Err(new Error("Remapped bone index out of range", "BMP-14"));
                        }
                    }

                    Vector3[] meshVertices = new Vector3[vertexCount];
                    Vector3[] meshNormals = new Vector3[vertexCount];
                    Vector2[] meshUVs = new Vector2[vertexCount];
                    // When there is no color attribute the array is empty, and it is never
                    // assigned to the mesh.
                    Color32[] meshVertColors = new Color32[hasVertexColor ? vertexCount : 0];
                    BoneWeight[] meshBoneWeights = new BoneWeight[vertexCount];

                    int vi = 0;
                    for (int i = 0; i < vertexCount; ++i, vi += stride)
                    {
                        // Negating X mirrors the mesh into Unity's axis convention. The winding
                        // flip applied to the indices keeps faces pointing outward after the
                        // mirror.
                        float vx = -BitConverter.ToSingle(dataBytes, vi + posOffset);
                        float vy = BitConverter.ToSingle(dataBytes, vi + posOffset + 4);
                        float vz = BitConverter.ToSingle(dataBytes, vi + posOffset + 8);
                        var vec = new Vector3(vx, vy, vz);

                        float nx = -DecodeSNormByte(dataBytes[vi + normOffset]);
                        float ny = DecodeSNormByte(dataBytes[vi + normOffset + 1]);
                        float nz = DecodeSNormByte(dataBytes[vi + normOffset + 2]);
                        meshNormals[i] = new Vector3(nx, ny, nz);

                        float u = BitConverter.ToSingle(dataBytes, vi + texOffset);
                        float v = BitConverter.ToSingle(dataBytes, vi + texOffset + 4);
                        // V is flipped (1 - v), so a stored v of 0.25 becomes 0.75.
                        meshUVs[i] = new Vector2(u, 1 - v);


                        if (hasVertexColor)
                        {
                            byte red = dataBytes[vi + colorOffset];
                            byte green = dataBytes[vi + colorOffset + 1];
                            byte blue = dataBytes[vi + colorOffset + 2];
                            byte alpha = dataBytes[vi + colorOffset + 3];
                            meshVertColors[i] = new UnityEngine.Color32(red, green, blue, alpha);
                        }

                        var boneWeight = new BoneWeight();
                        // Only the last three u16 weights are read; the first (offset +0) is
                        // skipped. weight0 is derived so the four weights sum to 1. For example,
                        // weights of 0.25, 0.25 and 0 give weight0 = 0.5.
                        boneWeight.weight1 = DecodeUNormShort(BitConverter.ToUInt16(dataBytes, vi + weightOffset + 2));
                        boneWeight.weight2 = DecodeUNormShort(BitConverter.ToUInt16(dataBytes, vi + weightOffset + 4));
                        boneWeight.weight3 = DecodeUNormShort(BitConverter.ToUInt16(dataBytes, vi + weightOffset + 6));
                        boneWeight.weight0 = 1 - (boneWeight.weight1 + boneWeight.weight2 + boneWeight.weight3);

                        byte bintra0 = dataBytes[vi + boneIndicesOffset];
                        byte bintra1 = dataBytes[vi + boneIndicesOffset + 1];
                        byte bintra2 = dataBytes[vi + boneIndicesOffset + 2];
                        byte bintra3 = dataBytes[vi + boneIndicesOffset + 3];

                        // The per-vertex bone bytes are slots into influenceMap, not skeleton
                        // indices, so each must be below its length before it is remapped.
                        if ((bintra0 >= influenceCount) ||
                            (bintra1 >= influenceCount) ||
                            (bintra2 >= influenceCount) ||
                            (bintra3 >= influenceCount))
                        {
                            return Result<Pair<Mesh, string>, Error>.Err(new Error("Bone index out of remapping range", "BMP-15"));
                        }

                        boneWeight.boneIndex0 = influenceMap[bintra0];
                        boneWeight.boneIndex1 = influenceMap[bintra1];
                        boneWeight.boneIndex2 = influenceMap[bintra2];
                        boneWeight.boneIndex3 = influenceMap[bintra3];

                        meshBoneWeights[i] = boneWeight;

                        // The stored position is the bind-pose position after per-bone rescaling,
                        // not the raw value read from the file.
                        meshVertices[i] = CalculateScaledPosition(vec, boneWeight, scaler);
                    }

                    mesh.vertices = meshVertices;
                    mesh.normals = meshNormals;
                    mesh.uv = meshUVs;
                    if (hasVertexColor)
                    {
                        mesh.colors32 = meshVertColors;
                    }
                    mesh.boneWeights = meshBoneWeights;

                    // This is checked after the vertex arrays are assigned. A failure here still
                    // returns Err and does not return the mesh.
                    if ((indexCount % 3) != 0)
                    {
                        return Result<Pair<Mesh, string>, Error>.Err(new Error("Unexpected number of indices for triangles", "BMP-16"));
                    }

                    int ii = indexOffset;
                    int[] meshIndices = new int[indexCount];
                    // Every index is range-checked against vertexCount, so the mesh never refers
                    // to a vertex that does not exist.
                    for (int i = 0; i < indexCount; ++i, ii += 2)
                    {
                        int index = BitConverter.ToUInt16(dataBytes, ii);
                        if (index >= vertexCount)
                        {
                            return Result<Pair<Mesh, string>, Error>.Err(new Error("Mesh index out-of-bounds", "BMP-17"));
                        }
                        meshIndices[i] = index;
                    }

                    // Submesh 0 holds every triangle. Winding is flipped to balance the X mirror
                    // applied to positions and normals.
                    mesh.SetIndices(FlipWindingOrder(meshIndices), MeshTopology.Triangles, 0);

                    // Bounds are computed while the vertex data is still on the CPU.
                    // UploadMeshData(true) then makes the mesh unreadable from script.
                    mesh.RecalculateBounds();

                    // Optimization: we don't need this mesh data on the CPU anymore
                    mesh.UploadMeshData(true);

                    return Result<Pair<Mesh, string>, Error>.Ok(new Pair<Mesh, string>(mesh, meshDef.materialSlot));
                },
                err => Result<Pair<Mesh, string>, Error>.Err(err)
            );
        }

        /// <summary>
        /// Blends the position through all four bone influences. Each ScaleVertex call returns the
        /// rescaled point times its weight, so the sum is a weighted average. A bone with unit
        /// scale returns the position unchanged.
        /// </summary>
        private static Vector3 CalculateScaledPosition(Vector3 position, BoneWeight bw, BoneScaler scaler)
        {
            var result = Vector3.zero;
            result += scaler.ScaleVertex(position, bw.boneIndex0, bw.weight0);
            result += scaler.ScaleVertex(position, bw.boneIndex1, bw.weight1);
            result += scaler.ScaleVertex(position, bw.boneIndex2, bw.weight2);
            result += scaler.ScaleVertex(position, bw.boneIndex3, bw.weight3);
            return result;

        }

        /// <summary>
        /// Swaps the second and third index of each triangle, keeping the first. For example, (0,
        /// 1, 2) becomes (0, 2, 1). Any trailing indices beyond a multiple of three would stay 0,
        /// but the caller rejects such counts first.
        /// </summary>
        private static int[] FlipWindingOrder(int[] indices)
        {
            var result = new int[indices.Length];

            int triCount = indices.Length / 3;
            for (int i = 0; i < triCount; ++i)
            {
                result[(i * 3) + 0] = indices[(i * 3) + 0];
                result[(i * 3) + 1] = indices[(i * 3) + 2];
                result[(i * 3) + 2] = indices[(i * 3) + 1];
            }
            return result;
        }

        /// <summary>
        /// Maps a byte to [-1, 1] around 127. Clamping 255 down to 254 keeps the top at exactly 1.
        /// For example: 0 → -1, 127 → 0, 254 and 255 → 1.
        /// </summary>
        private static float DecodeSNormByte(byte b)
        {
            byte bClamped = Math.Min((byte)(254), b);
            return (bClamped - 127.0f) / 127.0f;
        }

        /// <summary>
        /// Maps 0..65535 to 0..1. For example, 65535 → 1.0 and 32768 → about 0.50001.
        /// </summary>
        private static float DecodeUNormShort(UInt16 i)
        {
            return i / 65535.0f;
        }

    }

    /// <summary>
    /// Holds per-bone data in three parallel lists indexed by skeleton bone order: accumulated
    /// scale, inverse bind-pose matrix and a rescale matrix. The default constructor leaves all
    /// three empty, so boneCount is 0.
    /// </summary>
    public class BoneScaler
    {
        /// <summary>
        /// Each bone's scale multiplied down through its ancestors. It is also read while building,
        /// to fetch a parent's accumulated scale.
        /// </summary>
        private List<Vector4> scales;
        private List<Matrix4x4> invTransforms;
        private List<Matrix4x4> rescaleTransforms;

        public BoneScaler() {
            this.scales = new List<Vector4>();
            this.invTransforms = new List<Matrix4x4>();
            this.rescaleTransforms = new List<Matrix4x4>();
        }

        /// <summary>
        /// Builds the per-bone lists from the skeleton and a name-to-scale map. A bone missing from
        /// the map gets unit scale before its parent's scale is folded in.
        /// </summary>
        public BoneScaler(SkeletonDef skeleton, Dictionary<string, float[]> rawBoneScales)
        {
            var nameToIndex = new Dictionary<string, int>();
            for (int i = 0; i < skeleton.bones.Count; ++i)
            {
                nameToIndex[skeleton.bones[i].name] = i;
            }

            // Each scale array must hold at least three elements, read as X, Y and Z.
            var boneScales = rawBoneScales.ToDictionary(elem => elem.Key, elem => new Vector3(elem.Value[0], elem.Value[1], elem.Value[2]));

            this.scales = new List<Vector4>();
            this.invTransforms = new List<Matrix4x4>();
            this.rescaleTransforms = new List<Matrix4x4>();

            foreach (var bone in skeleton.bones)
            {
                // Concatenate scales down the hierarchy
                Vector3 parentScale;
                if (boneScales.TryGetValue(bone.name, out parentScale) == false)
                {
                    parentScale = Vector3.one;
                }
                // The parent's entry must already exist in scales, so parents must come before
                // their children in skeleton.bones. For example, a parent of (2, 1, 1) and a child
                // of (1, 3, 1) give the child (2, 3, 1).
                if (bone.parent != null)
                {
                    int parentIndex = nameToIndex[bone.parent];
                    parentScale = Vector3.Scale(parentScale, this.scales[parentIndex]);
                }

                // The bind pose is mirrored in X, as the mesh parsers mirror vertices, so
                // bone-space and vertex coordinates agree.
                var rotation = MakeXFlippedQuaternion(bone.inverseBindPoseTransform.rotation);
                var translation = MakeXFlippedVector(bone.inverseBindPoseTransform.translation);

                var binvert = Matrix4x4.TRS(translation, rotation, Vector3.one);
                // Moves a bind-pose vertex into bone space, scales it there and moves it back.
                // Scaling therefore happens about the bone's own origin and axes rather than the
                // model origin. With an identity bind pose it reduces to a plain scale.
                var brescale = binvert.inverse * Matrix4x4.Scale(parentScale) * binvert;

                this.invTransforms.Add(binvert);
                this.rescaleTransforms.Add(brescale);
                this.scales.Add(parentScale);
            }
        }

        /// <summary>
        /// Number of bones, taken from scales. The three lists always grow together.
        /// </summary>
        public int boneCount
        {
            get
            {
                return this.scales.Count;
            }
        }

        private static Vector3 MakeXFlippedVector(float[] p)
        {
            return new Vector3(-p[0], p[1], p[2]);
        }

        private static Quaternion MakeXFlippedQuaternion(float[] q)
        {
            // Negating Y and Z of a quaternion gives the rotation mirrored across the YZ plane,
            // which matches a vector with X negated.
            return new Quaternion(q[0], -q[1], -q[2], q[3]);
        }

        /// <summary>
        /// Returns the rescaled point multiplied by the weight. The Vector4 result converts
        /// implicitly to Vector3, dropping W. boneIndex must be below boneCount.
        /// </summary>
        public Vector3 ScaleVertex(Vector3 position, int boneIndex, float boneWeight)
        {
            var pos4 = new Vector4(position.x, position.y, position.z, 1.0f);
            var scaledPosition = rescaleTransforms[boneIndex] * pos4;
            return scaledPosition * boneWeight;
        }

        /// <summary>
        /// ToArray returns a new array, so callers cannot change the stored matrices through it.
        /// </summary>
        public Matrix4x4[] GetInvBindPose()
        {
            return invTransforms.ToArray();
        }

        public Vector3 GetScale(int boneIndex)
        {
            return this.scales[boneIndex];
        }
    }
}
