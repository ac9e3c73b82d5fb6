/*
 * Feed model that exposes its entries through the "elements" collection relation.
 */
namespace SOLBENIX {
	internal class FeedModel : RestModel<FeedInfo> {

		public Promise<FeedElementCollection, Error> GetElements () {
			return GetRelation<FeedElementCollection, CollectionInfo<FeedElementModel>>("elements");
		}
	}
}
