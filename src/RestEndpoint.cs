/*
 * Base for REST entities. Init takes an entity's id and JSON object, loads its relations map of
 * names to URLs, and parses its data through the subclass's Parse. The parsed value passes through
 * Transform before it is stored as info. GetRelation follows a named relation by fetching its URL
 * through RestCache.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using UnityEngine;

namespace SOLBENIX {
  public abstract class RestEndpoint<T> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private T _info;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Uri _id;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Dictionary<string, Uri> _relations;

    protected abstract Promise<T, Error> Parse(JSON.JSONVal json);

    public T info { get { return _info; } private set { _info = value; } }
    internal Uri id { get { return _id; } private set { _id = value; } }
    internal Dictionary<string, Uri> relations { get { return _relations; } private set { _relations = value; } }

    protected RestEndpoint() {}

    /// <summary>
    /// The id is set before parsing, so it stays set even when Init fails. The promise resolves to
    /// this endpoint once both relations and data have loaded, or to an error.
    /// </summary>
    public Promise<RestEndpoint<T>, Error> Init(Uri id, JSON.JSONVal json) {
      this.id = id;
      return json.GetObj().MakePromise().Branch(
        (entity) => entity.Get("relations").MakePromise()
          .Then((relationsVal) => JSON.ObjectParser.Load<Dictionary<string, Uri>>(relationsVal))
          .Then((relations) => this.relations = relations),
        (entity) => entity.Get("data").MakePromise()
          .Then((dataVal) => Parse(dataVal))
          .Then((info) => this.info = Transform(info))
      ).Then(
        (_) => Result<RestEndpoint<T>, Error>.Ok(this),
        (error) => Result<RestEndpoint<T>, Error>.Err(error)
      );
    }

    protected bool HasRelation(string relation) {
      return relations.ContainsKey(relation);
    }

    /// <summary>
    /// A missing relation name rejects the returned promise with the lookup error, and no request
    /// is issued.
    /// </summary>
    protected Promise<ModelT, Error> GetRelation<ModelT, InfoT>(string relation, Dictionary<string, string> queryParams=null) where ModelT : RestEndpoint<InfoT>, new() {
      return relations.Get(relation).MakePromise().Then((url) => ServiceProvider.Get().restCache.Get<ModelT, InfoT>(url, queryParams), RestEndpoint<T>.ErrorPromise<ModelT, InfoT>);
    }
    private static Promise<ModelT, Error> ErrorPromise<ModelT, InfoT>(Error err) where ModelT : RestEndpoint<InfoT>, new() {
      return new Promise<ModelT, Error>(err);
    }

    /// <summary>
    /// Hook applied to the parsed data before it is stored as info; by default the data is kept
    /// unchanged.
    /// </summary>
    protected virtual T Transform(T info) {
      return info;
    }
  }

  public abstract class RestModel<InfoT> : RestEndpoint<InfoT> {
    protected RestModel() {}

    /// <summary>
    /// Loads the data straight into InfoT, and on failure the loader's error result is passed
    /// through as is.
    /// </summary>
    protected override Promise<InfoT, Error> Parse(JSON.JSONVal data) {
      var result = JSON.ObjectParser.Load<InfoT>(data);
      return result.Match(
        info => Result<InfoT, Error>.Ok(info),
        err => result
      ).MakePromise();
    }
  }
}
