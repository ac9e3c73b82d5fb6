/*
 * REST collection of friends as user models, with collapsed forced to true.
 */
namespace SOLBENIX {
	public class FriendCollection : RestCollection<UserModel, UserInfo> {

		protected override bool collapsed { get { return true; } }
	}
}
