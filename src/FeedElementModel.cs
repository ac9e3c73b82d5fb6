/*
 * Feed element model whose author comes from its "actor" relation.
 */
namespace SOLBENIX {
	public class FeedElementModel : RestModel<FeedElementInfo> {

		public Promise<UserModel, Error> GetUser () {
			return GetRelation<UserModel, UserInfo> ("actor");
		}
	}
}
