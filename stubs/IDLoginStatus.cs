// Stand-in for the Live ID sign-in control (Microsoft.Live.ServerControls.IDLoginStatus). Signed
// out, it takes a user id and stores it as the "webauthtoken" cookie; signed in, it shows the id
// and a Sign out button that expires the cookie. Either way the same URL is then loaded again.
namespace Microsoft.Live.ServerControls
{
    using System;
    using System.Web;
    using System.Web.UI.WebControls;
    using WindowsLive;

    public class IDLoginStatus : CompositeControl
    {
        private const string LoginCookie = "webauthtoken";
        private static readonly WindowsLiveLogin wll = new WindowsLiveLogin(false);
        private TextBox textBoxUserId;

        protected override void CreateChildControls()
        {
            HttpCookie cookie = Context.Request.Cookies[LoginCookie];
            WindowsLiveLogin.User user = cookie == null ? null : wll.ProcessToken(cookie.Value);
            if (user == null)
            {
                textBoxUserId = new TextBox { ID = "textBoxUserId" };
                Button signIn = new Button { ID = "buttonSignIn", Text = "Sign in" };
                signIn.Click += SignIn_Click;
                Controls.Add(textBoxUserId);
                Controls.Add(signIn);
            }
            else
            {
                Button signOut = new Button { ID = "buttonSignOut", Text = "Sign out" };
                signOut.Click += SignOut_Click;
                Controls.Add(new Label { Text = HttpUtility.HtmlEncode(user.Id) + " " });
                Controls.Add(signOut);
            }
        }

        private void SignIn_Click(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(textBoxUserId.Text)) return;
            Context.Response.Cookies.Add(new HttpCookie(LoginCookie, textBoxUserId.Text));
            Context.Response.Redirect(Context.Request.RawUrl);
        }

        private void SignOut_Click(object sender, EventArgs e)
        {
            Context.Response.Cookies.Add(new HttpCookie(LoginCookie) { Expires = DateTime.Now.AddDays(-1) });
            Context.Response.Redirect(Context.Request.RawUrl);
        }
    }
}
