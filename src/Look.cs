/*
 * Look data loaded as JSON from an outfit's lookUrl; assetUrl reads the "assetURL" key.
 */
namespace SOLBENIX {
	using System;
	using JSON;
	public class Look {
		[JsonName("assetURL")]
		public Uri assetUrl;
		public static Promise<Look, Error> Get(OutfitModel outfit) {
			return ServiceProvider.Get().jsonLoader.Load<Look>(outfit.info.lookUrl);
		}
	}
}
