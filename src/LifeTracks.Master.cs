namespace LifeTracks_WebRole
{
    using System;
    using System.Web;
    using WindowsLive;

    /// <summary>
    /// Master page of ListPage and ItemRemovePage. It reads the request's action and ticks, the
    /// signed-in member and the member's stored profile before the content page loads.
    /// </summary>
    public class LifeTracks : System.Web.UI.MasterPage
    {
        private const string LoginCookie = "webauthtoken";

        private static WindowsLiveLogin wll = new WindowsLiveLogin(true);

        public HttpCookie loginCookie = null;
        public string PageAction;
        public long Ticks = 0;
        public string UserId;
        public AccountStorage accountStorage;
        public Profile Profile = null;

        /// <summary>
        /// A master's Load runs after its content page's, so this is done in Init, on every
        /// request. A visitor who is not signed in is sent to Default.aspx.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            PageAction = Request.QueryString["act"];
            String s = Request.QueryString["ticks"];
            if (!String.IsNullOrEmpty(s)) Int64.TryParse(s, out Ticks);
            if (Ticks == 0) Ticks = DateTime.Today.Ticks;

            GetLoginCookie();
            if (String.IsNullOrEmpty(UserId)) Response.Redirect("Default.aspx");
            accountStorage = new AccountStorage(UserId);
            Profile = accountStorage.RetrieveProfile();
        }

        /// <summary>
        /// Get the login cookie if there is one, and the user id that its token carries
        /// </summary>
        public void GetLoginCookie()
        {
            loginCookie = Request.Cookies[LoginCookie];
            if (loginCookie == null || String.IsNullOrEmpty(loginCookie.Value)) return;
            WindowsLiveLogin.User user = wll.ProcessToken(loginCookie.Value);
            if (user != null) UserId = user.Id;
        }
    }
}
