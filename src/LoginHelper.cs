using System;

namespace SOLBENIX
{
  public class LoginHelper
  {
    /// <summary>
    /// The sauce of the last login; RestCache sends it with every POST.
    /// </summary>
    public static string sauce = null;

    /// <summary>
    /// Loads the login resource and gives its user.
    /// </summary>
    public static Promise<UserModel, Error> Login(Uri loginUrl)
    {
      return ServiceProvider.Get().restCache.Get<LoginModel, LoginInfo>(loginUrl).Then((login) => {
        sauce = login.info.sauce;
        return login.GetUser();
      });
    }
  }
}
