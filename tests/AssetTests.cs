/*
 * Exercises the asset loader end to end against the test host, so each test calls TestHost.Reset
 * first and nothing from earlier tests leaks in. A test stores product and mesh data through
 * AssetData and Marm, then awaits AssetLoader.Load or a LocalAssetLoader. It then checks the built
 * GameObject hierarchy, skeletons, materials, the recorded request URLs or the error codes. Child
 * and Requests are the shared lookups. The texture animation test also drives time and frames
 * through StandInHost, and the user and outfit test goes through the REST cache first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace SOLBENIX.Tests
{
  public class AssetTests
  {
    /// <summary>
    /// Enumerating a Transform yields only its direct children, so deeper descendants are never
    /// found. The result is the first child with that name, or null.
    /// </summary>
    static Transform Child(Transform parent, string name)
    {
      return parent.Cast<Transform>().FirstOrDefault(t => t.name == name);
    }

    static string[] Requests(string part)
    {
      // Locks the same list the server appends to, so the snapshot is consistent. It keeps the
      // recorded order and only the URLs that contain the given part.
      lock (TestHost.Server.requests) return TestHost.Server.requests.Select(r => r.url).Where(u => u.Contains(part)).ToArray();
    }

    [Fact]
    public void AProductIsBuiltIntoAHierarchy()
    {
      TestHost.Reset();
      // A query with an encoded ampersand and a fragment are added to a relative product path, to
      // see what reaches the server.
      var url = new Uri(AssetData.PutProduct("product") + "?tag=a%26b#top", UriKind.Relative);
      var asset = TestHost.Await(AssetLoader.Load(url, null, MaterialType.Lit, AssetData.MaximumOnly));

      // Exactly one product request is made. The encoded "a%26b" passes through unchanged, "#top"
      // is dropped and filter=actions%3Dnone is appended.
      Assert.Equal(new[] { "/asset-server.example/t/product.json?tag=a%26b&filter=actions%3Dnone" }, Requests("product.json"));
      var skeleton = asset.skeletons[0];
      // The skeleton's root bone hangs under the asset's root object, which is named "asset" when
      // no target is passed.
      var root = skeleton.root.parent.gameObject;
      Assert.Equal("asset", root.name);
      Assert.True(root.GetComponent<Animator>().avatar.isHuman);
      Assert.NotNull(root.GetComponent<TextureAnimatorComponent>());

      var renderer = Child(root.transform, "Mesh 0 - Maximum LOD").GetComponent<SkinnedMeshRenderer>();
      // Rounding to four places keeps float noise out of the comparison of the three vertex
      // heights.
      Assert.Equal(new[] { 0.8f, 2.8f, 0.8f }, renderer.sharedMesh.vertices.Select(v => (float)Math.Round(v.y, 4)));
      Assert.Equal(-2f, renderer.sharedMesh.vertices[2].x, 4);
      Assert.Equal(15, renderer.sharedMesh.bindposes.Length);
      // The renderer holds the skeleton's own bone array instance, not an equal copy.
      Assert.Same(skeleton.bones, renderer.bones);
      Assert.Equal("SOLBENIX/Lit/Texture", renderer.material.shader.name);
      Assert.Equal(8, renderer.material.GetTexture("_MainTex").width);

      // The hat, listed first, hangs on the root's Head bone with the root's scale for it.
      var hat = Child(skeleton.GetBone("Head"), "attachment");
      Assert.Equal(new Vector3(2, 2, 2), hat.localScale);
      Assert.True(hat.gameObject.activeSelf);
      // The second object gets a skeleton of its own, whose avatar is not human.
      Assert.False(asset.skeletons[1].avatar.isHuman);
    }

    [Fact]
    public void TheSkeletonServesItsCallers()
    {
      TestHost.Reset();
      var target = new GameObject("target");
      target.transform.localScale = new Vector3(3, 3, 3);
      // With a target given, the asset is built under it rather than under a new "asset" object.
      var skeleton = TestHost.Await(AssetLoader.Load(AssetData.PutProduct("product"), target, MaterialType.Lit, AssetData.MaximumOnly)).skeletons[0];

      Assert.Same(target.transform, skeleton.root.parent);
      Assert.True(target.activeSelf);
      Assert.True(skeleton.HasBone("Head"));
      Assert.False(skeleton.HasBone("Tail"));
      // Head is at index 8 in the skeleton's bone order.
      Assert.Equal(8, skeleton.GetBoneIndex("Head"));
      skeleton.bones[0].localScale = new Vector3(5, 5, 5);
      // The lossy scale comes from the target's scale of 3, not from the root bone's local scale,
      // which was just set to 5.
      Assert.Equal(new Vector3(3, 3, 3), skeleton.GetRootLossyScale());
      Assert.Equal(new Vector3(5, 5, 5), skeleton.bones[0].localScale);
      // UpdatePosition writes the local position of the named bone.
      skeleton.UpdatePosition("Head", new Vector3(1, 2, 3), Quaternion.Euler(0, 90, 0));
      Assert.Equal(new Vector3(1, 2, 3), skeleton.GetBone("Head").localPosition);
      // Destroying the target keeps its hierarchy out of later tests.
      UnityEngine.Object.DestroyImmediate(target);
    }

    /// <summary>One mesh group of three meshes: a plain, b blended, cut out, two-sided and
    /// two-staged (a cell stage, then a scrolling one), c premultiplied.</summary>
    static Uri PutMaterials()
    {
      // Four cells a quarter wide and half high, two to a row, 1000 s each, so every 1000 s time
      // step in the animation test moves on by one cell.
      var cell = new AnimatorDef { type = "cell", cellCount = 4, cellSize = new[] { 0.25f, 0.5f }, firstRowColumnCount = 2, otherRowColumnCount = 2, secondsPerCell = 1000 };
      // Each 1000 s advances 1000 × 0.003 = 3 steps of 0.25, which is the 0.75 x offset per frame
      // that the animation test expects. The y offset stays at 0.5.
      var scrolling = new AnimatorDef { type = "scrolling", scrollRate = new[] { 0.25f, 0 }, initialOffset = new[] { 0f, 0.5f }, stepsPerSecond = 0.003f };
      var positions = new[] { Vector3.zero, Vector3.one, new Vector3(1, 0, 0) };
      AssetData.PutProduct("materials");
      // All three meshes share one triangle and differ only in their material slot names a, b and
      // c.
      TestHost.Put(AssetData.Host + "/t/three.marm", Marm.MeshGroup(Marm.Mesh(positions, new ushort[] { 0, 1, 2 }, "a"), Marm.Mesh(positions, new ushort[] { 0, 1, 2 }, "b"), Marm.Mesh(positions, new ushort[] { 0, 1, 2 }, "c")));
      return AssetData.PutProduct("materials", p => {
        // After the first object is removed, the body is the first object.
        p.objects.RemoveAt(0);
        var body = p.objects[0];
        // The slot-to-material map is one to one, so mesh i gets material a, b or c.
        body.meshGroups[0] = new MeshGroupRefDef { url = "/t/three.marm", materials = new Dictionary<string, string> { { "a", "a" }, { "b", "b" }, { "c", "c" } } };
        var b = AssetData.Material(new StageDef { texture = "/t/tex.jpg", animator = cell }, new StageDef { texture = "/t/tex.jpg", animator = scrolling });
        // The alpha test value of 0.5 shows up later as the _CUTOUT or _ALPHATEST_ON keyword and
        // as _Cutoff.
        b.enableBlending = true; b.blendMode = "composite"; b.twoSided = true; b.alphaTestValue = 0.5f;
        var c = AssetData.Material();
        c.enableBlending = true; c.blendMode = "additivepremultiplied";
        body.materials = new Dictionary<string, MaterialDef> { { "a", AssetData.Material() }, { "b", b }, { "c", c } };
      });
    }

    /// <summary>
    /// Loads with Maximum only and activates the root before reading. Returns the material of each
    /// of the three Maximum LOD renderers in mesh order, so index 1 is always material b.
    /// </summary>
    static Material[] LoadMaterials(Uri url, MaterialType type)
    {
      var root = TestHost.Await(AssetLoader.Load(url, null, type, AssetData.MaximumOnly)).skeletons[0].root.parent;
      root.gameObject.SetActive(true);
      return Enumerable.Range(0, 3).Select(i => Child(root, "Mesh " + i + " - Maximum LOD").GetComponent<Renderer>().material).ToArray();
    }

    [Fact]
    public void EachMaterialTypeGetsItsShaderKeywordsTexturesAndBlending()
    {
      TestHost.Reset();
      var url = PutMaterials();

      var unlit = LoadMaterials(url, MaterialType.Unlit);
      // Each material type maps plain, blended two-sided and premultiplied onto its own shader
      // names.
      Assert.Equal(new[] { "SOLBENIX/Unlit/Texture", "SOLBENIX/Unlit/Transparent TwoSided", "SOLBENIX/Unlit/Premultiplied Transparent" }, unlit.Select(m => m.shader.name));
      Assert.Equal(new[] { "_CUTOUT", "_OVERLAY" }, unlit[1].shaderKeywords.OrderBy(k => k));
      Assert.Equal(0.5f, unlit[1].floats["_Cutoff"]);
      Assert.NotNull(unlit[1].GetTexture("_Overlay"));
      // The plain material gets no keywords at all.
      Assert.Empty(unlit[0].shaderKeywords);

      var lit = LoadMaterials(url, MaterialType.Lit);
      Assert.Equal(new[] { "SOLBENIX/Lit/Texture", "SOLBENIX/Lit/Transparent TwoSided", "SOLBENIX/Lit/Premultiplied" }, lit.Select(m => m.shader.name));
      Assert.Equal(new[] { "_CUTOUT", "_OVERLAY" }, lit[1].shaderKeywords.OrderBy(k => k));

      var physical = LoadMaterials(url, MaterialType.PhysicallyLit);
      // Only b, the two-sided material, gets the double-sided variant of the standard shader.
      Assert.Equal(new[] { "SOLBENIX-Standard", "SOLBENIX-StandardDouble", "SOLBENIX-Standard" }, physical.Select(m => m.shader.name));
      // _Mode is 0 for a, 1 for the cut-out b although b also enables blending, and 3 for the
      // premultiplied c.
      Assert.Equal(new[] { 0f, 1f, 3f }, physical.Select(m => m.floats["_Mode"]));
      // A render queue of -1 leaves a on the shader's own queue. The cut-out b goes to AlphaTest
      // and c goes to Transparent.
      Assert.Equal(new[] { -1, (int)RenderQueue.AlphaTest, (int)RenderQueue.Transparent }, physical.Select(m => m.renderQueue));
      Assert.Equal(new[] { (int)BlendMode.One, (int)BlendMode.One, (int)BlendMode.One }, physical.Select(m => m.ints["_SrcBlend"]));
      // Only c blends additively with a destination factor of One. a and b write with One and
      // Zero.
      Assert.Equal(new[] { (int)BlendMode.Zero, (int)BlendMode.Zero, (int)BlendMode.One }, physical.Select(m => m.ints["_DstBlend"]));
      Assert.Equal(new[] { "_ALPHATEST_ON", "_DETAIL_LERP" }, physical[1].shaderKeywords.OrderBy(k => k));
      Assert.Equal(new[] { "_ALPHAPREMULTIPLY_ON" }, physical[2].shaderKeywords);
      // A single texture object serves as both detail albedo and detail mask for b's second stage.
      Assert.Same(physical[1].GetTexture("_DetailAlbedoMap"), physical[1].GetTexture("_DetailMask"));
    }

    [Fact]
    public void TextureAnimationMovesTheStagesFrameByFrame()
    {
      TestHost.Reset();
      var url = PutMaterials();
      // Both loads pick material b, the one with two animated stages.
      var lit = LoadMaterials(url, MaterialType.Lit)[1];
      var physical = LoadMaterials(url, MaterialType.PhysicallyLit)[1];
      // Start in the middle of a 1000 s step.
      StandInHost.AdvanceTime(1500 - Time.realtimeSinceStartup % 1000);

      var cells = new List<Vector2>();
      var scrolled = new List<Vector2>();
      for (int frame = 0; frame < 5; frame++)
      {
        StandInHost.RunFrame();
        cells.Add(lit.textureOffsets["_MainTex"]);
        scrolled.Add(lit.textureOffsets["_Overlay"]);
        // The physically lit detail map scrolls in lockstep with the lit overlay.
        Assert.Equal(lit.textureOffsets["_Overlay"], physical.textureOffsets["_DetailAlbedoMap"]);
        StandInHost.AdvanceTime(1000);
      }

      // The main texture scale equals the cell size given in the animator definition.
      Assert.Equal(new Vector2(0.25f, 0.5f), lit.textureScales["_MainTex"]);
      // Four cells, two to a row: (column, row) along (x, y) 0,0 1,0 0,1 1,1, then round again.
      var start = cells.IndexOf(Vector2.zero);
      var order = new[] { new Vector2(0, 0), new Vector2(0.25f, 0), new Vector2(0, 0.5f), new Vector2(0.25f, 0.5f) };
      // Adding 8 keeps the index non-negative when i is less than start. With start 3, frame 0
      // expects (0 - 3 + 8) % 4 = 1, the cell one after (0, 0).
      for (int i = 0; i < 5; i++) Assert.Equal(order[(i - start + 8) % 4], cells[i]);
      for (int i = 1; i < 5; i++)
      {
        // Three scroll steps of 0.25 per 1000 s frame add 0.75 to x, compared to three decimals.
        Assert.Equal(scrolled[i - 1].x + 0.75f, scrolled[i].x, 3);
        Assert.Equal(0.5f, scrolled[i].y);
      }
    }

    [Fact]
    public void LevelsOfDetailToLoadFollowTheSettings()
    {
      TestHost.Reset();
      var url = AssetData.PutProduct("product");
      // Three settings whose thresholds are 0.01, 1 and 10. The Hidden one needs no mesh.
      var settings = new List<LodSetting> { new LodSetting(LodLevel.Hidden, 0.01f), new LodSetting(LodLevel.Low, 1), new LodSetting(LodLevel.Medium, 10) };

      var root = TestHost.Await(AssetLoader.Load(url, null, MaterialType.Lit, settings)).skeletons[0].root.parent;

      // No setting reaches 100 percent, so Maximum is loaded as well; Hidden needs no request.
      Assert.Equal(new[] { "10", "100", "50" }, Requests("body.marm").Select(u => u.Split('=').Last()).OrderBy(q => q, StringComparer.Ordinal));
      // Renderers are created as Maximum first, then the settings in list order.
      Assert.Equal(new[] { "Mesh 0 - Maximum LOD", "Mesh 0 - Low LOD", "Mesh 0 - Medium LOD" }, root.Cast<Transform>().Select(t => t.name).Where(n => n.StartsWith("Mesh")));
      // The LOD component keeps the caller's list instance itself.
      Assert.Same(settings, root.GetComponent<LodComponent>().lodSettings);
    }

    [Fact]
    public void LoadsFailWithTheirReasons()
    {
      TestHost.Reset();
      // Each call stores a "broken" product changed by the given action, loads it, and returns the
      // error the load fails with.
      Func<Action<ProductDef>, Error> fail = change => TestHost.Fail(AssetLoader.Load(AssetData.PutProduct("broken", change), null, MaterialType.Lit, AssetData.MaximumOnly));

      // A parent bone name that the root skeleton lacks is rejected with AL-1 in this case.
      Assert.Equal("AL-1", fail(p => p.objects[1].parentBone = "Spine02").code);
      var skeleton = fail(p => p.objects[1].skeleton.url = "/t/missing.json");
      Assert.Equal("AL-2", skeleton.code);
      // The failed skeleton load is wrapped as AL-2, and the inner JSON loader code appears in the
      // message text.
      Assert.Contains("JL-1", skeleton.message);
      Assert.Contains("MESHOAD-0", fail(p => p.objects[1].meshGroups[0].url = "/t/missing.marm").message);
      Assert.Contains("TEXTURELOAD-1", fail(p => p.objects[1].materials["skin"].stages[0].texture = "/t/missing.jpg").message);
      // Five bytes that do not form a valid container, which is reported with ML-5.
      TestHost.Put(AssetData.Host + "/t/corrupt.marm", new byte[] { 1, 2, 3, 4, 5 });
      Assert.Contains("ML-5", fail(p => p.objects[1].meshGroups[0].url = "/t/corrupt.marm").message);

      // A child on a bone that the root lacks is left out.
      var asset = TestHost.Await(AssetLoader.Load(AssetData.PutProduct("tail", p => p.objects[0].parentBone = "Tail"), null, MaterialType.Lit, AssetData.MaximumOnly));
      // No bone of the root skeleton carries an "attachment" child.
      Assert.Null(asset.skeletons[0].bones.Select(b => Child(b, "attachment")).FirstOrDefault(a => a != null));

      // An object with no skeleton, here with a texture alone, loads with no bones.
      var plain = TestHost.Await(AssetLoader.Load(AssetData.PutProduct("plain", p => { p.objects.RemoveAt(1); p.objects[0].skeleton = null; p.objects[0].meshGroups = null; }), null, MaterialType.Lit, AssetData.MaximumOnly));
      Assert.Empty(plain.skeletons[0].bones);
    }

    [Fact]
    public void LocalAssetLoaderLoadsOnceAndRemovesItsLoadingIcon()
    {
      TestHost.Reset();
      var url = AssetData.PutProduct("product");
      var holder = new GameObject("holder");
      var loader = holder.AddComponent<LocalAssetLoader>();

      // Load returns a pending promise right away, and a loading icon is added as a child while
      // the load runs.
      var promise = loader.Load(url, AssetData.MaximumOnly);
      Assert.NotNull(Child(holder.transform, "LoadingIcon(Clone)"));
      // A second Load on the same component fails at once with LAL-01, so the first load is the
      // only one.
      Assert.Equal("LAL-01", TestHost.Fail(loader.Load(url)).code);
      var asset = TestHost.Await(promise);

      // assetPromise resolves to the same asset object that the first Load returned.
      Assert.Same(asset, TestHost.Await(loader.assetPromise));
      Assert.Same(holder.transform, asset.skeletons[0].root.parent);
      Assert.Null(Child(holder.transform, "LoadingIcon(Clone)"));

      var failing = new GameObject("failing").AddComponent<LocalAssetLoader>();
      TestHost.Fail(failing.Load(new Uri("/t/missing.json", UriKind.Relative)));
      // After a failed load the holder has no children, so the loading icon is gone as well.
      Assert.Equal(0, failing.transform.childCount);
      UnityEngine.Object.DestroyImmediate(holder);
      UnityEngine.Object.DestroyImmediate(failing.gameObject);
    }

    [Fact]
    public void AUsersAndAnOutfitsAssetsAreLoaded()
    {
      TestHost.Reset();
      // One product each for the look URLs that the users and the outfit refer to.
      foreach (var name in new[] { "current", "profile", "outfit" }) AssetData.PutProduct(name);
      // User 1 has both an avatar look and a profile outfit. User 2 has only a profile outfit.
      RestData.Put("/users/1", RestData.User("ava", "avatar=/looks/1", "profile_outfit=/looks/2"));
      RestData.Put("/users/2", RestData.User("ben", "profile_outfit=/looks/2"));
      RestData.Put("/looks/1", RestData.Entity("{\"asset_url\": \"/t/current.json\"}"));
      RestData.Put("/looks/2", RestData.Entity("{\"asset_url\": \"/t/profile.json\"}"));
      // The outfit points at a look JSON file, and that file's assetURL names the product.
      RestData.Put("/outfits/1", RestData.Entity("{\"look_url\": \"https://asset-server.example/t/look.json\", \"pids\": [1]}"));
      TestHost.Put(AssetData.Host + "/t/look.json", "{\"assetURL\": \"/t/outfit.json\"}");
      var cache = ServiceProvider.Get().restCache;
      Func<string, Uri> rest = path => new Uri(RestData.Host + path);

      foreach (var user in new[] { "/users/1", "/users/2" })
      {
        // The REST cache fetches the user and wraps it in a typed model that LocalAssetLoader
        // accepts.
        var model = TestHost.Await(cache.Get<UserModel, UserInfo>(rest(user)));
        TestHost.Await(new GameObject(user).AddComponent<LocalAssetLoader>().Load(model, AssetData.MaximumOnly));
      }
      var outfit = TestHost.Await(cache.Get<OutfitModel, OutfitInfo>(rest("/outfits/1")));
      TestHost.Await(new GameObject("outfit").AddComponent<LocalAssetLoader>().Load(outfit, AssetData.MaximumOnly));

      // The expected order shows that user 1 loads only its avatar look's product, and user 2
      // loads the profile product. The outfit first fetches its look JSON without the filter
      // parameter and then the product with it. Body, hat and texture requests are excluded.
      Assert.Equal(new[] { "/asset-server.example/t/current.json?filter=actions%3Dnone", "/asset-server.example/t/profile.json?filter=actions%3Dnone",
        "/asset-server.example/t/look.json", "/asset-server.example/t/outfit.json?filter=actions%3Dnone" },
        Requests("/asset-server.example/t/").Where(u => !u.Contains("/t/body") && !u.Contains("/t/hat") && !u.Contains("tex.jpg")));
    }
  }
}
