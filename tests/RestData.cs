/*
 * Builds the JSON the tests serve as REST answers, by joining strings, with every path turned into
 * an absolute URL under Host. Entity gives one entity with relations and data, User and Edge are
 * Entity with set data, and Collection gives a page of item links. Put wraps an entity and any
 * extra ones into the envelope and stores it through TestHost.Put. Nothing is escaped, so names
 * and paths must hold no quotes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLBENIX.Tests
{
  /// <summary>REST envelopes built in code: {"id", "denormalized": {id: {"relations", "data"}}}.</summary>
  static class RestData
  {
    public const string Host = "https://api.example";

    public static string Entity(string dataJson, params string[] relations)
    {
      var pairs = relations.Select(r => r.Split(new[] { '=' }, 2)).Select(p => "\"" + p[0] + "\": \"" + Host + p[1] + "\"");
      return "{\"relations\": {" + string.Join(", ", pairs) + "}, \"data\": " + dataJson + "}";
    }

    /// <summary>Serves the entity at Host + path, with other entities denormalized beside it.</summary>
    public static Uri Put(string path, string entity, Dictionary<string, string> others = null)
    {
      var entities = new Dictionary<string, string> { { Host + path, entity } };
      // Extra entities go in after the main one, and one at the same path replaces it.
      foreach (var other in others ?? new Dictionary<string, string>()) entities[Host + other.Key] = other.Value;
      return TestHost.Put(Host + path, "{\"id\": \"" + Host + path + "\", \"denormalized\": {" +
        string.Join(", ", entities.Select(e => "\"" + e.Key + "\": " + e.Value)) + "}}");
    }

    public static string User(string name, params string[] relations)
    {
      return Entity("{\"username\": \"" + name + "\", \"thumbnail_url\": \"/thumbs/" + name + ".png\", \"online\": true}", relations);
    }

    public static string Collection(int total, params string[] items)
    {
      // total_count is written as given, so it may exceed the items listed, which leaves room for
      // further pages.
      return "{\"items\": [" + string.Join(", ", items.Select(i => "\"" + Host + i + "\"")) + "], \"total_count\": " + total + "}";
    }

    public static string Edge(string target)
    {
      return Entity("{}", "ref=" + target);
    }
  }
}
