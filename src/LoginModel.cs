/*
 * Login model whose signed-in user comes from its "user" relation.
 */
namespace SOLBENIX {
	internal class LoginModel : RestModel<LoginInfo> {

		internal Promise<UserModel, Error> GetUser () {
			return GetRelation<UserModel, UserInfo> ("user");
		}

	}
}
