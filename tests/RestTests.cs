/*
 * Tests the REST models against a small world served by TestHost: a user ava with paged friends,
 * one outfit, two looks and three feeds. PutWorld writes every entity, and LogIn resets the host,
 * writes the world and logs in. Each test then follows relations from the user and checks both the
 * values it gets and the URLs the server saw. Requests strips the api.example segment from each
 * logged URL, so paths compare as PutWorld writes them. PostTests reuses LogIn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SOLBENIX.Tests
{
  public class RestTests
  {
    static readonly Uri Login = new Uri(RestData.Host + "/login");

    internal static void PutWorld()
    {
      // ava's relations name every collection the tests reach. Her record is served both
      // denormalized in the /login answer and on its own at /users/1.
      var ava = RestData.User("ava", "friends=/friends/1", "outfits=/user-outfits/1", "avatar=/looks/1", "profile_outfit=/looks/2",
        "personal_feed=/feeds/1", "subscribed_feed=/feeds/2", "recommended_feed=/feeds/3");
      RestData.Put("/login", RestData.Entity("{\"sauce\": \"s1\"}", "user=/users/1"), new Dictionary<string, string> { { "/users/1", ava } });
      RestData.Put("/users/1", ava);
      // Friends come in two pages: total 3, the first page holds f2 and f3 with a next link, and
      // the second holds f4 with none.
      RestData.Put("/friends/1", RestData.Entity(RestData.Collection(3, "/edges/f2", "/edges/f3"), "next=/friends/1-2"));
      RestData.Put("/friends/1-2", RestData.Entity(RestData.Collection(3, "/edges/f4")));
      // The array is indexed by user number, so index 0 is unused and indexes 2 to 4 give ben, cy
      // and dan.
      var names = new[] { "", "ava", "ben", "cy", "dan" };
      for (int i = 2; i <= 4; i++)
      {
        RestData.Put("/edges/f" + i, RestData.Edge("/users/" + i));
        RestData.Put("/users/" + i, RestData.User(names[i]));
      }
      RestData.Put("/user-outfits/1", RestData.Entity(RestData.Collection(1, "/edges/o1")));
      RestData.Put("/edges/o1", RestData.Edge("/outfits/1"));
      RestData.Put("/outfits/1", RestData.Entity("{\"outfit_name\": \"Casual\", \"pids\": [1, 2]}", "products=/outfit-products/1"));
      RestData.Put("/outfit-products/1", RestData.Entity(RestData.Collection(2, "/edges/p1", "/edges/p2")));
      // Products 1 and 2 each get an edge, a product, and a look whose products collection holds
      // that one product. ava's avatar is look 1 and her profile outfit is look 2.
      foreach (var product in new[] { "1=Hat", "2=Boots" }.Select(p => p.Split('=')))
      {
        RestData.Put("/edges/p" + product[0], RestData.Edge("/products/" + product[0]));
        RestData.Put("/products/" + product[0], RestData.Entity("{\"product_id\": " + product[0] + ", \"product_name\": \"" + product[1] + "\"}"));
        RestData.Put("/looks/" + product[0], RestData.Entity("{\"asset_url\": \"/t/product.json\"}", "products=/look-products/" + product[0]));
        RestData.Put("/look-products/" + product[0], RestData.Entity(RestData.Collection(1, "/edges/p" + product[0])));
      }
      foreach (var feed in new[] { "1=photo", "2=video", "3=comment" }.Select(p => p.Split('=')))
      {
        RestData.Put("/feeds/" + feed[0], RestData.Entity("{}", "elements=/feed-elements-of/" + feed[0]));
        RestData.Put("/feed-elements-of/" + feed[0], RestData.Entity(RestData.Collection(1, "/edges/e" + feed[0])));
        RestData.Put("/edges/e" + feed[0], RestData.Edge("/feed-elements/" + feed[0]));
        // Every feed element has ben (/users/2) as its actor and a payload width of 4.
        RestData.Put("/feed-elements/" + feed[0], RestData.Entity("{\"type\": \"" + feed[1] + "\", \"payload\": {\"width\": 4}}", "actor=/users/2"));
      }
    }

    internal static UserModel LogIn()
    {
      TestHost.Reset();
      PutWorld();
      return TestHost.Await(LoginHelper.Login(Login));
    }

    static string[] Requests()
    {
      lock (TestHost.Server.requests) return TestHost.Server.requests.Select(r => r.url.Replace("/api.example", "")).ToArray();
    }

    static T[] All<T>(List<Promise<T, Error>> items)
    {
      // Awaits each item promise in turn, keeping list order.
      return items.Select(TestHost.Await).ToArray();
    }

    [Fact]
    public void LoggingInGivesTheUser()
    {
      var user = LogIn();

      Assert.Equal("ava", user.info.username);
      // The relative thumbnail_url /thumbs/ava.png comes back absolute under avatars.example;
      // WebGLTests shows it resolved against the page there instead.
      Assert.Equal(new Uri("https://avatars.example/thumbs/ava.png"), user.info.thumbnailUrl);
      Assert.Equal("s1", LoginHelper.sauce);
      // The user came denormalized with the login, so it needs no request of its own.
      Assert.Equal(new[] { "/login" }, Requests());
    }

    [Fact]
    public void FriendsArePagedThroughTheirEdges()
    {
      var friends = TestHost.Await(LogIn().GetFriends(2));
      var added = new List<string>();
      friends.add += friend => added.Add(friend.info.username);

      // GetFriends(2) asks for two items per page through the limit query.
      Assert.Contains("/friends/1?limit=2", Requests());
      Assert.Equal(3, friends.info.totalCount);
      Assert.Equal(new[] { "ben", "cy" }, All(friends.info.items).Select(u => u.info.username));

      // NextPage follows the next relation and appends dan. The add handler was attached after the
      // first page loaded, so it sees only dan.
      TestHost.Await(friends.NextPage());
      Assert.Equal(new[] { "ben", "cy", "dan" }, All(friends.info.items).Select(u => u.info.username));
      Assert.Equal(new[] { "dan" }, added);
      // The second page has no next relation, so asking for another page is rejected.
      TestHost.Fail(friends.NextPage());
    }

    [Fact]
    public void OutfitsGiveTheirProducts()
    {
      var outfit = All(TestHost.Await(LogIn().GetOutfits()).info.items).Single();
      Assert.Equal("Casual", outfit.info.name);

      var products = TestHost.Await(outfit.GetProducts());
      Assert.Contains("/outfit-products/1?limit=2", Requests());
      Assert.Equal(new[] { "Hat", "Boots" }, All(products.info.items).Select(p => p.info.name));
    }

    [Fact]
    public void LooksGiveTheirProducts()
    {
      var user = LogIn();
      // avatar points at look 1 and profile_outfit at look 2, so each gives the single product
      // with that pid.
      Assert.Equal(new[] { 1 }, All(TestHost.Await(user.GetCurrentLook()).info.items).Select(p => p.info.pid));
      Assert.Equal(new[] { 2 }, All(TestHost.Await(user.GetProfileLook()).info.items).Select(p => p.info.pid));
    }

    [Fact]
    public void FeedsGiveTheirElementsAndEachElementItsUser()
    {
      var user = LogIn();
      var feeds = new[] { user.GetPersonalFeed(), user.GetSubscribedFeed(), user.GetRecommendedFeed() };
      var elements = feeds.Select(feed => All(TestHost.Await(feed).info.items).Single()).ToArray();

      Assert.Equal(new[] { "photo", "video", "comment" }, elements.Select(e => e.info.type));
      Assert.Equal(4, elements[0].info.payload.width);
      // GetUser follows the element's actor relation to ben.
      Assert.Equal("ben", TestHost.Await(elements[0].GetUser()).info.username);
    }

    [Fact]
    public void TheCacheGivesLiveModelsAndFreshJson()
    {
      TestHost.Reset();
      PutWorld();
      // /users/5 is served with users 6 and 7 denormalized beside it. /users/7 also gets its own
      // file, so it can still be fetched once the denormalized copy is gone.
      RestData.Put("/users/5", RestData.User("eve"), new Dictionary<string, string> { { "/users/6", RestData.User("fay") }, { "/users/7", RestData.User("gus") } });
      RestData.Put("/users/7", RestData.User("gus"));
      var cache = ServiceProvider.Get().restCache;
      Func<int, UserModel> get = n => TestHost.Await(cache.Get<UserModel, UserInfo>(new Uri(RestData.Host + "/users/" + n)));

      var eve = get(5);
      // A second Get for the same URL gives the same model object and makes no new request.
      Assert.Same(eve, get(5));
      // fay needs no request, because her JSON came in eve's answer.
      Assert.Equal("fay", get(6).info.username);
      Assert.Equal(new[] { "/users/5" }, Requests());

      // After a minute the denormalized JSON is dropped, and the entity is fetched again.
      StandInHost.AdvanceTime(61);
      // The frames run after the clock moves, so the cache acts on the new time.
      for (int i = 0; i < 3; i++) StandInHost.RunFrame();
      Assert.Equal("gus", get(7).info.username);
      // gus was denormalized too, but after the minute he is fetched from his own file.
      Assert.Equal(new[] { "/users/5", "/users/7" }, Requests());
    }

    [Fact]
    public void FailedAnswersAndMissingPartsAreErrors()
    {
      var user = LogIn();
      var cache = ServiceProvider.Get().restCache;
      Func<string, Error> fail = path => TestHost.Fail(cache.Get<UserModel, UserInfo>(new Uri(RestData.Host + path)));

      var missing = fail("/users/404");
      Assert.Equal("RC-1", missing.code);
      // A missing file gives RC-1, with the status and URL in the message.
      Assert.Contains("404: https://api.example/users/404 not found", missing.message);
      // An empty body paired with a headers file carrying the status line; TestHost.Put writes
      // headers beside the content.
      TestHost.Put(RestData.Host + "/users/500", "", "500 Internal Server Error");
      Assert.Equal("RC-2", fail("/users/500").code);
      // The envelope names /users/9 but denormalizes nothing, so the entity is missing and the
      // error is EXT-1.
      TestHost.Put(RestData.Host + "/users/8", "{\"id\": \"" + RestData.Host + "/users/9\", \"denormalized\": {}}");
      Assert.Equal("EXT-1", fail("/users/8").code);

      var friendless = TestHost.Await(cache.Get<UserModel, UserInfo>(new Uri(RestData.Host + "/users/2")));
      // ben was served with no relations, so GetFriends fails with the same EXT-1.
      Assert.Equal("EXT-1", TestHost.Fail(friendless.GetFriends()).code);
    }
  }
}
