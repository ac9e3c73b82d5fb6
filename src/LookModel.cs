/*
 * Look model that exposes its products through the "products" collection relation.
 */
namespace SOLBENIX {
	using JSON;

	internal class LookModel : RestModel<LookInfo> {

		public Promise<ProductCollection, Error> GetProducts() {
			return GetRelation<ProductCollection, CollectionInfo<ProductModel>>("products");
		}
	}
}
