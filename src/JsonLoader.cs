/*
 * Fetches a URL over HTTP through the service provider and parses the body into a DefT object,
 * settling a promise. Transport errors, non-2xx status, an empty body and parse failures each
 * reject with their own error code.
 */
using UnityEngine;
using SOLBENIX;
using SOLBENIX.JSON;

namespace SOLBENIX
{
    // Loads JSON into .Net objects from JSON
    internal class JsonLoader {
        public Promise<DefT, Error> Load<DefT>(System.Uri url) where DefT : class {
            var httpPromise = ServiceProvider.Get().http.Get(url, null);
            return this.Load<DefT>(httpPromise, url);
        }

        public Promise<DefT, Error> Load<DefT>(Promise<IHttpResponse, Error> httpPromise, System.Uri url) where DefT : class {
            var promise = new Promise<DefT, Error>();

            httpPromise.Then(response => {
                    // A transport error is checked before the status, so it takes precedence even
                    // when a 2xx status is also present.
                    if (response.error != null) {
                        promise.Reject(new Error("JSON URL " + url + " failed to load with status code " + response.status + ": " + response.error, "JL-1"));
                        return;
                    }
                    // Only 200–299 counts as success. For example, 204 passes this check but is
                    // then rejected as an empty body.
                    if (response.status < 200 || response.status >= 300) {
                        promise.Reject(new Error("JSON URL " + url + " failed to load with status code " + response.status + ": " + response.error, "JL-2"));
                        return;
                    }

                    var jsonString = response.bodyText;
                    if (jsonString == null || jsonString == "") {
                        promise.Reject(new Error("JSON URL " + url + " with status code " + response.status + " contained no response body", "JL-3"));
                        return;
                    }

                    // A parse failure is wrapped in a new Error that names the URL, and a rejected
                    // HTTP promise is forwarded unchanged.
                    ObjectParser.Load<DefT>(jsonString).Match(
                        def => promise.Accept(def),
                        err => promise.Reject(new Error("JSON URL " + url + " failed to parse: " + err, "JL-4")));

                }, err => promise.Reject(err));
            return promise;
        }
    }
}
