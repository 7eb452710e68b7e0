/*
 * On a first request whose page action is "remove", deletes the profile item whose Ticks equals
 * the master page's Ticks, saves the profile and redirects back to the default page with those
 * ticks. Any other action is sent to Default.aspx instead. Postbacks do nothing.
 */
namespace LifeTracks_WebRole
{
    using System;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using EclipseWebSolutions.DatePicker;

    public class ItemRemovePage : System.Web.UI.Page
    {
        private LifeTracks master; // Refers back to the Master page

        protected Panel panelContent;

        protected DatePicker DatePickerContent;

        protected TextBox textBoxContentTitle;
        protected TextBox textBoxNote;
        protected TextBox textBoxContentType;
        protected TextBox textBoxImageLink;

        protected TextBox textBoxAudioLink;
        protected TextBox textBoxVideoLink;
        protected TextBox textBoxPageLink;

        protected Button buttonSaveContent;
        protected Button buttonCancelContent;

        /// <summary>
        /// Called when the ASP.NET page loads
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The cast gives access to PageAction, Profile, Ticks and accountStorage held on the
            // LifeTracks master page.
            master = (LifeTracks)Master; // Make a reference to the LifeTracks Master page

            if (this.Page.IsPostBack == false)
            {
                switch (master.PageAction)
                {
                    case "remove":
                        break;
                    default:
                        Response.Redirect("Default.aspx");
                        return;
                }

                // The null test keeps the foreach from failing on a profile with no item list.
                if (master.Profile.Items != null && master.Profile.Items.Count >= 0)
                {
                    foreach (Item item in master.Profile.Items)
                    {
                        // Only the first item whose Ticks match is removed, and if none match the
                        // profile is not stored.
                        if (item.Ticks == master.Ticks)
                        {
                            // The break right after this is needed: changing the list during a
                            // foreach makes the next step of the loop throw.
                            master.Profile.Items.Remove(item);
                            master.accountStorage.StoreProfile(master.Profile);
                            break;
                        }
                    }
                }

                // The same ticks value is passed on, so default.aspx receives the ticks of the
                // item just removed.
                Response.Redirect("default.aspx?ticks=" + master.Ticks.ToString());
                return;
            }
        }

    }
}
