/*
 * Caches REST entities for a Unity scene. Get first looks for a still-live model, then for cached
 * raw JSON, and only then issues an HTTP GET through ServiceProvider. ParseResponse is shared by
 * GET and POST: it checks the status, unwraps the JSON envelope, stores the denormalized entities
 * in jsonCache and returns the response id with its JSON. Cached JSON expires after 60 seconds and
 * is swept by Update, while models are held only weakly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace SOLBENIX {
  using JSON;

  public class RestCache : MonoBehaviour {
    /// <summary>
    /// Models are held weakly, so a hit needs the model to still be alive elsewhere. The key is the
    /// request URL, including any query string.
    /// </summary>
    Dictionary<Uri, WeakReference> modelCache = new Dictionary<Uri, WeakReference>();
    Dictionary<Uri, JSONVal> jsonCache = new Dictionary<Uri, JSONVal>();

    static Dictionary<string, string> headers = new Dictionary<string, string> {
      { "Content-Type", "application/json; charset=UTF-8" },
      { "Accept", "application/json" }
    };

    static HttpOptions options = new HttpOptions {
      useCredentials = true,
    };

    public Promise<ModelT, Error> Get<ModelT, InfoT>(Uri url, Dictionary<string, string> queryParams=null) where ModelT : RestEndpoint<InfoT>, new() {
      Promise<ModelT, Error> promise = new Promise<ModelT, Error>();

      // Query parameters are joined unescaped, so {limit: 10} gives a URL ending in ?limit=10, and
      // that full URL becomes the cache key.
      if (queryParams != null) {
        url = new Uri(url.ToString() + "?" + string.Join("&", queryParams.Select((keyval) => keyval.Key + "=" + keyval.Value).ToArray()));
      }

      // Lookup order is a live cached model, then cached JSON, then a network GET. The model built
      // from the GET takes the response id rather than the request URL. A failure anywhere in the
      // chain drops the model entry and rejects the returned promise.
      modelCache.Get(url).MakePromise().Then((weakModel) => weakModel.Get<ModelT>()).Then((cachedModel) => promise.Accept(cachedModel)).Catch((Error a) => this.jsonCache.Get(url).MakePromise().Then<RestEndpoint<InfoT>, Error>((JSONVal json) => {
        var model = new ModelT();
        return model.Init(url, json);
      }, (__) => GetRequest(url).Then<RestEndpoint<InfoT>>((result) => {
        var model = new ModelT();
        return model.Init(result.a, result.b);
      })).Then((model) => {
        modelCache[url] = new WeakReference(model);
        promise.Accept((ModelT)model);
      }).Catch((err) => {
        modelCache.Remove(url);
        promise.Reject(err);
      }));

      return promise;
    }

    public Promise<ModelT, Error> Post<ModelT, InfoT, DataT>(Uri url, DataT data) where ModelT : RestEndpoint<InfoT>, new() {
      Promise<ModelT, Error> promise = new Promise<ModelT, Error>();
      PostRequest(url, data).Then(
        (result) => {
          var model = new ModelT();
          return model.Init(result.a, result.b);
        }
      ).Then((model) => {
        // Posted models are cached under the id the server returned, not under the URL they were
        // posted to.
        modelCache[model.id] = new WeakReference(model);
        promise.Accept((ModelT)model);
      }).Catch((Error err) =>
        promise.Reject(err)
      );
      return promise;
    }

    Promise<Pair<Uri, JSONVal>, Error> GetRequest(Uri url) {
      return ParseResponse(url, ServiceProvider.Get().http.Get(url, headers, RestCache.options));
    }

    internal Promise<Pair<Uri, JSONVal>, Error> PostRequest<T>(Uri url, T data) {
      var bodyBytes = Encoding.UTF8.GetBytes(ObjectParser.Save(data));
      var myHeaders = new Dictionary<string, string>(headers);
      // The shared headers are copied first so that this extra header never leaks into them. It is
      // sent only while LoginHelper holds a value.
      if (LoginHelper.sauce != null) {
        myHeaders["X-solbenix-sauce"] = LoginHelper.sauce;
      }
      return ParseResponse(url, ServiceProvider.Get().http.Post(url, bodyBytes, myHeaders, RestCache.options));
    }

    Promise<Pair<Uri, JSONVal>, Error> ParseResponse(Uri url, Promise<IHttpResponse, Error> responsePromise) {
      Uri responseUrl = null;
      return responsePromise.Then((response) => {
        // Only 200, 201 and 204 count as success. For any other status the body is read for a
        // message field, and the parse error text is used when that read fails.
        if (response.status == 200 || response.status == 201 || response.status == 204) {
          return Result<string, Error>.Ok(response.bodyText);
        } else {
          return ObjectParser.Load<RestError>(response.bodyText).Match(restError => Result<string, Error>.Err(new Error("REST URL " + url + " failed to load with status code " + response.status + ": " + restError.message, "RC-1")), parseError => Result<string, Error>.Err(new Error("REST URL " + url + " failed to load with status code " + response.status + ": " + parseError, "RC-2")));
        }
      }).Then((bodyText) => JSON.JSON.Parse(bodyText)).Then((envelopeVal) => envelopeVal.GetObj())
      .Then<Pair<Uri, JSONVal>>((envelope) => envelope.Get("id").MakePromise().Then((idVal) => idVal.GetString()).Then((id) => { responseUrl = new Uri(id); }).Then((Unit a) => envelope.Get("denormalized")).Then((denormalizedVal) => denormalizedVal.GetObj()).Then((denormalized) => {
        // Each denormalized entity except the one for the requested URL goes into jsonCache, so
        // later Get calls for related URLs can skip the network.
        foreach (var kvp in denormalized) {
          if (kvp.Key != url.AbsoluteUri) {
            Add(new Uri(kvp.Key), kvp.Value);
          }
        }
        // The returned entity is picked by the envelope's id, which was stored in responseUrl
        // earlier in this chain.
        return denormalized.Get(responseUrl.AbsoluteUri);
      }).Then((json) => new Promise<Pair<Uri, JSONVal>, Error>(new Pair<Uri, JSONVal>(responseUrl, json))));
    }

    private struct RestError {
      public string message;
    }

    void Add(Uri url, JSONVal json) {
      jsonCache[url] = json;
      jsonInvalidationQueue.Enqueue(new UrlInvalidator {
        url = url,
        timestamp = Time.realtimeSinceStartup + 60.0f,
      });
    }

    Queue<UrlInvalidator> jsonInvalidationQueue = new Queue<UrlInvalidator>();
    private struct UrlInvalidator {
      public Uri url;
      public float timestamp;
    }

    /// <summary>
    /// Only the queue head is checked, so at most one entry is removed per frame. Timestamps are
    /// added in increasing order, so the head always expires first.
    /// </summary>
    void Update() {
      if (jsonInvalidationQueue.Count > 0) {
        if (jsonInvalidationQueue.Peek().timestamp < Time.realtimeSinceStartup) {
          var entry = jsonInvalidationQueue.Dequeue();
          jsonCache.Remove(entry.url);
        }
      }
    }
  }
}
