/*
 * Outfit model that fetches its products with a limit sized to its list of product ids.
 */
namespace SOLBENIX {
	using System.Collections.Generic;

	public class OutfitModel : RestModel<OutfitInfo> {

		public Promise<ProductCollection, Error> GetProducts () {
			// Three entries in info.pids send limit "3".
			var query = new Dictionary<string, string>(){
				{"limit", info.pids.Count.ToString()}
			};
			return GetRelation<ProductCollection, CollectionInfo<ProductModel>>("products", query);
		}
	}
}
