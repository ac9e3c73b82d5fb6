/*
 * Fetches a mesh group over HTTP for one level of detail and turns it into a list of (mesh,
 * string) pairs. Load builds an Accept header that ranks the binary and JSON formats, adds a
 * quality hint to the URL and sends the request. The single content-type of the response then
 * picks the JSON or the binary parser. Both parsers wait on the skeleton promise for a BoneScaler
 * before parsing, so a failed skeleton also fails the mesh. Each request keeps its state in its
 * own MeshLoadState, which the callbacks capture, and failures reject the returned promise with an
 * Error.
 */
using System.Collections.Generic;
using System;
using SOLBENIX;

namespace SOLBENIX
{
    public class MeshLoader
    {
        /// <summary>
        /// When true, binary is sent with q=0, which in HTTP content negotiation means not
        /// acceptable, so only JSON is asked for; otherwise binary is preferred and JSON is the
        /// q=0.5 fallback.
        /// </summary>
        public bool preferJsonMesh = false;

        /// <summary>
        /// Holds per-call state for the response and parser callbacks, so concurrent Load calls on
        /// one loader never share these fields.
        /// </summary>
        private sealed class MeshLoadState
        {
            public Promise<List<Pair<UnityEngine.Mesh, string>>, Error> promise;
            public System.Uri url;
            public Promise<IHttpResponse, Error> httpPromise;
            public System.Uri urlWithQuality;
            public Promise<BoneScaler, Error> skeletonPromise;
        }

        public Promise<List<Pair<UnityEngine.Mesh, string>>, Error> Load(System.Uri url, Promise<BoneScaler, Error> skeletonPromise, LodLevel lodLevel)
        {
            var o = new MeshLoadState
            {
                url = url,
                skeletonPromise = skeletonPromise,
            };

            var header = new Dictionary<string, string>();
            if (preferJsonMesh)
            {
                header["accept"] = FormatBinary + ";q=0;version=" + AssetVersion + "," +
                                   FormatJson + ";q=1;version=" + AssetVersion;
            }
            else
            {
                header["accept"] = FormatBinary + ";q=1;version=" + AssetVersion + "," +
                                   FormatJson + ";q=0.5;version=" + AssetVersion;
            }

            o.promise = new Promise<List<Pair<UnityEngine.Mesh, string>>, Error>();

            // Bail on LodLevel.Hidden, return an empty mesh list
            if (lodLevel == LodLevel.Hidden)
            {
                // Hidden levels send no HTTP request at all.
                o.promise.Accept(new List<Pair<UnityEngine.Mesh, string>>());
                return o.promise;
            }
            else
            {
                // Throws for any level missing from LodLookup, so this has to stay after the Hidden
                // check.
                o.urlWithQuality = AddQualityQueryParameter(o.url, lodLevel);
                // The request goes to the URL that carries the quality hint, but the error
                // messages below report o.url without it.
                o.httpPromise = ServiceProvider.Get().http.Get(o.urlWithQuality, header);
                o.httpPromise.Then(
                    response =>
                    {
                        // Only response.error is checked here; the status code appears in the
                        // message but is never tested on its own.
                        if (response.error != null)
                        {
                            o.promise.Reject(new Error("Request for mesh " + o.url + " failed with status code " + response.status + ": " + response.error, "MESHOAD-0"));
                            return;
                        }

                        if (!response.headers.ContainsKey("content-type"))
                        {
                            o.promise.Reject(new Error("Response missing content-type", "MESHLOAD-1"));
                            return;
                        }

                        var contentTypes = response.headers["content-type"];
                        // Exactly one content-type value is required; zero values or several
                        // values both reject.
                        if (contentTypes.Count != 1)
                        {
                            o.promise.Reject(new Error("Unexpected mesh content-type header count", "MESHLOAD-2"));
                            return;
                        }

                        // This is an exact string comparison, so a value with parameters, such as
                        // application/json; charset=utf-8, matches neither format and falls
                        // through to the final rejection.
                        if (contentTypes[0] == FormatJson)
                        {
                            // Parse JSON mesh into mesh array
                            ServiceProvider.Get().jsonLoader.Load<MeshGroupDef>(o.httpPromise, o.urlWithQuality)
                            .Then(def =>
                            {
                                // The parsed definition is used only once the BoneScaler resolves;
                                // if the skeleton fails, the definition is dropped and the mesh is
                                // rejected with MESHLOAD-3.
                                return o.skeletonPromise.Then(
                                    scaler => o.promise.Accept(JsonMeshParser.ParseMeshGroup(def, scaler)),
                                    err => o.promise.Reject(new Error("Mesh can not be parsed because skeleton failed to load", "MESHLOAD-3"))
                                );
                            })
                            .Catch(err => o.promise.Reject(err));
                        }
                        else if (contentTypes[0] == FormatBinary)
                        {
                            // Parse binary mesh into mesh array
                            MarmLoader.Load(o.httpPromise, o.urlWithQuality)
                            .Then(marm =>
                                o.skeletonPromise.Then(
                                    scaler => BinaryMeshParser.ParseMeshGroup(marm, scaler).Match(
                                        meshGroup => o.promise.Accept(meshGroup),
                                        err => o.promise.Reject(err)),
                                    err => o.promise.Reject(new Error("Mesh can not be parsed because skeleton failed to load", "MESHLOAD-4"))
                                )
                            )
                            .Catch(err => o.promise.Reject(err));
                        }
                        else
                        {
                            o.promise.Reject(new Error("Unexpected mesh content type " + contentTypes[0], "MESHLOAD-5"));
                        }
                    },
                    err => o.promise.Reject(err)
                );

                // This returns before the response arrives; results reach the caller only through
                // the promise.
                return o.promise;
            }
        }

        /// <summary>
        /// Sent as the version parameter on both formats in the Accept header.
        /// </summary>
        private const string AssetVersion = "10";

        private const string FormatBinary = "model/x-solbenix-mesh+marm";

        private const string FormatCompact = "model/x-solbenix-mesh-compact";

        private const string FormatJson = "application/json";

        /// <summary>
        /// Gives the quality hint for each level. Any level without an entry, including Hidden,
        /// makes AddQualityQueryParameter throw. For example, Medium adds mesh-quality-hint=50 to
        /// the URL.
        /// </summary>
        private static Dictionary<LodLevel, string> LodLookup = new Dictionary<LodLevel, string>
        {
            { LodLevel.Low, "10"},
            { LodLevel.Medium, "50"},
            { LodLevel.Maximum, "100"},
        };

        /// <summary>
        /// This throws instead of rejecting, so an unsupported level leaves Load as an exception
        /// rather than as a rejected promise.
        /// </summary>
        private static System.Uri AddQualityQueryParameter(System.Uri url, LodLevel lodLevel)
        {
            string lodQueryString;
            if (!LodLookup.TryGetValue(lodLevel, out lodQueryString))
            {
                throw new System.Exception("Unsupported level-of-detail setting");
            }

            return HttpUtil.AddQueryParameter(url, "mesh-quality-hint", lodQueryString);
        }
    }
}
