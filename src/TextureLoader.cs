/*
 * Turns an HTTP response into a Texture2D promise. The one-argument Load sends the GET itself and
 * passes that request's promise to the two-argument Load. That overload rejects on a transport
 * error, on a status outside 200 to 299, or when the body yields no texture, and otherwise accepts
 * the texture.
 */
using System;
using UnityEngine;

namespace SOLBENIX
{
    public class TextureLoader
    {
        public Promise<Texture2D, Error> Load(System.Uri url)
        {
            return Load(ServiceProvider.Get().http.Get(url), url);
        }

        public Promise<Texture2D, Error> Load(Promise<IHttpResponse, Error> httpPromise, System.Uri url)
        {
            // This anonymous state object is captured by the callback; its properties are
            // read-only, and the promise it holds is the one returned.
            var o = new
            {
                url = url,
                promise = new Promise<Texture2D, Error>(),
            };

            httpPromise.Then(response =>
            {
                if (response.error != null) {
                    o.promise.Reject(new Error("Texture URL " + response.url + " failed to load: " + response.error, "TEXTURELOAD-1"));
                    return;
                }

                // For example, 404 fails here, while 204 passes and then depends on bodyTexture
                // being non-null.
                if (response.status < 200 || response.status >= 300) {
                    o.promise.Reject(new Error("Texture URL " + response.url + " failed to load (status " + response.status + "): " + response.error, "TEXTURELOAD-2"));
                    return;
                }

                Texture2D tex = response.bodyTexture;
                if (tex == null) {
                    o.promise.Reject(new Error("Texture URL " + o.url + " did not return an image", "TEXTURELOAD-3"));
                    return;
                }

                o.promise.Accept(tex);
            }, err => o.promise.Reject(err));

            return o.promise;
        }
    }
}
