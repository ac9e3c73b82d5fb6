/*
 * Tests that on WebGL, requests leave through the page rather than the network. SetPage records
 * each page call's arguments, and the test answers by sending a Callback message to the SOLBENIX
 * ServiceProvider object. Answer wraps a body as an HTTP 200 JSON reply with the body in base64.
 * Send delivers raw data for a call, matched by the id in the call's sixth argument.
 */
using System;
using System.Collections.Generic;
using SOLBENIX.JSON;
using UnityEngine;
using Xunit;

namespace SOLBENIX.Tests
{
  public class WebGLTests
  {
    /// <summary>The page's answer to the call, as an HTTP 200 with this body.</summary>
    static void Answer(object[] call, string body)
    {
      // The url is echoed from the call's second argument.
      var answer = new Dictionary<string, object> {
        { "status", 200 }, { "url", call[1] }, { "body", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(body)) },
        { "headers", new Dictionary<string, List<string>> { { "Content-Type", new List<string> { "application/json" } } } } };
      Send(call, ObjectParser.Save(answer));
    }

    /// <summary>The page's raw callback data for the call with this id, through SendMessage.</summary>
    static void Send(object[] call, string data)
    {
      var message = new Dictionary<string, object> { { "id", call[5] }, { "data", data } };
      GameObject.Find("SOLBENIX ServiceProvider").SendMessage("Callback", ObjectParser.Save(message));
    }

    [Fact]
    public void RequestsGoThroughThePage()
    {
      TestHost.Reset(RuntimePlatform.WebGLPlayer);
      Application.absoluteURL = "https://game.example/play/";
      var calls = new List<object[]>();
      StandInHost.SetPage((function, args) => calls.Add(args));

      var product = ServiceProvider.Get().jsonLoader.Load<ProductDef>(new Uri(AssetData.Host + "/t/product.json"));
      // The first five arguments are checked: method, URL, a headers JSON of {}, null and false.
      // The sixth is the id Send uses.
      Assert.Equal(new object[] { "GET", AssetData.Host + "/t/product.json", "{}", null, false }, calls[0][..5]);
      Answer(calls[0], "{\"objects\": [{\"parentBone\": \"Head\"}]}");
      Assert.Equal("Head", TestHost.Await(product).objects[0].parentBone);

      var user = ServiceProvider.Get().restCache.Get<UserModel, UserInfo>(new Uri(RestData.Host + "/users/1"));
      // A REST request sets the fifth argument to true and sends an Accept header of
      // application/json, with its slash written as \/.
      Assert.Equal(true, calls[1][4]);
      Assert.Contains("\"Accept\":\"application\\/json\"", (string)calls[1][2]);
      Answer(calls[1], "{\"id\": \"" + RestData.Host + "/users/1\", \"denormalized\": {\"" + RestData.Host + "/users/1\": " + RestData.User("ava") + "}}");
      // Under WebGL the relative thumbnail is resolved against the page's host, game.example.
      Assert.Equal(new Uri("https://game.example/thumbs/ava.png"), TestHost.Await(user).info.thumbnailUrl);

      var broken = ServiceProvider.Get().jsonLoader.Load<ProductDef>(new Uri(AssetData.Host + "/t/broken.json"));
      // The broken load is the third call, and data that is not an answer object makes it fail
      // with HWGL-1.
      Send(calls[2], "not json");
      Assert.Equal("HWGL-1", TestHost.Fail(broken).code);
    }
  }
}
