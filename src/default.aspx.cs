/*
 * Serves one page that shows a signed-in user's life timeline, edits their profile, posts or edits
 * dated items and lists members. Page_Load reads the ticks, view and act query parameters,
 * resolves the user from the Live login cookie through GetLoginCookie, loads the profile from
 * AccountStorage and turns on one panel. The Target index, which ComputeTargetFromTicks finds in
 * ViewProfile, drives GetLeftItem, GetCenterItem and GetRightItem, and ShowItems and
 * ItemContentMarkup turn those items into HTML. On postback the button handlers run after
 * Page_Load, reuse the Profile, storage and Target it set, write back to storage and redirect.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using System.Text;
using System.Xml;
using WindowsLive;
using Microsoft.ServiceHosting.ServiceRuntime;
using System.Drawing;

namespace LifeTracks_WebRole
{
    /// <summary>
    /// Instance fields are created anew for every request, so Profile, ViewProfile, Target and
    /// accountStorage filled in by Page_Load exist only for the event handlers of that same
    /// postback; the static login object is the only state shared across requests.
    /// </summary>
    public class _Default : System.Web.UI.Page
    {
        /// <summary>
        /// Name of the request cookie that GetLoginCookie reads the web authentication token from;
        /// if it is absent or its token yields no user, UserId stays unset and the page shows the
        /// sign-in prompt.
        /// </summary>
        private const string LoginCookie = "webauthtoken";

        /// <summary>
        /// Object representing Windows Live Login Server authentication service
        /// </summary>
        private static WindowsLiveLogin wll = new WindowsLiveLogin(true);
        /// <summary>
        /// Application id of the Windows Live Login service
        /// </summary>
        protected static string AppId = wll.AppId;
        /// <summary>
        /// Authentication token from the Windows Live Login Server is saved
        /// here in a cookie
        /// </summary>
        protected HttpCookie loginCookie = null;

        /// <summary>
        /// Content action from form
        /// </summary>

        private string PageAction;

        /// <summary>
        /// The profile (holds collections of timeline items)
        /// </summary>
        protected Profile Profile = null;
        /// <summary>
        /// The profile to be displayed
        /// </summary>
        protected Profile ViewProfile = null;
        /// <summary>
        /// Current date in Ticks. Target item is the first item with a timestamp
        /// greater than or equal to this time.
        /// </summary>
        protected long Ticks = 0;
        /// <summary>
        /// Position in the timeline items vector
        /// </summary>
        protected int Target = -1;
        /// <summary>
        /// The identity of the person who have logged in
        /// Note that this may be different from the identity of the profile currently
        /// being viewed.
        /// </summary>
        protected string UserId;
        /// <summary>
        /// The identify of the user whom we are viewing
        /// </summary>
        protected string ViewUserId;
        /// <summary>
        /// An object for accessing the cloud storage service
        /// </summary>
        private AccountStorage accountStorage;

        /// <summary>
        /// LogCritical logging level state; defaults to true
        /// </summary>
        private bool LogCritical = true;

        /// <summary>
        /// LogError logging level state; defaults to true
        /// </summary>
        private bool LogError = true;

        /// <summary>
        /// LogWarning logging level state; defaults to true
        /// </summary>
        private bool LogWarning = true;

        /// <summary>
        /// LogInfo logging level state; defaults to true
        /// </summary>
        private bool LogInfo = true;

        /// <summary>
        /// LogVerbose logging level state; defaults to true
        /// </summary>
        private bool LogVerbose = true;

        /// <summary>
        /// For when we are not using our own profile
        /// </summary>
        private bool ViewingAnotherUser = false;

        /// <summary>
        /// Server controls declared in the markup; Page_Load switches panelTimeline, panelProfile,
        /// panelContent and panelMemberList on and off to choose which view the page renders.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected ScriptManager ScriptManager2;
        protected Label LabelWelcome;
        protected HyperLink linkPostContent;
        protected HyperLink linkEditProfile;
        protected HyperLink linkMemberList;
        protected Microsoft.Live.ServerControls.IDLoginStatus IDLoginStatus1;
        protected Label LabelDebug;
        protected Calendar MyCalendar;
        protected Panel panelTimeline;
        protected Label labelTimeline;
        protected Label labelLeftItemContent;
        protected Label labelCenterItemContent;
        protected Label labelRightItemContent;
        protected Panel panelProfile;
        protected TextBox textBoxFirstName;
        protected TextBox textBoxLastName;
        protected TextBox textBoxTagLine;
        protected TextBox textBoxEmail;
        protected TextBox textBoxGender;
        protected TextBox textBoxBirthday;
        protected Button buttonSaveProfile;
        protected Button buttonCancelProfile;
        protected Panel panelContent;
        /// <summary>
        /// The date picker's txtDate text box carries the item date both ways: Page_Load fills it
        /// for editing, and ButtonSaveContent_Click parses it back into ticks.
        /// </summary>
        protected EclipseWebSolutions.DatePicker.DatePicker DatePickerContent;
        protected TextBox textBoxContentTitle;
        protected TextBox textBoxNote;
        protected TextBox textBoxContentType;
        protected TextBox textBoxImageLink;
        protected TextBox textBoxAudioLink;
        protected TextBox textBoxVideoLink;
        protected TextBox textBoxPageLink;
        protected Button buttonSaveContent;
        protected Button buttonCancelContent;
        protected Panel panelMemberList;
        protected Label labelMemberList;

        /// <summary>
        /// Called when the page is being loaded for viewing or posting back
        /// </summary>
        /// <param name="sender">a reference to the object which is calling this method</param>
        /// <param name="e">a reference to the event arguments (not used)</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (LogInfo) RoleManager.WriteToLog("Information", "LifeTracks version");

            // This form uses cookies to handle authentication.
            if (LogVerbose) RoleManager.WriteToLog("Verbose", "Page_Load: Entering");

            // We'll need a timestamp to find out what item goes on the timeline
            Ticks = 0;
            // A missing, empty or unparsable ticks value leaves Ticks at 0, because TryParse
            // writes 0 on failure; 0 is then replaced by the ticks of today's midnight, so links
            // without ticks open on today.
            String s = Request.QueryString["ticks"];
            if (!String.IsNullOrEmpty(s)) Int64.TryParse(s, out Ticks);
            if (Ticks == 0) Ticks = DateTime.Today.Ticks;
            Target = -1;

            // Get the cookie
            GetLoginCookie();

            // View user, maybe self
            ViewUserId = Request.QueryString["view"];
            // Without a view parameter the page shows the signed-in user's own timeline. Any
            // non-empty view value, even one equal to UserId, counts as viewing another user,
            // which hides the Post, Edit and Remove links in ItemContentMarkup.
            if (String.IsNullOrEmpty(ViewUserId)) ViewUserId = UserId;
            else ViewingAnotherUser = true;

            // Any exception in the rendering path is logged, and its full text is written,
            // HTML-encoded, to LabelDebug instead of failing the request.
            try
            {
                // UserId is set only when GetLoginCookie turned the cookie's token into a user, so
                // this branch covers both a missing cookie and a token that yields no user; all
                // three content panels and the post and edit links are hidden.
                if (String.IsNullOrEmpty(UserId))
                {
                    // Not logged in
                    linkPostContent.Visible = false;
                    linkEditProfile.Visible = false;

                    if (LogVerbose) RoleManager.WriteToLog("Verbose", "Page_Load: Display: please sign in with Windows Live Id");
                    LabelWelcome.Text = "Please sign in<br/>with Live ID";

                    panelTimeline.Visible = false;
                    panelProfile.Visible = false;
                    panelContent.Visible = false;
                }
                else
                {
                    // Logged in. See if there is a profile for our user id.
                    accountStorage = new AccountStorage(UserId);
                    // The retrieved profile selects one of three cases: no stored profile, a
                    // profile without a first name, or a complete profile that unlocks the
                    // timeline and the act switch.
                    Profile = accountStorage.RetrieveProfile();
                    
                    // A stored profile with an empty first name is treated as unfinished, so the
                    // user keeps landing on the profile form until a profile with a non-empty
                    // first name is saved.
                    if (Profile == null || String.IsNullOrEmpty(Profile.FirstName))
                    {
                        // We must set up a profile
                        LabelWelcome.Text = "Welcome! Please set up your profile now.";
                        // The new profile is stored at once with every text field set to
                        // String.Empty, so later requests find a stored profile and take only the
                        // unfinished-profile path.
                        if (Profile == null)
                        {
                            // We must create a profile
                            Profile = new Profile();
                            // LiveUserId ties the stored profile to the Live id it was created
                            // under.
                            Profile.LiveUserId = UserId;
                            Profile.LastName = String.Empty;
                            Profile.FirstName = String.Empty;
                            Profile.TagLine = String.Empty;
                            Profile.Gender = String.Empty;
                            Profile.Birthday = String.Empty;
                            Profile.Email = String.Empty;
                            accountStorage.StoreProfile(Profile);
                        }

                        // Display the profile for edit
                        panelTimeline.Visible = false;
                        // Only the profile panel is shown here; its text boxes are not filled on
                        // this path, so a new user starts with an empty form.
                        panelProfile.Visible = true;
                        panelContent.Visible = false;
                    }
                    else
                    {
                        if (!ViewingAnotherUser)
                        {
                            // View self
                            ViewProfile = Profile;
                        }
                        else
                        {
                            // View other user
                            AccountStorage aStorage = new AccountStorage(ViewUserId);
                            // Another user's profile is read through a separate AccountStorage
                            // built for ViewUserId. A missing profile becomes an empty Profile, so
                            // the timeline and calendar render with no items rather than failing
                            // on null.
                            ViewProfile = aStorage.RetrieveProfile();
                            if (ViewProfile == null) ViewProfile = new Profile();
                        }

                        // OK, we have a valid profile to view
                        ComputeTargetFromTicks();

                        // Sync the calendar control
                        if (Ticks != 0 && Target != -1)
                        {
                            // The calendar moves to the requested date only when an item was found
                            // at or after it. Setting TodaysDate also changes which cell
                            // MyCalendar_DayRender treats as today, so the gold highlight marks
                            // the viewed date.
                            MyCalendar.TodaysDate = new DateTime(Ticks);
                            MyCalendar.SelectedDate = new DateTime(Ticks);
                        }

                        if (LogInfo) RoleManager.WriteToLog("Information", "Page_Load: Use profile retrieved, name = " + Profile.FirstName + " " + Profile.LastName);
                        // The act switch runs only on a first request, not on a postback; on
                        // postback the panels keep their view state, and the clicked button's
                        // handler does the work after this method returns.
                        if (!Page.IsPostBack)
                        {
                            // Welcome
                            if (ViewingAnotherUser) LabelWelcome.Text = HttpUtility.HtmlEncode(ViewProfile.FirstName + " " + ViewProfile.LastName);
                            else LabelWelcome.Text = "Welcome, " + HttpUtility.HtmlEncode(Profile.FirstName);

                            // What's the action?
                            PageAction = Request.QueryString["act"];
                            // PageAction comes straight from the act query parameter; any value
                            // not listed below, including none, falls to the default timeline
                            // view.
                            switch (PageAction)
                            {
                                // The form is filled from the signed-in user's Profile, never from
                                // ViewProfile, so act=profile always edits one's own profile even
                                // when a view parameter is present.
                                case "profile":
                                    // Edit profile
                                    if (LogInfo) RoleManager.WriteToLog("Information", "Page_Load: Act=profile");
                                    linkPostContent.Visible = false;
                                    linkEditProfile.Visible = false;
                                    panelTimeline.Visible = false;
                                    panelProfile.Visible = true;
                                    panelContent.Visible = false;
                                    textBoxFirstName.Text = Profile.FirstName;
                                    textBoxLastName.Text = Profile.LastName;
                                    textBoxTagLine.Text = Profile.TagLine;
                                    textBoxGender.Text = Profile.Gender;
                                    textBoxBirthday.Text = Profile.Birthday;
                                    textBoxEmail.Text = Profile.Email;
                                    break;

                                // Shows the content form empty for a new post;
                                // ButtonSaveContent_Click later sees act=content in the query and
                                // therefore appends the item instead of replacing one.
                                case "content":
                                    // Display content (source for content is a different page)
                                    if (LogInfo) RoleManager.WriteToLog("Information", "Page_Load: Act=content");
                                    linkPostContent.Visible = false;
                                    linkEditProfile.Visible = false;
                                    linkPostContent.Text = "Post New Content";
                                    panelTimeline.Visible = false;
                                    panelProfile.Visible = false;
                                    panelContent.Visible = true;
                                    break;

                                case "edit":
                                    // Edit content (source for content is a different page)
                                    if (LogInfo) RoleManager.WriteToLog("Information", "Page_Load: Act=edit");
                                    linkPostContent.Visible = false;
                                    linkEditProfile.Visible = false;
                                    panelTimeline.Visible = false;
                                    panelProfile.Visible = false;
                                    panelContent.Visible = true;

                                    // The item being edited is the one at Target, that is, the
                                    // first item at or after the ticks in the link; when there is
                                    // none the form falls back to a new post dated on the
                                    // requested day.
                                    Item item = GetCenterItem();
                                    if (item == null)
                                    {
                                        linkPostContent.Text = "Post New Content";
                                        if (Ticks == 0)
                                        {
                                            DatePickerContent.txtDate.Text = DateTime.Today.ToShortDateString();
                                        }
                                        else
                                        {
                                            DatePickerContent.txtDate.Text = new DateTime(Ticks).ToShortDateString();
                                        }
                                    }
                                    else
                                    {
                                        linkPostContent.Text = "Edit Content";
                                        // The stored Date text is put back unchanged, so the date
                                        // picker shows it in whatever format it was saved in.
                                        DatePickerContent.txtDate.Text = item.Date;
                                        textBoxContentTitle.Text = item.Title;
                                        textBoxNote.Text = item.Note;
                                        textBoxImageLink.Text = item.ImageLink;
                                        textBoxAudioLink.Text = item.AudioLink;
                                        textBoxVideoLink.Text = item.VideoLink;
                                        textBoxPageLink.Text = item.PageLink;
                                        textBoxContentType.Text = item.ItemType;
                                    }
                                    break;

                                case "remove":
                                    // Remove item
                                    if (LogInfo) RoleManager.WriteToLog("Information", "Page_Load: act=remove, ticks=" + Ticks.ToString());
                                    // Removes the first item whose Ticks equal the requested ticks
                                    // exactly and stores the profile; the loop breaks right after
                                    // Remove, so the changed list is not enumerated further. Other
                                    // items with the same ticks stay, and when nothing matches
                                    // nothing is stored.
                                    if (Profile.Items != null && Profile.Items.Count >= 0)
                                    {
                                        foreach (Item itemDelete in Profile.Items)
                                        {
                                            if (itemDelete.Ticks == Ticks)
                                            {
                                                Profile.Items.Remove(itemDelete);
                                                accountStorage.StoreProfile(Profile);
                                                break;
                                            }
                                        }
                                    }
                                    // Whether or not an item matched, the browser is sent back to
                                    // the default timeline view.
                                    Response.Redirect("Default.aspx");
                                    break;

                                case "memberlist":
                                    // Show available members
                                    panelTimeline.Visible = false;
                                    panelProfile.Visible = false;
                                    panelContent.Visible = false;
                                    panelMemberList.Visible = true;

                                    // The member list is rendered as a raw HTML table: names and
                                    // tag lines are HTML-encoded, and other members' ids are
                                    // URL-encoded and then attribute-encoded into a view link.
                                    StringBuilder sb = new StringBuilder();
                                    sb.AppendLine("<table border=\"0\" cellspacing=\"0\" cellpadding=\"2\">");
                                    MemberList memberList = accountStorage.RetrieveMemberList();
                                    // A missing member list or member dictionary yields an empty
                                    // table rather than an error.
                                    if (memberList != null && memberList.Members != null)
                                    {
                                        foreach (KeyValuePair<string, Member> kvp in memberList.Members)
                                        {
                                            Member member = kvp.Value;
                                            // The signed-in user's own row links to the plain page
                                            // instead of a view link and is marked (you).
                                            if (member.LiveUserId.Equals(UserId))
                                            {
                                                sb.AppendLine("<tr><td><a href=\"Default.aspx\">" + HttpUtility.HtmlEncode(member.LastName + ", " + member.FirstName) + " (you)</a></td>");
                                            }
                                            else
                                            {
                                                sb.AppendLine("<tr><td><a href=\"Default.aspx?view=" + HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(member.LiveUserId)) + "\">" + HttpUtility.HtmlEncode(member.LastName + ", " + member.FirstName) + "</a></td>");
                                            }
                                            sb.AppendLine("<td>&nbsp;</td><td>" + HttpUtility.HtmlEncode(member.TagLine) + "</td></tr>");
                                        }
                                    }
                                    sb.AppendLine("</table>");
                                    labelMemberList.Text = sb.ToString();
                                    break;

                                default:
                                    if (LogInfo) RoleManager.WriteToLog("Information", "Page_Load: Act=default");
                                    linkPostContent.Visible = true;
                                    linkEditProfile.Visible = true;
                                    panelTimeline.Visible = true;
                                    panelProfile.Visible = false;
                                    panelContent.Visible = false;
                                    ShowItems();
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception type and message go to the Error log; the stack trace is
                // logged separately at Verbose level.
                if (LogError) RoleManager.WriteToLog("Error", "Page_Load: Exception type=" + ex.GetType().Name + " msg=" + ex.Message);
                if (LogVerbose) RoleManager.WriteToLog("Verbose", "Page_Load: Exception detail stack=" + ex.StackTrace);
                LabelDebug.Text = "EXCEPTION " + HttpUtility.HtmlEncode(ex.ToString());
            }
            if (LogVerbose) RoleManager.WriteToLog("Verbose", "Page_Load: Exiting");
        }

        /// <summary>
        /// Builds the timeline strip. Each of the left, center and right slots gets an arrow image
        /// and a content label, and the arrow links to that item's ticks when the slot has an item.
        /// labelTimeline receives the three images joined in left, center, right order.
        /// </summary>
        private void ShowItems()
        {
            String left;
            String center;
            String right;

            // Center item
            Item item = GetCenterItem();
            if (item == null)
            {
                center = "<img src=\"images/timeline_center.png\" alt=\"timeline center\"/>";
                // With no center item the slot shows a TODAY placeholder with a Post link,
                // whatever date was requested.
                labelCenterItemContent.Text = "<h2>TODAY<br/><div class=\"hr-yellow\"> </div><p class=\"more\"><a href=\"Default.aspx?act=content\">Post</a></h2>";
            }
            else
            {
                if (ViewingAnotherUser)
                {
                    // When viewing another user the arrow link also carries the view parameter, so
                    // clicking it keeps that user's timeline and moves to the item's ticks; the id
                    // is URL-encoded and then attribute-encoded for the href.
                    center = "<a href=\"default.aspx?ticks="+item.Ticks.ToString()+"&view="+HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(ViewUserId))+"\"><img src=\"images/timeline_center.png\" alt=\"timeline center\"/></a>";
                }
                else center = "<a href=\"default.aspx?ticks="+item.Ticks.ToString()+"\"><img src=\"images/timeline_center.png\" alt=\"timeline center\"/></a>";
                // Only the center slot uses the large layout, which means a bigger thumbnail and
                // more padding lines.
                labelCenterItemContent.Text = ItemContentMarkup(item, true);
            }

            // Left item
            item = GetLeftItem();
            if (item == null)
            {
                left = "<img src=\"images/timeline_left.png\" alt=\"timeline left\"/>";
                // The empty left slot's Post link passes today's ticks, while the empty center and
                // right slots link without ticks, which Page_Load also maps to today.
                labelLeftItemContent.Text = "<h2>No previous items<br/><div class=\"hr-yellow\"> </div><p class=\"more\"><a href=\"Default.aspx?act=content&ticks="+DateTime.Today.Ticks+"\">Post</a></h2>";
            }
            else
            {
                if (ViewingAnotherUser)
                {
                    left = "<a href=\"default.aspx?ticks=" + item.Ticks.ToString() + "&view=" + HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(ViewUserId)) + "\"><img src=\"images/timeline_left.png\" alt=\"timeline left\"/></a>";
                }
                else left = "<a href=\"default.aspx?ticks=" + item.Ticks.ToString() + "\"><img src=\"images/timeline_left.png\" alt=\"timeline left\"/></a>";
                labelLeftItemContent.Text = ItemContentMarkup(item, false);
            }

            // Right item
            item = GetRightItem();
            if (item == null)
            {
                right = "<img src=\"images/timeline_right.png\" alt=\"timeline right\"/>";
                labelRightItemContent.Text = "<h2>No future items<br/><div class=\"hr-yellow\"> </div><p class=\"more\"><a href=\"Default.aspx?act=content\">Post</a></h2>";
            }
            else
            {
                if (ViewingAnotherUser)
                {
                    right = "<a href=\"default.aspx?ticks=" + item.Ticks.ToString() + "&view=" + HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(ViewUserId)) + "\"><img src=\"images/timeline_right.png\" alt=\"timeline right\"/></a>";
                }
                else right = "<a href=\"default.aspx?ticks=" + item.Ticks.ToString() + "\"><img src=\"images/timeline_right.png\" alt=\"timeline right\"/></a>"; 
                labelRightItemContent.Text = ItemContentMarkup(item, false);
            }

            labelTimeline.Text = left + center + right;
        }

        /// <summary>
        /// Produces the HTML for one timeline slot: a date heading and title, an optional note, an
        /// optional thumbnail, a Media section listing each link that is present, padding lines,
        /// and Post, Edit and Remove links for the owner. Text fields are HTML-encoded and every
        /// link goes through LinkUrl.
        /// </summary>
        private String ItemContentMarkup(Item item, bool large)
        {
            StringBuilder sb = new StringBuilder();
            if (item == null)
            {
                sb.AppendLine("<div class=\"hr-yellow\"> </div>");
                sb.AppendLine("<p class=\"more\"><a href=\"Default.aspx?act=content\">Post</a></p>");
            }
            else
            {
                sb.AppendLine("<p>");
                sb.AppendLine("<h2>" + HttpUtility.HtmlEncode(ItemDateText(item)) + "<br/>");
                sb.AppendLine(HttpUtility.HtmlEncode(item.Title) + "</h2>");
                sb.AppendLine("<div class=\"hr-yellow\"> </div>");
                sb.AppendLine("<h3>" + HttpUtility.HtmlEncode(item.Title) + "</h3>");
                // The note is HTML-encoded, so markup typed into it appears as literal text.
                if (!String.IsNullOrEmpty(item.Note)) sb.AppendLine(HttpUtility.HtmlEncode(item.Note) + "</br><br/>");

                int mediaCount = 0;

                // Image
                bool isImage = false;
                // A thumbnail is shown only when the image link ends with .jpg, .png or .gif.
                // EndsWith is case-sensitive here, so .JPG does not count; such a link then
                // appears only under Media, labelled Pictures.
                if (!String.IsNullOrEmpty(item.ImageLink))
                {
                    // Try to guess types based on file extensions
                    if (item.ImageLink.EndsWith(".jpg") | item.ImageLink.EndsWith(".png") | item.ImageLink.EndsWith(".gif"))
                    {
                        isImage = true;
                        // Large slots get a 150x118 thumbnail and small ones 99x78; both open the
                        // full link in the window named lifetracksimage, which later image clicks
                        // reuse.
                        if (large) sb.AppendLine("<h3><a href=\"" + LinkUrl(item.ImageLink) + "\" target=\"lifetracksimage\"><img src=\"" + LinkUrl(item.ImageLink) + "\" width=\"150\" height=\"118\" alt=\"Picture\" class=\"right\" /></a></h3>");
                        else sb.AppendLine("<h3><a href=\"" + LinkUrl(item.ImageLink) + "\" target=\"lifetracksimage\"><img src=\"" + LinkUrl(item.ImageLink) + "\" width=\"99\" height=\"78\" alt=\"Picture\" class=\"right\" /></a></h3>");
                    }
                }

                // Image
                if (!String.IsNullOrEmpty(item.ImageLink))
                {
                    // mediaCount makes the Media heading appear once, before the first link
                    // present, and counts the links for the padding below; links are listed in the
                    // order image, video, audio, page.
                    if (mediaCount == 0) sb.AppendLine("<h3>Media</h3>");
                    mediaCount++;
                    if (isImage) sb.AppendLine("<h3><a href=\"" + LinkUrl(item.ImageLink) + "\" target=\"lifetracksimage\">Picture</a></h3>");
                    else sb.AppendLine("<h3><a href=\"" + LinkUrl(item.ImageLink) + "\" target=\"lifetracksimage\">Pictures</a></h3>");
                }

                // Video
                if (!String.IsNullOrEmpty(item.VideoLink))
                {
                    if (mediaCount == 0) sb.AppendLine("<h3>Media</h3>");
                    mediaCount++;
                    sb.AppendLine("<h3><a href=\"" + LinkUrl(item.VideoLink) + "\" target=\"lifetracksvideo\">Video</a></h3>");
                }

                // Audio
                if (!String.IsNullOrEmpty(item.AudioLink))
                {
                    if (mediaCount == 0) sb.AppendLine("<h3>Media</h3>");
                    mediaCount++;
                    sb.AppendLine("<h3><a href=\"" + LinkUrl(item.AudioLink) + "\" target=\"lifetracksaudio\">Audio</a></h3>");
                }

                // Page
                if (!String.IsNullOrEmpty(item.PageLink))
                {
                    if (mediaCount == 0) sb.AppendLine("<h3>Media</h3>");
                    mediaCount++;
                    sb.AppendLine("<h3><a href=\"" + LinkUrl(item.PageLink) + "\" target=\"lifetrackspage\">Page</a></h3>");
                }

                if (isImage)
                {
                    // This works like magic to keep the frame around the image
                    int modval = large ? 9 : 6;
                    // Padding is added only when a thumbnail was drawn: line breaks fill from
                    // mediaCount up to 9 in a large slot or 6 in a small one. For example, an
                    // image plus a video in the center slot gives mediaCount 2 and 7 extra breaks.
                    for (int i = mediaCount; i < modval; i++) sb.AppendLine("<br/>");
                }

                sb.AppendLine("</p>");
                sb.AppendLine("<div class=\"hr-yellow\"> </div>");

                // Post, Edit and Remove appear only on one's own timeline; Edit and Remove name
                // the item by its exact Ticks, which Page_Load compares against the stored items.
                if (!ViewingAnotherUser)
                {
                    sb.AppendLine("<p class=\"more\"><a href=\"Default.aspx?act=content\">Post</a>&nbsp;&nbsp;");
                    sb.AppendLine("<a href=\"Default.aspx?act=edit&ticks=" + item.Ticks.ToString() + "\">Edit</a>&nbsp;&nbsp;");
                    sb.AppendLine("<a href=\"Default.aspx?act=remove&ticks=" + item.Ticks.ToString() + "\">Remove</a></p>");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the link attribute-encoded, or # instead. An absolute URI passes only with the
        /// http or https scheme. A string that fails absolute parsing is still turned into # when a
        /// colon comes before the first /, ? or #, since that colon would read as a scheme;
        /// pics/a:b.jpg stays a relative link because its colon comes after the slash.
        /// </summary>
        private static String LinkUrl(String link)
        {
            Uri uri;
            if (Uri.TryCreate(link, UriKind.Absolute, out uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) return HttpUtility.HtmlAttributeEncode(link);
                return "#";
            }
            int colon = link.IndexOf(':');
            int pathStart = link.IndexOfAny(new char[] { '/', '?', '#' });
            if (colon >= 0 && (pathStart < 0 || colon < pathStart)) return "#";
            return HttpUtility.HtmlAttributeEncode(link);
        }
        
        /// <summary>
        /// Labels an item TODAY, YESTERDAY or TOMORROW only when its Ticks equal exactly the
        /// midnight of that day, which is what date-only text parsed in ButtonSaveContent_Click
        /// produces; in every other case the stored Date text is shown.
        /// </summary>
        private String ItemDateText(Item item)
        {
            DateTime today = DateTime.Today;
            DateTime yesterday = DateTime.Today.AddDays(-1);
            DateTime tomorrow = DateTime.Today.AddDays(1);

            if (item == null) return String.Empty;
            else if (item.Ticks == today.Ticks) return "TODAY";
            else if (item.Ticks == yesterday.Ticks) return "YESTERDAY";
            else if (item.Ticks == tomorrow.Ticks) return "TOMORROW";
            else return item.Date;
        }

        /// <summary>
        /// Returns the item before Target. For example, with five items Target 3 gives index 2,
        /// Target 0 gives null and Target -1 gives index 4.
        /// </summary>
        private Item GetLeftItem()
        {
            if (ViewProfile == null ||
                ViewProfile.Items == null ||
                ViewProfile.Items.Count == 0) return null;
            else
            {
                // Target -1 here means every item is before Ticks, so the last one is the previous
                if (Target == -1) return ViewProfile.Items[ViewProfile.Items.Count - 1];
                if (Target > 0) return ViewProfile.Items[Target - 1];
                else return null;
            }
        }

        /// <summary>
        /// The center item is the one at Target; Target -1 or an empty list means there is none.
        /// Target is taken to be a valid index, as ComputeTargetFromTicks sets it for the current
        /// ViewProfile.
        /// </summary>
        private Item GetCenterItem()
        {
            if (Target == -1 ||
                ViewProfile == null ||
                ViewProfile.Items == null ||
                ViewProfile.Items.Count == 0) return null;
            else
            {
                return ViewProfile.Items[Target];
            }
        }

        /// <summary>
        /// Returns the item after Target, or null when Target is -1 or the last index. For example,
        /// with five items Target 4 gives null and Target 1 gives index 2.
        /// </summary>
        private Item GetRightItem()
        {
            if (Target == -1 ||
                ViewProfile == null ||
                ViewProfile.Items == null ||
                ViewProfile.Items.Count == 0) return null;
            else
            {
                if (Target + 1 < ViewProfile.Items.Count) return ViewProfile.Items[Target+1];
                else return null;
            }
        }

        /// <summary>
        /// Button event handler: save profile field data
        /// </summary>
        /// <param name="sender">a reference to the object which is calling this method</param>
        /// <param name="e">a reference to the event arguments (not used)</param>
        public void ButtonSaveProfile_Click(Object sender, EventArgs e)
        {
            // These guards rebuild what Page_Load left unset for this postback: the cookie is read
            // again only if none was found, storage is created for UserId, and a missing profile
            // is replaced by a new empty one.
            if (loginCookie == null) GetLoginCookie();
            if (accountStorage == null) accountStorage = new AccountStorage(UserId);
            if (Profile == null) Profile = new Profile();
            // Every field is overwritten from its text box, so a blank box stores an empty string;
            // items already in Profile are kept because the same object is stored back.
            Profile.LiveUserId = UserId;
            Profile.FirstName = textBoxFirstName.Text;
            Profile.LastName = textBoxLastName.Text;
            Profile.TagLine = textBoxTagLine.Text;
            Profile.Gender = textBoxGender.Text;
            Profile.Birthday = textBoxBirthday.Text;
            Profile.Email = textBoxEmail.Text;
            accountStorage.StoreProfile(Profile);

            // Make sure it's in the member list
            MemberList memberList = null;
            // An XmlException while reading the member list is swallowed and the finally block
            // substitutes an empty list, so the list stored below then holds only this member;
            // other exceptions propagate.
            try { memberList = accountStorage.RetrieveMemberList(); }
            catch (XmlException)
            {
            }
            finally
            {
                if (memberList == null) memberList = new MemberList();
                if (memberList.Members == null) memberList.Members = new Dictionary<string, Member>();
            }
            // The member entry copies name, tag line and email but not gender or birthday. It is
            // keyed by UserId, so saving again updates the existing entry instead of adding a
            // duplicate.
            Member member = new Member();
            member.LiveUserId = UserId;
            member.LastName = Profile.LastName;
            member.FirstName = Profile.FirstName;
            member.TagLine = Profile.TagLine;
            member.Email = Profile.Email;
            if (memberList.Members.ContainsKey(UserId)) memberList.Members[UserId] = member;
            else memberList.Members.Add(UserId, member);
            accountStorage.StoreMemberList(memberList);

            // Redirecting after the save turns the postback into a fresh request, so Page_Load
            // finds the completed profile and shows the timeline.
            Response.Redirect("default.aspx");
        }

        /// <summary>
        /// Button event handler: cancel editing profile field-by-field
        /// </summary>
        /// <param name="sender">a reference to the object which is calling this method</param>
        /// <param name="e">a reference to the event arguments (not used)</param>
        public void ButtonCancelProfile_Click(Object sender, EventArgs e)
        {
            // Cancel discards the form by reloading the page; nothing has been stored.
            Response.Redirect("default.aspx");
        }

        /// <summary>
        /// Button event handler: save content field data
        /// </summary>
        /// <param name="sender">a reference to the object which is calling this method</param>
        /// <param name="e">a reference to the event arguments (not used)</param>
        public void ButtonSaveContent_Click(Object sender, EventArgs e)
        {
            // The same guards as in the profile handler, plus an item list to which the new item
            // can be added.
            if (loginCookie == null) GetLoginCookie();
            if (accountStorage == null) accountStorage = new AccountStorage(UserId);
            if (Profile == null) Profile = new Profile();
            if (Profile.Items == null) Profile.Items = new List<Item>();

            try
            {
                Item item = new Item();
                try
                {
                    item.Date = DatePickerContent.txtDate.Text;
                    // Convert.ToDateTime parses with the current culture, and a date-only entry
                    // yields midnight ticks, which match the day ticks checked in
                    // MyCalendar_DayRender and ItemDateText. If parsing throws, the ticks fall
                    // back to today's midnight and an empty text becomes today's short date.
                    item.Ticks = Convert.ToDateTime(item.Date).Ticks;
                }
                catch (Exception)
                {
                    if (String.IsNullOrEmpty(item.Date)) item.Date = DateTime.Today.ToShortDateString();
                    item.Ticks = DateTime.Today.Ticks;
                }
                // Target is recomputed from the page's Ticks (the ticks query value or today), not
                // from the new item's date, and against the ViewProfile that Page_Load set for
                // this postback.
                ComputeTargetFromTicks();

                item.Title = textBoxContentTitle.Text;
                item.Note = textBoxNote.Text;
                item.ItemType = textBoxContentType.Text;
                item.ImageLink = textBoxImageLink.Text;
                item.AudioLink = textBoxAudioLink.Text;
                item.VideoLink = textBoxVideoLink.Text;
                item.PageLink = textBoxPageLink.Text;

                if (Profile.Items == null) Profile.Items = new List<Item>();
                // The item at Target is replaced only when the request came from an act=edit link
                // and Target points at an item; in every other case the item is appended to the
                // end of the list.
                if (Request.QueryString["act"] != "edit" || Target == -1 || Profile.Items.Count == 0) Profile.Items.Add(item);
                else Profile.Items[Target] = item;
                accountStorage.StoreProfile(Profile);

                // After saving, the browser returns to the timeline at the same ticks the form was
                // opened with.
                Response.Redirect("default.aspx?ticks=" + Ticks.ToString());
            }
            catch (Exception ex)
            {
                // Any failure while building or storing the item shows the exception text,
                // HTML-encoded, in the welcome label.
                LabelWelcome.Text = HttpUtility.HtmlEncode(ex.ToString());
            }
        }

        /// <summary>
        /// Button event handler: cancel editing content field-by-field
        /// </summary>
        /// <param name="sender">a reference to the object which is calling this method</param>
        /// <param name="e">a reference to the event arguments (not used)</param>
        public void ButtonCancelContent_Click(Object sender, EventArgs e)
        {
            Response.Redirect("default.aspx");
        }

        /// <summary>
        /// Get the login cookie if there is one
        /// </summary>
        private void GetLoginCookie()
        {
            // Use fixed cookie from the login process
            HttpRequest request = HttpContext.Current.Request;
            loginCookie = request.Cookies[LoginCookie];

            if (loginCookie != null)
            {
                if (LogVerbose) RoleManager.WriteToLog("Verbose", "Page_Load: Login cookie present");
                string webAuthToken = loginCookie.Value;
                if (!String.IsNullOrEmpty(webAuthToken))
                {
                    // ProcessToken turns the token into a user or null; only a non-null user sets
                    // UserId, so a token that yields no user leaves the visitor signed out for
                    // this request.
                    WindowsLiveLogin.User user = wll.ProcessToken(webAuthToken);
                    if (user != null)
                    {
                        UserId = user.Id;
                        if (LogInfo) RoleManager.WriteToLog("Information", "Page_Load: User id = " + user.Id);
                    }
                }
            }
            else
            {
                if (LogVerbose) RoleManager.WriteToLog("Verbose", "Page_Load: Login cookie not present");
            }
        }

        /// <summary>
        /// Colours calendar cells. The cell the calendar treats as today gets gold; Page_Load moves
        /// that to the viewed date when it found an item. Any other day whose midnight ticks equal
        /// some item's Ticks gets orange, and each cell scans the whole item list to find out.
        /// </summary>
        public void MyCalendar_DayRender(Object sender, DayRenderEventArgs e)
        {
            if (e.Day.IsToday)
            {
                Style today = new Style();
                today.BackColor = System.Drawing.Color.Gold;
                today.ForeColor = System.Drawing.Color.Black;
                e.Cell.ApplyStyle(today);
            }
            else
            {
                long ticks = e.Day.Date.Ticks;
                if (ViewProfile != null && ViewProfile.Items != null && ViewProfile.Items.Count > 0)
                {
                    foreach (Item item in ViewProfile.Items)
                    {
                        if (item.Ticks == ticks)
                        {
                            Style hasItem = new Style();
                            hasItem.BackColor = System.Drawing.Color.Orange;
                            hasItem.ForeColor = System.Drawing.Color.Black;
                            e.Cell.ApplyStyle(hasItem);
                            break;
                        }
                    }
                }
            }
        }

        // Event handler when the calendar date changes
        public void MyCalendar_SelectionChanged(Object sender, EventArgs e)
        {
            // Selecting a day reloads the page with that day's midnight ticks, so the timeline
            // centers on the first item at or after that day.
            Response.Redirect("Default.aspx?ticks=" + MyCalendar.SelectedDate.Ticks.ToString());
        }

        /// <summary>
        /// Sets Target to the index of the first item, in list order, whose Ticks are at or after
        /// Ticks, or to -1 if there is none. For example, items with ticks 100, 200 and 300 and
        /// Ticks 150 give Target 1, while Ticks 350 gives -1, which GetLeftItem reads as the last
        /// item. ViewProfile must be non-null.
        /// </summary>
        private void ComputeTargetFromTicks()
        {
            Target = -1;
            if (ViewProfile.Items != null && ViewProfile.Items.Count > 0)
            {
                int i = 0;
                foreach (Item item in ViewProfile.Items)
                {
                    if (item.Ticks >= Ticks)
                    {
                        Target = i;
                        break;
                    }
                    i++;
                }
            }
        }
    }
}
