/*
 * Declares plain data structs for JSON exchanged with a REST service, plus enums for level of
 * detail and material kind. A field tagged JsonName carries the JSON key it is bound to in the
 * attribute. An untagged field has no name mapping shown here. Some structs are internal and used
 * only inside the assembly; the rest are public results.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SOLBENIX.JSON;

namespace SOLBENIX
{
  internal struct LookInfo
  {
    [JsonName("look_url")] public Uri lookUrl;
    [JsonName("asset_url")] public Uri assetUrl;
  };

  public struct OutfitInfo
  {
    [JsonName("look_url")] public Uri lookUrl;
    [JsonName("outfit_name")] public string name;
    [JsonName("outfit_image")] public Uri image;
    /// <summary>
    /// Holds ints like ProductInfo.pid, but this field has no JsonName attribute.
    /// </summary>
    public List<int> pids;

  };

  public struct UserInfo
  {
    public string gender;
    public string country;
    public string state;
    [JsonName("thumbnail_url")] public Uri thumbnailUrl;
    public bool online;
    public string username;
  }

  public struct ProductInfo
  {
    [JsonName("product_id")] public int pid;
    [JsonName("product_name")] public string name;
    [JsonName("creator_name")] public string creatorName;
    public string rating;
    [JsonName("product_page")] public Uri productPage;
    [JsonName("creator_page")] public Uri creatorPage;
    public string gender;
    public List<string> categories;
    /// <summary>
    /// The JSON key is a reserved word in C# and can't be a field name, so the attribute maps it
    /// onto types.
    /// </summary>
    [JsonName("is")] public List<string> types;
    [JsonName("preview_image")] public Uri previewImage;
  }

  public struct FeedElementInfo
  {
    public string time;
    public string type;
    public string app;
    /// <summary>
    /// One payload shape serves every feed element type; some fields are filled only for certain
    /// types, as the notes below mark.
    /// </summary>
    public FeedElementPayloadInfo payload;
  };

  public struct FeedElementPayloadInfo
  {
    public int height;
    public int width;
    public Uri url;
    [JsonName("thumbnail_url")] public Uri thumbnailUrl;

    public string title;  // video only
    public string message; // comment only
  }

  /// <summary>
  /// Photo post body: a type string in FeedElementPhotoPostData plus this payload, whose id holds
  /// the photo's URI.
  /// </summary>
  internal struct FeedElementPayloadPhotoPostData
  {
    public Uri id;
  }

  internal struct FeedElementPhotoPostData
  {
    public string type;
    public FeedElementPayloadPhotoPostData payload;
  };

  /// <summary>
  /// Hidden is pinned to 0 and the rest follow as 1, 2 and 3, so the numeric order rises with
  /// fidelity.
  /// </summary>
  public enum LodLevel
  {
    Hidden = 0,  // not visible
    Low,         // low-fidelity (e.g. no textures)
    Medium,      // full-texture but minimal materials
    Maximum      // full materials
  };

  /// <summary>
  /// Each item is its own promise and can settle independently. totalCount is a separate field, and
  /// nothing here ties it to items.Count.
  /// </summary>
  public struct CollectionInfo<T>
  {
    public List<Promise<T, Error>> items;
    public int totalCount;
  };

  internal struct LoginInfo
  {
    public string sauce;
  };

  internal struct FeedInfo
  {
  };

  internal struct PhotoInfo
  {
  };

  internal struct PhotoPostData
  {
    /// <summary>
    /// The JPEG, in base64.
    /// </summary>
    public string imageData;
  };

  internal struct EmptyInfo
  {
  };

  /// <summary>
  /// Values run 0, 1 and 2 in declaration order.
  /// </summary>
  public enum MaterialType
  {
    Unlit = 0,
    Lit,
    PhysicallyLit,
    };

}
