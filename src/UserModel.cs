/*
 * A user entity whose methods follow named relations to friends, outfits, looks and feeds. Where
 * needed they load an intermediate look or feed model first, then return the collection it leads
 * to. Transform makes the thumbnail URL absolute.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLBENIX {
  public class UserModel : RestModel<UserInfo> {
    public Promise<FriendCollection, Error> GetFriends(int limit=0) {
      Dictionary<string, string> queryParams = null;
      // A limit of 0 adds no query string, so the relation URL is requested and cached as is. Any
      // other value, negative ones included, is sent as limit.
      if (limit != 0) {
        queryParams = new Dictionary<string, string> {
          {"limit", limit.ToString()}
        };
      }
      return GetRelation<FriendCollection, CollectionInfo<UserModel>>("friends", queryParams);
    }

    public Promise<OutfitCollection, Error> GetOutfits(int limit=0) {
      Dictionary<string, string> queryParams = null;
      if (limit != 0) {
        queryParams = new Dictionary<string, string> {
          {"limit", limit.ToString()}
        };
      }
      return GetRelation<OutfitCollection, CollectionInfo<OutfitModel>>("outfits", queryParams);
    }

    /// <summary>
    /// Loads the look behind the avatar relation, then that look's product collection.
    /// </summary>
    public Promise<ProductCollection, Error> GetCurrentLook() {
      return GetRelation<LookModel, LookInfo>("avatar").Then((lookModel) => lookModel.GetProducts());
    }

    public Promise<ProductCollection, Error> GetProfileLook() {
      return GetRelation<LookModel, LookInfo>("profile_outfit").Then((lookModel) => lookModel.GetProducts());
    }

    public Promise<FeedElementCollection, Error> GetPersonalFeed() {
      return GetRelation<FeedModel, FeedInfo>("personal_feed").Then((feed) => feed.GetElements());
    }

    public Promise<FeedElementCollection, Error> GetSubscribedFeed() {
      return GetRelation<FeedModel, FeedInfo>("subscribed_feed").Then((feed) => feed.GetElements());
    }

    public Promise<FeedElementCollection, Error> GetRecommendedFeed() {
      return GetRelation<FeedModel, FeedInfo>("recommended_feed").Then((feed) => feed.GetElements());
    }

    public Promise<Uri, Error> GetAssetUrl() {
      // Prefers the avatar look when it is present and falls back to profile_outfit. If
      // profile_outfit is also missing, the promise rejects.
      string relation = HasRelation("avatar") ? "avatar" : "profile_outfit";
      return GetRelation<LookModel, LookInfo>(relation).Then((lookModel) => new Promise<Uri, Error>(lookModel.info.assetUrl));
    }

    protected override UserInfo Transform(UserInfo data) {
      // On WebGL a relative thumbnail URL is resolved against the page's own URL, and elsewhere
      // against a fixed base. An already absolute thumbnail URL is kept as is by the Uri
      // constructor.
      if (Application.platform == RuntimePlatform.WebGLPlayer) {
          data.thumbnailUrl = new Uri(new Uri(Application.absoluteURL), data.thumbnailUrl);
      } else {
          data.thumbnailUrl = new Uri(new Uri("https://avatars.example"), data.thumbnailUrl);
      }
      return data;
    }
  }
}
