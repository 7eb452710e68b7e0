/*
 * Code-behind for a page holding a form and a Live ID login status control; its load handler does
 * nothing.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace LifeTracks_WebRole
{
    public class WebForm1 : System.Web.UI.Page
    {
        protected HtmlForm form1;
        protected Microsoft.Live.ServerControls.IDLoginStatus IDLoginStatus1;

        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
