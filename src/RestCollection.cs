/*
 * Paged REST collections. A page's data lists item URLs and a total count, and each URL is turned
 * into a model promise through RestCache. In collapsed collections each URL names an intermediate
 * entity whose ref relation points at the real model. NextPage follows the next relation, appends
 * the new page's item promises, raises add as each one resolves, and then advances or drops the
 * next link.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SOLBENIX {
  public abstract class RestCollection<ModelT, InfoT> : RestEndpoint <CollectionInfo<ModelT>> where ModelT : RestEndpoint<InfoT>, new() {
    protected abstract bool collapsed { get; }

    protected RestCollection() {}

    protected override Promise<CollectionInfo<ModelT>, Error> Parse(JSON.JSONVal json) {
      return JSON.ObjectParser.Load<IntermediateCollection>(json)
        .MakePromise()
        .Then((intermediate) => {
          // Items stay promises, so the list is filled at once while each model loads on its own.
          return Result<CollectionInfo<ModelT>, Error>.Ok(new CollectionInfo<ModelT> {
            items = intermediate.items.Select((url) => {
              return GetModel(url);
            }).ToList(),
            totalCount = intermediate.totalCount,
          });
        })
        .Catch((err) => {
          Debug.Log(err.message);
          return Result<CollectionInfo<ModelT>, Error>.Err(err);
        });
    }

    private Promise<ModelT, Error> GetModel(Uri url) {
      var restCache = ServiceProvider.Get().restCache;
      // A collapsed item costs two lookups: first the intermediate entity, then its ref relation.
      if (collapsed) {
        return restCache.Get<IntermediateModel<ModelT, InfoT>, EmptyInfo>(url).Then((edge) => edge.GetRef());
      } else {
        return restCache.Get<ModelT, InfoT>(url);
      }
    }

    public delegate void AddEventHandler(ModelT model);
    public event AddEventHandler add;
    void AddEvent(ModelT model) {
      if (add != null) add(model);
    }

    public Promise<Unit, Error> NextPage() {
      return collapsed ? InternalNextPage<CollapsedPageCollection<ModelT, InfoT>>() : InternalNextPage<PageCollection<ModelT, InfoT>>();
    }

    /// <summary>
    /// The page is fetched as a concrete subclass because the abstract collection cannot be created
    /// through new().
    /// </summary>
    private Promise<Unit, Error> InternalNextPage<CollectionT>() where CollectionT : RestEndpoint<CollectionInfo<ModelT>>, new() {
      return GetRelation<CollectionT, CollectionInfo<ModelT>>("next").Then((CollectionT pageModel) => {
        info.items.AddRange(pageModel.info.items);
        pageModel.info.items.ForEach(itemPromise => itemPromise.Then(item => this.AddEvent(item)));
        // When the fetched page has no next link, the link is removed here. A later NextPage call
        // then rejects with GetRelation's lookup error.
        if (pageModel.relations.ContainsKey("next")) {
          relations["next"] = pageModel.relations["next"];
        } else {
          relations.Remove("next");
        }
      });
    }

    private class IntermediateCollection {
      public List<Uri> items;
      [JSON.JsonName("total_count")]
      public int totalCount;
    }
  }

  class IntermediateModel<ModelT, InfoT> : RestModel<EmptyInfo> where ModelT : RestEndpoint<InfoT>, new() {
    public Promise<ModelT, Error> GetRef() {
      return GetRelation<ModelT, InfoT>("ref");
    }
  }

  /**
   * These classes are equivalent to RestCollection, but they are concrete:
   * each one implements the abstract property collapsed with a fixed value,
   * so that the next page of a collection can be created through 'new()'.
   */
  class PageCollection<ModelT, InfoT> : RestCollection<ModelT, InfoT> where ModelT : RestEndpoint<InfoT>, new() {
    protected override bool collapsed { get { return false; } }
  }

  class CollapsedPageCollection<ModelT, InfoT> : RestCollection<ModelT, InfoT> where ModelT : RestEndpoint<InfoT>, new() {
    protected override bool collapsed { get { return true; } }
  }
}
