// Stand-in for the client of the Windows Live ID sign-in service (WindowsLive.WindowsLiveLogin).
// The sign-in service is not rebuilt: a token is the user id that the sign-in control
// (IDLoginStatus) stored in the "webauthtoken" cookie.
namespace WindowsLive
{
    using System.Configuration;
    using System.Text.RegularExpressions;

    public class WindowsLiveLogin
    {
        public WindowsLiveLogin(bool loadAppSettings)
        {
            if (loadAppSettings) AppId = ConfigurationManager.AppSettings["wll_appid"];
        }

        public string AppId { get; private set; }

        /// <summary>
        /// Returns null unless the token is a user id of lower-case letters and digits, which is
        /// valid inside a storage container name.
        /// </summary>
        public User ProcessToken(string token)
        {
            if (token == null || !Regex.IsMatch(token, @"\A[a-z0-9]+\z")) return null;
            return new User { Id = token };
        }

        public class User
        {
            public string Id { get; internal set; }
        }
    }
}
