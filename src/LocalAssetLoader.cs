/*
 * Gives a GameObject a loading front end over AssetLoader.Load: each Load overload wraps one
 * AssetLoader call for a URL, user model or outfit model, bound to this component's gameObject,
 * and passes it to InternalLoad. InternalLoad starts that call, shows a loading icon under this
 * transform while it runs, and settles the public assetPromise with the outcome.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLBENIX {

	public class LocalAssetLoader : MonoBehaviour {
		[NonSerialized]
		public Promise<AssetInfo, Error> assetPromise;

		/// <summary>
		/// Set on the first load and never cleared, so each component loads at most once; every
		/// later call gets a new promise built from the LAL-01 error instead of assetPromise.
		/// </summary>
		bool loadCalled = false;

		public LocalAssetLoader() {
			assetPromise = new Promise<AssetInfo, Error>();
		}

		public Promise<AssetInfo, Error> Load(
			Uri url,
			List<LodSetting> lodSettings = null,
			MaterialType matType = MaterialType.Lit)
		{
            return InternalLoad(() =>  AssetLoader.Load(url, gameObject, matType, lodSettings));
		}

		public Promise<AssetInfo, Error> Load(
			UserModel userModel,
			List<LodSetting> lodSettings = null,
			MaterialType matType = MaterialType.Lit)
		{
            return InternalLoad(() => AssetLoader.Load(userModel, gameObject, matType, lodSettings));
		}

		public Promise<AssetInfo, Error> Load(
			OutfitModel outfitModel,
			List<LodSetting> lodSettings = null,
			MaterialType matType = MaterialType.Lit)
		{
            return InternalLoad(() => AssetLoader.Load(outfitModel, gameObject, matType, lodSettings));
		}

        Promise<AssetInfo, Error> InternalLoad(System.Func<Promise<AssetInfo, Error>> func) {
            if (loadCalled) {
                return new Promise<AssetInfo, Error>(new Error(
						"Cannot load an asset because one is already loading.",
						"LAL-01"
					));
            }

            loadCalled = true;

            // The icon is destroyed through ServiceProvider in both the success and the failure
            // branch, so it lives exactly as long as the load is pending.
            GameObject loadingIcon = GameObject.Instantiate(
                    Resources.Load<GameObject>("LoadingIcon"));
            loadingIcon.transform.SetParent(transform);

            func().Then((asset) => {
                assetPromise.Accept(asset);
                ServiceProvider.Destroy(loadingIcon);
            }, (err) => {
                assetPromise.Reject(err);
                ServiceProvider.Destroy(loadingIcon);
            });

            return assetPromise;
        }
	}
}
