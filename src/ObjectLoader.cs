using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLBENIX
{
    /// <summary>
    /// Loads a skeleton, every mesh group at every requested detail level, and every material
    /// texture. The promise resolves once all of them are done.
    /// </summary>
    internal class ObjectLoader
    {
        private sealed class ObjectLoadState
        {
            public bool failed;
            public Promise<ObjectDesc, Error> promise;
            public ObjectDesc objDesc;
            public int meshDoneCount;
            public int meshCount;
            public int textureDoneCount;
            public int textureCount;
            public ObjectDef def;
            public Promise<BoneScaler, Error> boneScalerPromise;
            public Action accept;
            public Action<Error> reject;
        }

        public Promise<ObjectDesc, Error> Load(System.Uri baseUrl, ObjectDef def, List<LodLevel> lodLevels)
        {
            // ObjectLoader is a promise-chaining workhorse with a lot of local state. It
            // also adds data/etc to ObjectDesc, which is barely-validated, so it's nice to
            // directly store that. Shove everything into a closure state object
            var o = new ObjectLoadState
            {
                def = def,
                promise = new Promise<ObjectDesc, Error>(),
                // Once failed is set, stop calling accept() and more importantly stop calling
                // promise.Accept(). Once it's rejected, it's a bug to accept it.
                failed = false,
                objDesc = new ObjectDesc(def),
            };

            // One texture per material stage, e.g. 2 materials with 3 and 1 stages give 4.
            o.textureCount = o.def.materials == null
                ? 0
                : o.def.materials.Aggregate(0, (count, mat) => count + mat.Value.stages.Count);
            // One request per mesh group per detail level, e.g. 3 groups × 2 levels give 6.
            o.meshCount = (o.def.meshGroups != null ? o.def.meshGroups.Count : 0) * lodLevels.Count;
            o.textureDoneCount = 0;
            o.meshDoneCount = 0;

            // Nothing to fetch, so resolve at once; accept() below would otherwise never fire.
            if (o.def.skeleton == null && o.textureCount == 0 && o.meshCount == 0) {
                o.promise.Accept(o.objDesc);
                return o.promise;
            }

            o.reject = err => {
                o.failed = true;
                o.promise.Reject(err);
            };

            // Eventually (on textures and meshes) resolve it
            o.accept = () => {
                // Every completion calls this, and only the last one passes. objDesc.skeleton is
                // only ever set by a successful skeleton load, so it is awaited only when the def
                // names a skeleton.
                if (o.failed || (o.def.skeleton != null && o.objDesc.skeleton == null) || o.meshDoneCount != o.meshCount || o.textureDoneCount != o.textureCount) {
                    return;
                }
                o.promise.Accept(o.objDesc);
            };

            // Meshes wait on this promise. It resolves with an empty BoneScaler when there is no
            // skeleton, so mesh parsing can proceed anyway.
            o.boneScalerPromise = new Promise<BoneScaler, Error>();
            if (o.def.skeleton == null) {
                o.boneScalerPromise.Accept(new BoneScaler());
            } else {
                ServiceProvider.Get().skeletonLoader.Load(new System.Uri(baseUrl, o.def.skeleton.url)).Then(skel =>
                {
                    var scaler = new BoneScaler(skel, o.def.skeleton.boneScales);
                    o.boneScalerPromise.Accept(scaler);

                    o.objDesc.skeleton = skel;
                    o.objDesc.scaler = scaler;
                    o.accept();
                }, err =>
                {
                    // The owner promise and the mesh loaders waiting on the bone scaler both see
                    // the error.
                    o.reject(err);
                    o.boneScalerPromise.Reject(err);
                });
            }

            // Load all the meshes
            if (o.def.meshGroups != null) {
                foreach (var nextMeshGroup in o.def.meshGroups) {
                    var rawUrl = nextMeshGroup.url;
                    var fullUrl = new System.Uri(baseUrl, rawUrl);

                    // Load the mesh for each LOD
                    foreach(var lodLevel in lodLevels) {
                        ServiceProvider.Get().meshLoader.Load(fullUrl, o.boneScalerPromise, lodLevel).Then(mesh =>
                        {
                            o.meshDoneCount = o.meshDoneCount + 1;
                            if (!o.objDesc.meshes.ContainsKey(lodLevel)) {
                                o.objDesc.meshes[lodLevel] = new Dictionary<string, List<Pair<UnityEngine.Mesh, string>>>();
                            }
                            // Keyed by the raw URL from the def, not the resolved one.
                            o.objDesc.meshes[lodLevel][rawUrl] = mesh;
                            o.accept();
                        }).Catch(o.reject);
                    }
                }
            }

            // Load all the textures
            if (o.def.materials != null) {
                foreach (var nextMat in o.def.materials) {
                    foreach (var nextStage in nextMat.Value.stages) {
                        var rawUrl = nextStage.texture;
                        ServiceProvider.Get().textureLoader.Load(new System.Uri(baseUrl, nextStage.texture)).Then(texture =>
                        {
                            o.textureDoneCount = o.textureDoneCount + 1;
                            o.objDesc.textures[rawUrl] = texture;
                            o.accept();
                        }).Catch(o.reject);
                    }
                }
            }

            return o.promise;
        }
    }
}
