/*
 * Loads a remote asset description and builds it into a Unity object hierarchy with skeletons,
 * skinned meshes, materials and optional LOD switching. A load resolves the url against a fixed
 * base, fetches a product definition as JSON, and then loads every object it lists at the chosen
 * LOD levels. The results are built into GameObjects: one root, plus attachments parented to bones
 * of the root's skeleton. The returned promise is settled once the whole hierarchy exists. The
 * static Load overloads go through the shared service instance, so they all use the same default
 * LOD list.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace SOLBENIX
{
	class AssetLoader
	{
		/// <summary>
		/// Built once per loader and used whenever a caller passes no LOD list; that same list
		/// instance is also handed on to each LodComponent, not a copy of it.
		/// </summary>
		private List<LodSetting> defaultLodSettings;

		static Uri baseUrl = new Uri("https://asset-server.example", UriKind.Absolute);

		public AssetLoader ()
		{
			defaultLodSettings = new List<LodSetting>();
			defaultLodSettings.Add(new LodSetting(LodLevel.Hidden, 0.01f));
			defaultLodSettings.Add(new LodSetting(LodLevel.Low, 1.0f));
			defaultLodSettings.Add(new LodSetting(LodLevel.Medium, 10.0f));
			defaultLodSettings.Add(new LodSetting(LodLevel.Maximum, 100.0f));
		}

		public Promise<AssetInfo, Error> NonStaticLoad(Uri url, GameObject root, MaterialType matType = MaterialType.Lit, List<LodSetting> lodSettings = null)
		{
			Promise<AssetInfo, Error> promise = new Promise<AssetInfo, Error>();
			// Every request adds filter=actions=none, escaped as filter=actions%3Dnone, to the
			// absolute url, and the object loader receives that same full url.
			var fullUrl = HttpUtil.AddQueryParameter(new Uri(baseUrl, url), "filter", "actions=none");
			var asset = new AssetInfo();

			if (lodSettings == null) {
				lodSettings = defaultLodSettings;
			}

			// The level list is worked out once, before any request, so every object is fetched
			// and built at exactly the same levels.
			var lodLevels = GetLodLevelsToLoad(lodSettings);

			ServiceProvider.Get().jsonLoader.Load<ProductDef>(fullUrl)
				.Then(def => {
					// Promise.All joins one load per entry in def.objects into a single list of
					// descriptors, which the next step builds from.
					return Promise<ObjectDesc, Error>.All(def.objects.Select(objDef => {
						return ServiceProvider.Get().objectLoader.Load(fullUrl, objDef, lodLevels);
					}).ToList());
				})
				.Then(descList => {
					GameObject rootObj = null;
					// With a single object there is no hierarchy to resolve, so it becomes the
					// root whatever its parentBone holds.
					if (descList.Count == 1) {
						rootObj = BuildGameObject(descList[0], true, matType, lodSettings, lodLevels, asset, root);
					} else {
						// Find root object (with undefined parentBone) and build hierarchy
						ObjectDesc rootObjDesc = null;
						foreach (var desc in descList) {
							// Only the first descriptor with no parentBone becomes the root; any
							// later one without a parentBone is skipped by the loop below.
							if (desc.def.parentBone == null) {
								rootObj = BuildGameObject(desc, true, matType, lodSettings, lodLevels, asset, root);
								rootObjDesc = desc;
								break;
							}
						}

						if (rootObj == null) {
							promise.Reject(new Error("Asset URL " + fullUrl + " failed: No root object", "AL-1"));
							return;
						}
						
						// The root was built first, so its skeleton is the first entry in
						// asset.skeletons, and attachments resolve their bones against it.
						var bones = asset.skeletons[0];
						foreach (var desc in descList) {
							// Attachments naming a bone the root skeleton lacks are skipped
							// without an error.
							if (desc.def.parentBone == null || !bones.HasBone(desc.def.parentBone)) {
								continue;
							}
							
							var childObj = BuildGameObject(desc, false, matType, lodSettings, lodLevels, asset, null);
							
							// Parenting to the bone makes the attachment follow it; the zeroed
							// local position and rotation place it exactly at the bone's origin.
							childObj.transform.parent = bones.GetBone(desc.def.parentBone);
							childObj.transform.localPosition = Vector3.zero;
							childObj.transform.localRotation = Quaternion.identity;
							// The scale comes from the root's scaler at the parent bone's index,
							// so the attachment picks up any scaling applied to that bone.
							childObj.transform.localScale = rootObjDesc.scaler.GetScale(bones.GetBoneIndex(desc.def.parentBone));
							
							// BuildGameObject creates attachments inactive, so each one is shown
							// only after it has been placed under its bone.
							childObj.SetActive(true);
						}
					}

					promise.Accept(asset);
				}).Catch(err => {
					promise.Reject(new Error("Asset URL " + url + " failed: " + err, "AL-2"));
				});

			return promise;
		}

		public static Promise<AssetInfo, Error> Load(Uri url, GameObject target, MaterialType matType = MaterialType.Lit, List<LodSetting> lodSettings = null)
		{
			return ServiceProvider.Get().assetLoader.NonStaticLoad(url, target, matType, lodSettings);
		}

		public static Promise<AssetInfo, Error> Load(UserModel userModel, GameObject target, MaterialType matType = MaterialType.Lit, List<LodSetting> lodSettings = null)
		{
			// The user model's asset url is resolved first, and the url load is chained onto that
			// promise.
			return userModel.GetAssetUrl().Then(url => Load(url, target, matType, lodSettings));
		}

		public static Promise<AssetInfo, Error> Load(OutfitModel outfitModel, GameObject target, MaterialType matType = MaterialType.Lit, List<LodSetting> lodSettings = null)
		{
			// The outfit is turned into a look first, and its assetUrl is then loaded like any
			// other url.
			return Look.Get(outfitModel).Then(look => Load(look.assetUrl, target, matType, lodSettings));
		}

		private GameObject BuildGameObject(ObjectDesc desc, bool isRoot, MaterialType matType, List<LodSetting> lodSettings, List<LodLevel> lodLevels, AssetInfo asset, GameObject target = null)
		{
			// Only objects created here start inactive; a target passed in by the caller keeps its
			// current active state.
			if (target == null) {
				target = new GameObject(isRoot ? "asset" : "attachment");
				target.SetActive(false);
			}

			var skeleton = SkeletonParser.Parse(desc.skeleton, target, desc.scaler);
			asset.skeletons.Add(skeleton);

			var textureAnimator = target.AddComponent<TextureAnimatorComponent>();

			// Only the root gets an Animator, reusing one already on the target, and its avatar
			// comes from the root skeleton.
			if (isRoot) {
				var anim = target.GetComponent<Animator>();

				if (anim == null) {
					anim = target.AddComponent<Animator>();
				}

				anim.avatar = skeleton.avatar;
			}

			var materials = new Dictionary<string, Material>();
			if (desc.def.materials != null) {
				// The dictionary is keyed by material name and looked up per mesh below; an
				// unrecognized blend mode stores a null material under its key.
				foreach (var pair in desc.def.materials) {
					if (matType == MaterialType.PhysicallyLit) {
						materials[pair.Key] = PhysicallyLitMaterialFromDef(desc, textureAnimator, pair.Value);
					} else if (matType == MaterialType.Lit) {
						materials[pair.Key] = LitMaterialFromDef(desc, textureAnimator, pair.Value);
					} else if (matType == MaterialType.Unlit) {
						materials[pair.Key] = UnlitMaterialFromDef(desc, textureAnimator, pair.Value);
					}
				}
			}

			if (desc.def.meshGroups != null) {
				LodComponent lodComponent = null;

				// A LodComponent is added only when more than one level is built; with a single
				// level every renderer simply stays visible.
				if (lodLevels.Count > 1) {
					lodComponent = target.AddComponent<LodComponent>();
					lodComponent.lodSettings = lodSettings;
				}

				var lodLevelToRenderers = new Dictionary<LodLevel, List<Renderer>>();

				foreach(var lodLevel in lodLevels) {
					lodLevelToRenderers[lodLevel] = new List<Renderer>();
					// meshIndex restarts at each level, so the renderer names and sorting orders
					// follow the same sequence at every LOD.
					var meshIndex = 0;

					foreach(var meshGroup in desc.def.meshGroups) {
						// Each entry pairs a mesh with a material slot index, and the slot picks a
						// material name from the mesh group.
						var meshes = desc.meshes[lodLevel][meshGroup.url];
						foreach(var mesh_mat_pair in meshes) {
							var mesh = mesh_mat_pair.a;
							var materialSlot = mesh_mat_pair.b;
							// Bind poses are overwritten with the scaler's inverse bind pose so
							// the mesh matches the skeleton built above with the same scaler.
							mesh.bindposes = desc.scaler.GetInvBindPose();

							var meshObj = new GameObject("Mesh " + meshIndex + " - " + lodLevel + " LOD");
							meshObj.transform.parent = target.transform;
							meshObj.transform.localPosition = Vector3.zero;
							meshObj.transform.localRotation = Quaternion.identity;
							meshObj.transform.localScale = Vector3.one;
							
							var meshRenderer = meshObj.AddComponent<SkinnedMeshRenderer>();
							meshRenderer.sortingOrder = meshIndex;
							meshRenderer.sharedMesh = mesh;
							meshRenderer.bones = skeleton.bones;
							meshRenderer.material = materials[meshGroup.materials[materialSlot]];
							meshRenderer.updateWhenOffscreen = true;

							lodLevelToRenderers[lodLevel].Add(meshRenderer);

							meshIndex++;
						}
					}
				}

				if (lodComponent != null) {
					lodComponent.SetLodMeshRenderers(lodLevelToRenderers);
				}
			}

			return target;
		}

		private static Shader GetShader(string name)
		{
			// Shader.Find returns null for a shader that is not part of the build; the error is
			// logged and the null is still returned to the caller.
			var shader = Shader.Find(name);
			if (shader == null)
			{
				Debug.LogError("Shader " + name + " is missing. Did you forget to include it in the Always Included Shaders list?");
			}
			return shader;
		}

		private static Material UnlitMaterialFromDef(ObjectDesc desc, TextureAnimatorComponent textureAnimator, MaterialDef matDef)
		{
			Material mat;
			// The shader is chosen from blending, blend mode and two-sidedness; an unrecognized
			// blend mode logs an error and yields null.
			if (matDef.enableBlending) {

				if (matDef.blendMode == "composite") {
					mat = new Material(GetShader(matDef.twoSided == false ? "SOLBENIX/Unlit/Transparent" : "SOLBENIX/Unlit/Transparent TwoSided"));

				} else if (matDef.blendMode == "additivepremultiplied") {
					mat = new Material(GetShader(matDef.twoSided == false ? "SOLBENIX/Unlit/Premultiplied Transparent" : "SOLBENIX/Unlit/Premultiplied Transparent TwoSided"));

				} else {
					Debug.LogError("Unrecognized blend mode " + matDef.blendMode);
					return null;
				}

			} else {
				mat = new Material(GetShader(matDef.twoSided == false ? "SOLBENIX/Unlit/Texture" : "SOLBENIX/Unlit/TwoSided"));
			}

			// Any alpha test value above zero turns on cutout and becomes the cutoff threshold.
			if (matDef.alphaTestValue > 0f) {
				mat.EnableKeyword("_CUTOUT");
				mat.SetFloat("_Cutoff", matDef.alphaTestValue);
			} else {
				mat.DisableKeyword("_CUTOUT");
			}

			// Only the first two stages are used: stage 0 is the main texture and stage 1 the
			// overlay, with animator indices 0 and 1 to match. With no stages, the overlay keyword
			// is left as it is.
			if (matDef.stages.Count > 0) {
				mat.SetTexture("_MainTex", desc.textures[matDef.stages[0].texture]);
				
				if (matDef.stages[0].animator != null) {
					textureAnimator.AddAnimator(new TextureAnimator(mat, matDef.stages[0].animator, 0));
				}
				
				if (matDef.stages.Count > 1) {
					mat.EnableKeyword("_OVERLAY");
					mat.SetTexture("_Overlay", desc.textures[matDef.stages[1].texture]);
					
					if (matDef.stages[1].animator != null) {
						textureAnimator.AddAnimator(new TextureAnimator(mat, matDef.stages[1].animator, 1, "_Overlay"));
					}
				} else {
					mat.DisableKeyword("_OVERLAY");
				}
			}

			return mat;
		}

		private static Material LitMaterialFromDef(ObjectDesc desc, TextureAnimatorComponent textureAnimator, MaterialDef matDef)
		{
			Material mat;
			// The same decision tree as the unlit variant, with lit shaders; the premultiplied
			// names here have no Transparent in them.
			if (matDef.enableBlending) {

				if (matDef.blendMode == "composite") {
					mat = new Material(GetShader(matDef.twoSided == false ? "SOLBENIX/Lit/Transparent" : "SOLBENIX/Lit/Transparent TwoSided"));
				} else if (matDef.blendMode == "additivepremultiplied") {
					mat = new Material(GetShader(matDef.twoSided == false ? "SOLBENIX/Lit/Premultiplied" : "SOLBENIX/Lit/Premultiplied TwoSided"));
				} else {
					Debug.LogError("Unrecognized blend mode " + matDef.blendMode);
					return null;
				}

			} else {
				mat = new Material(GetShader(matDef.twoSided == false ? "SOLBENIX/Lit/Texture" : "SOLBENIX/Lit/TwoSided"));
			}

			if (matDef.alphaTestValue > 0f) {
				mat.EnableKeyword("_CUTOUT");
				mat.SetFloat("_Cutoff", matDef.alphaTestValue);
			} else {
				mat.DisableKeyword("_CUTOUT");
			}

			if (matDef.stages.Count > 0) {
				mat.SetTexture("_MainTex", desc.textures[matDef.stages[0].texture]);
				
				if (matDef.stages[0].animator != null) {
					textureAnimator.AddAnimator(new TextureAnimator(mat, matDef.stages[0].animator, 0));
				}
				
				if (matDef.stages.Count > 1) {
					mat.EnableKeyword("_OVERLAY");
					mat.SetTexture("_Overlay", desc.textures[matDef.stages[1].texture]);
					
					if (matDef.stages[1].animator != null) {
						textureAnimator.AddAnimator(new TextureAnimator(mat, matDef.stages[1].animator, 1, "_Overlay"));
					}
				} else {
					mat.DisableKeyword("_OVERLAY");
				}
			}
			
			return mat;
		}

		private static Material PhysicallyLitMaterialFromDef(ObjectDesc desc, TextureAnimatorComponent textureAnimator, MaterialDef matDef)
		{
			var mat = new Material(GetShader(matDef.twoSided == false ? "SOLBENIX-Standard" : "SOLBENIX-StandardDouble"));
			
			if (matDef.stages.Count > 0) {
				mat.SetTexture("_MainTex", desc.textures[matDef.stages[0].texture]);
				
				if (matDef.stages[0].animator != null) {
					textureAnimator.AddAnimator(new TextureAnimator(mat, matDef.stages[0].animator, 0));
				}
			}
			
			// The second stage serves as both the detail albedo and the detail mask, blended in
			// with the lerp detail mode.
			if (matDef.stages.Count > 1) {
				mat.SetTexture("_DetailAlbedoMap", desc.textures[matDef.stages[1].texture]);
				mat.SetTexture("_DetailMask", desc.textures[matDef.stages[1].texture]);
				mat.EnableKeyword("_DETAIL_LERP");

				if (matDef.stages[1].animator != null) {
					textureAnimator.AddAnimator(new TextureAnimator(mat, matDef.stages[1].animator, 1, "_DetailAlbedoMap"));
				}
			} else {
				mat.DisableKeyword("_DETAIL_LERP");
			}
			
			// Gloss, specular and metallic are zeroed so that only the textures drive the
			// surface's look.
			mat.SetFloat("_Glossiness", 0f);
			mat.SetColor("_SpecColor", Color.black);
			mat.SetFloat("_Metallic", 0f);
			
			// Blending
			if (matDef.alphaTestValue > 0f)  {
				mat.SetFloat("_Mode", 1);
				mat.SetFloat("_Cutoff", matDef.alphaTestValue);
				mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
				mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
				mat.EnableKeyword("_ALPHATEST_ON");
				mat.DisableKeyword("_ALPHABLEND_ON");
				mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
				mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
			} else if (matDef.enableBlending) {
				mat.SetFloat("_Mode", 3);
				if (matDef.blendMode == "composite") {
					mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
					mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
					mat.DisableKeyword ("_ALPHATEST_ON");
					mat.EnableKeyword ("_ALPHABLEND_ON");
					mat.DisableKeyword ("_ALPHAPREMULTIPLY_ON");
				} else if (matDef.blendMode == "additivepremultiplied") {
					mat.SetInt ("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
					mat.SetInt ("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
					mat.DisableKeyword ("_ALPHATEST_ON");
					mat.DisableKeyword ("_ALPHABLEND_ON");
					mat.EnableKeyword ("_ALPHAPREMULTIPLY_ON");
				}
				mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
			} else {
				mat.SetFloat("_Mode", 0);
				mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
				mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
				mat.DisableKeyword("_ALPHATEST_ON");
				mat.DisableKeyword("_ALPHABLEND_ON");
				mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
				// A render queue of -1 makes Unity use the queue the shader itself declares.
				mat.renderQueue = -1;
			}
			
			return mat;
		}

		/// <summary>
		/// Returns the levels to fetch, in order, with no duplicates. With the defaults the highest
		/// coverage is 100, so the result is Hidden, Low, Medium, Maximum. With only {Low, 50} it
		/// is Maximum, Low. An empty list gives just Maximum.
		/// </summary>
		static List<LodLevel> GetLodLevelsToLoad(List<LodSetting> lodSettings)
		{
			var output = new List<LodLevel>();

			var maxCoveragePercent = 0f;
			foreach(var lodSetting in lodSettings) {
				maxCoveragePercent = Math.Max(maxCoveragePercent, lodSetting.maxCoveragePercent);
			}

			// When no setting reaches full coverage, Maximum is still loaded and put first, so at
			// least one level always exists.
			if (maxCoveragePercent < 100.0f) {
				output.Add(LodLevel.Maximum);
			}

			foreach(var lodSetting in lodSettings) {
				var lodLevel = lodSetting.lodLevel;
				if (!output.Contains(lodLevel)) {
					output.Add(lodLevel);
				}
			}

			return output;
		}
	}

	/// <summary>
	/// Plain fields with no behavior; AssetLoader itself reads none of them.
	/// </summary>
	public class BinaryMeshDef
	{
		public Dictionary<string, BinaryMeshAttributeDef> attributes;
		public BinaryMeshIndexDef indices;
		public int[] influenceMap;
		public bool isStatic;
		public string materialSlot;
		public int vertexCount;
		public int quality;
	}

	public class BinaryMeshAttributeDef
	{
		public string conversion;
		public int element_count;
		public int offset;
		public int stride;
		public string type;
	}
	
	public class BinaryMeshIndexDef
	{
		public int count;
		public int offset;
		public string type;
	}
}
