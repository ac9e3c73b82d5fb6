/*
 * Tests posting an image to the personal feed through the FeedPostUI the post shows. StartPost
 * logs in against the world RestTests builds, registers a FeedUI prefab with StandInHost, starts
 * the post, and hands back both the shown UI and the post's promise. Each test then drives that UI
 * directly by calling OnPost or OnCancel. Posts reads the StandInServer request log, which
 * TestHost.Reset clears during login, so only this test's requests are seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLBENIX.JSON;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SOLBENIX.Tests
{
  public class PostTests
  {
    /// <summary>Logs in, registers the FeedUI prefab as the host does, and starts a post of a
    /// 2048 x 512 image to the personal feed; gives the UI it shows.</summary>
    static FeedPostUI StartPost(out Promise<FeedElementModel, Error> posted)
    {
      var feed = TestHost.Await(RestTests.LogIn().GetPersonalFeed());
      var prefab = new GameObject("FeedUI");
      var ui = prefab.AddComponent<FeedPostUI>();
      ui.image = prefab.AddComponent<RawImage>();
      ui.message = prefab.AddComponent<InputField>();
      // The prefab is registered before PostImage is called, so the UI the post shows can be made
      // from it.
      StandInHost.RegisterPrefab("FeedUI", prefab);

      posted = feed.PostImage(new Texture2D(2048, 512));
      // Single fails unless exactly one scene object carries a FeedPostUI, so the shown UI must
      // already exist when PostImage returns, before any frame runs.
      return StandInHost.sceneObjects.Select(g => g.GetComponent<FeedPostUI>()).Single(c => c != null);
    }

    static StandIn.StandInServer.Request[] Posts()
    {
      // Only POST requests are kept, and ToArray copies them while the lock is held.
      lock (TestHost.Server.requests) return TestHost.Server.requests.Where(r => r.method == "POST").ToArray();
    }

    [Fact]
    public void APhotoIsUploadedAndPostedToTheFeed()
    {
      Promise<FeedElementModel, Error> posted;
      var shown = StartPost(out posted);
      // The 2048 x 512 texture is shown 1024 wide, and the upload below is checked at 1024 x 256,
      // so both sides are halved.
      Assert.Equal(1024, shown.image.texture.width);
      shown.message.text = "Hello";
      shown.OnPost();
      var element = TestHost.Await(posted);

      var posts = Posts();
      // Request URLs carry the host as their first path segment, since TestHost.Put lays files out
      // by host and path; the second POST goes to the personal feed's elements collection from
      // PutWorld.
      Assert.Equal(new[] { "/api.photoservice.example/photo", "/api.example/feed-elements-of/1" }, posts.Select(p => p.url));
      Assert.All(posts, p => Assert.Equal("s1", p.sauce));
      // The upload body is a JSON object of strings. If parsing fails, Match turns the error into
      // null, and the indexing below then throws.
      var photo = ObjectParser.Load<Dictionary<string, string>>(System.Text.Encoding.UTF8.GetString(posts[0].body)).Match(v => v, e => null);
      // The 2 x 2 size only starts the texture; LoadImage replaces it with the decoded image's
      // size.
      var jpeg = new Texture2D(2, 2);
      Assert.True(jpeg.LoadImage(Convert.FromBase64String(photo["imageData"])));
      Assert.Equal(new[] { 1024, 256 }, new[] { jpeg.width, jpeg.height });
      // The regex matches the whole body: a photo whose payload id is a photo service URL ending
      // in digits, with every slash written as \/.
      Assert.Matches("^\\{\"type\":\"photo\",\"payload\":\\{\"id\":\"https:\\\\/\\\\/api.photoservice.example\\\\/photo\\\\/\\d+\"\\}\\}$", System.Text.Encoding.UTF8.GetString(posts[1].body));
      Assert.Equal("photo", element.info.type);
      Assert.DoesNotContain(StandInHost.sceneObjects, g => g.GetComponent<FeedPostUI>() != null);
    }

    [Fact]
    public void ACancelledPostPostsNothing()
    {
      Promise<FeedElementModel, Error> posted;
      StartPost(out posted).OnCancel();

      // TestHost.Fail runs frames until the cancelled post settles.
      Assert.Equal("FPUI-1", TestHost.Fail(posted).code);
      // One more frame gives a late request a chance to reach the log before it is checked.
      StandInHost.RunFrame();
      Assert.Empty(Posts());
      Assert.DoesNotContain(StandInHost.sceneObjects, g => g.GetComponent<FeedPostUI>() != null);
    }
  }
}
