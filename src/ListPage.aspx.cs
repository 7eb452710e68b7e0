/*
 * Lets a user manage one of three member lists kept in their profile (friends, family or group),
 * chosen by the master page's action. On the first request it fills one list box with every
 * registered member except the user, sorted by name, and another with the members already in the
 * chosen profile list. Each list item stores the member's XML as its value, so the click handlers
 * can rebuild a Member from the selection. The label text written on that first load is the shared
 * state that tells the add and remove handlers which profile list to change. Every change stores
 * the whole profile through accountStorage, and any exception is shown in the master page's
 * LabelDebug label.
 */
namespace LifeTracks_WebRole
{
    using System;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    public class ListPage : System.Web.UI.Page
    {
        /// <summary>
        /// Set in Page_Load, which ASP.NET runs before button click events, so the handlers below
        /// can rely on it.
        /// </summary>
        private LifeTracks master; // Refers back to the Master page

        protected Panel panelLists;

        /// <summary>
        /// Shows whichever profile list is selected (friend, family or group), not only friends.
        /// Its order matches that profile list, and the remove handler relies on this.
        /// </summary>
        protected ListBox listBoxFriends;
        protected Button buttonViewFriend;
        protected Button buttonRemoveFriend;
        /// <summary>
        /// Besides being a heading, its text ("Friend List", "Family List" or "Group List") is read
        /// by the add and remove handlers to pick the profile list.
        /// </summary>
        protected Label labelList;

        /// <summary>
        /// Holds every registered member except the current user, as candidates to add.
        /// </summary>
        protected ListBox listBoxMembers;
        protected Button buttonAddFriend;

        /// <summary>
        /// Called when the ASP.NET page loads
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            master = (LifeTracks)Master; // Make a reference to the LifeTracks Master page

            // The master's "linkPostContent" link is hidden on each of the three list views.
            HyperLink post = (HyperLink)Master.FindControl("linkPostContent");

            // Lists are built only on the first request, and the handlers then act on the items
            // and label text present at postback.
            if (this.Page.IsPostBack == false)
            {
                MemberList memberList = null;
                switch (master.PageAction)
                {
                    // For example, action "friendlist" sets the label to "Friend List", so a later
                    // add goes to Profile.FriendList.
                    case "friendlist":
                        post.Visible = false;
                        panelLists.Visible = true;
                        labelList.Text = "Friend List";

                        // The full set of registered members is read from storage each time a list
                        // view is first loaded.
                        memberList = master.accountStorage.RetrieveMemberList();
                        if (memberList != null && memberList.Members != null)
                        {
                            List<Member> sortedMemberList = memberList.SortedMembersList;
                            foreach (Member member in sortedMemberList)
                            {
                                // Leaves the current user out, so a user cannot pick themselves.
                                if (!member.LiveUserId.Equals(master.UserId))
                                    listBoxMembers.Items.Add(new ListItem(member.ToString(), member.ToXml()));
                            }
                        }

                        if (master.Profile != null && master.Profile.FriendList != null)
                        {
                            foreach (Member member in master.Profile.FriendList)
                            {
                                // The XML value lets the remove handler match the entry by
                                // LiveUserId or Email.
                                listBoxFriends.Items.Add(new ListItem(member.ToString(), member.ToXml()));
                            }
                        }

                        break;
                    // Same steps as the friend list, with a different label and with
                    // Profile.FamilyList as the source.
                    case "familylist":
                        post.Visible = false;
                        panelLists.Visible = true;
                        labelList.Text = "Family List";

                        memberList = master.accountStorage.RetrieveMemberList();
                        if (memberList != null && memberList.Members != null)
                        {
                            List<Member> sortedMemberList = memberList.SortedMembersList;
                            foreach (Member member in sortedMemberList)
                            {
                                if (!member.LiveUserId.Equals(master.UserId))
                                    listBoxMembers.Items.Add(new ListItem(member.ToString(), member.ToXml()));
                            }
                        }

                        if (master.Profile != null && master.Profile.FamilyList != null)
                        {
                            foreach (Member member in master.Profile.FamilyList)
                            {
                                listBoxFriends.Items.Add(new ListItem(member.ToString(), member.ToXml()));
                            }
                        }

                        break;
                    // Same steps again, with Profile.GroupList as the source.
                    case "grouplist":
                        post.Visible = false;
                        panelLists.Visible = true;
                        labelList.Text = "Group List";

                        memberList = master.accountStorage.RetrieveMemberList();
                        if (memberList != null && memberList.Members != null)
                        {
                            List<Member> sortedMemberList = memberList.SortedMembersList;
                            foreach (Member member in sortedMemberList)
                            {
                                if (!member.LiveUserId.Equals(master.UserId))
                                    listBoxMembers.Items.Add(new ListItem(member.ToString(), member.ToXml()));
                            }
                        }

                        if (master.Profile != null && master.Profile.GroupList != null)
                        {
                            foreach (Member member in master.Profile.GroupList)
                            {
                                listBoxFriends.Items.Add(new ListItem(member.ToString(), member.ToXml()));
                            }
                        }

                        break;
                    // Any other action leaves this page for Default.aspx.
                    default:
                        Response.Redirect("Default.aspx");
                        break;
                }
            }

        }

        /// <summary>
        /// Adds the selected registered member to the profile list named by labelList, stores the
        /// profile, and appends the member to the visible list.
        /// </summary>
        public void ButtonAddFriend_Click(object sender, EventArgs e)
        {
            // With nothing selected there is nothing to add.
            if (listBoxMembers.SelectedIndex == -1) return;

            // These guards create any missing login cookie, storage object, profile or list, so
            // the Add calls below never run against null.
            if (master.loginCookie == null) master.GetLoginCookie();
            if (master.accountStorage == null) master.accountStorage = new AccountStorage(master.UserId);
            if (master.Profile == null) master.Profile = new Profile();
            if (master.Profile.FriendList == null) master.Profile.FriendList = new List<Member>();
            if (master.Profile.FamilyList == null) master.Profile.FamilyList = new List<Member>();
            if (master.Profile.GroupList == null) master.Profile.GroupList = new List<Member>();

            // Maps the label to 0, 1 or 2. Unknown label text leaves the starting 0, so the friend
            // list is used.
            int selectedList = 0;
            switch (labelList.Text)
            {
                case "Friend List":
                    selectedList = 0;
                    break;
                case "Family List":
                    selectedList = 1;
                    break;
                case "Group List":
                    selectedList = 2;
                    break;
                default:
                    break;
            }

            try
            {
                // Only the LiveUserId is taken from the posted XML. The member saved in storage is
                // looked up by that id, so the stored data is what gets added.
                Member member = FindRegisteredMember(new Member(listBoxMembers.SelectedValue).LiveUserId);
                // An empty id, the current user's own id or an id not in storage gives null, and
                // then nothing changes.
                if (member == null) return;
                switch(selectedList)
                {
                    case 0:
                        master.Profile.FriendList.Add(member);
                        break;
                    case 1:
                        master.Profile.FamilyList.Add(member);
                        break;
                    case 2:
                        master.Profile.GroupList.Add(member);
                        break;
                    default:
                        break;
                }
                // The profile is stored before the list box is updated. Both the list and the list
                // box append at the end, so their indexes stay aligned.
                master.accountStorage.StoreProfile(master.Profile);
                listBoxFriends.Items.Add(new ListItem(member.ToString(), member.ToXml()));
            }
            catch (Exception error)
            {
                // Errors are not rethrown; the full exception text is written into the master
                // page's debug label.
                Label debug = (Label)Master.FindControl("LabelDebug");
                debug.Text = "EXCEPTION " + error.ToString();
            }
        }

        /// <summary>
        /// Searches all stored members for one whose LiveUserId equals the given id and is not the
        /// current user's id. It returns the first match, or null when the id is empty, storage has
        /// no members or nothing matches.
        /// </summary>
        private Member FindRegisteredMember(string liveUserId)
        {
            if (string.IsNullOrEmpty(liveUserId)) return null;

            MemberList memberList = master.accountStorage.RetrieveMemberList();
            if (memberList == null || memberList.Members == null) return null;

            foreach (Member registered in memberList.Members.Values)
            {
                // Null entries in the dictionary are skipped.
                if (registered != null && liveUserId.Equals(registered.LiveUserId) && !liveUserId.Equals(master.UserId))
                    return registered;
            }

            return null;
        }

        /// <summary>
        /// Opens the selected member's page by redirecting to default.aspx with their LiveUserId as
        /// the "view" value.
        /// </summary>
        public void ButtonViewFriend_Click(object sender, EventArgs e)
        {
            if (listBoxFriends.SelectedIndex == -1) return;

            if (master.loginCookie == null) master.GetLoginCookie();
            if (master.accountStorage == null) master.accountStorage = new AccountStorage(master.UserId);
            if (master.Profile == null) master.Profile = new Profile();
            if (master.Profile.FriendList == null) master.Profile.FriendList = new List<Member>();

            try
            {
                // The member is rebuilt from the XML stored as the item's value.
                Member member = new Member(listBoxFriends.SelectedValue);
                Response.Redirect("default.aspx?view=" + member.LiveUserId);
            }
            catch (Exception error)
            {
                Label debug = (Label)Master.FindControl("LabelDebug");
                debug.Text = "EXCEPTION " + error.ToString();
            }
        }

        /// <summary>
        /// Removes the first entry in the chosen list that matches the selection by LiveUserId or
        /// by a non-empty Email. Then saves and drops the same index from the list box.
        /// </summary>
        public void ButtonRemoveFriend_Click(object sender, EventArgs e)
        {
            if (listBoxFriends.SelectedIndex == -1) return;

            if (master.loginCookie == null) master.GetLoginCookie();
            if (master.accountStorage == null) master.accountStorage = new AccountStorage(master.UserId);
            if (master.Profile == null) master.Profile = new Profile();
            if (master.Profile.FriendList == null) master.Profile.FriendList = new List<Member>();

            // Same label-to-index mapping as in the add handler, with 0 as the fallback.
            int selectedList = 0;
            switch (labelList.Text)
            {
                case "Friend List":
                    selectedList = 0;
                    break;
                case "Family List":
                    selectedList = 1;
                    break;
                case "Group List":
                    selectedList = 2;
                    break;
                default:
                    break;
            }

            try
            {
                // Only LiveUserId and Email of this rebuilt member are used for matching.
                Member member = new Member(listBoxFriends.SelectedValue);
                switch(selectedList)
                {
                    case 0:
                        for (int i = 0; i < master.Profile.FriendList.Count; i++)
                        {
                            // && binds tighter than ||. An entry therefore matches on equal
                            // LiveUserId, or on equal Email when the selected Email is not empty.
                            // Two members with empty Emails and different ids do not match.
                            if (master.Profile.FriendList[i].LiveUserId == member.LiveUserId || 
                                master.Profile.FriendList[i].Email == member.Email && !String.IsNullOrEmpty(member.Email))
                            {
                                master.Profile.FriendList.RemoveAt(i);
                                master.accountStorage.StoreProfile(master.Profile);
                                // Removing the same index from the list box works only because its
                                // items were filled in the same order as the profile list.
                                listBoxFriends.Items.RemoveAt(i);
                                break;
                            }
                        }
                        break;
                    case 1:
                        for (int i = 0; i < master.Profile.FamilyList.Count; i++)
                        {
                            if (master.Profile.FamilyList[i].LiveUserId == member.LiveUserId ||
                                master.Profile.FamilyList[i].Email == member.Email && !String.IsNullOrEmpty(member.Email))
                            {
                                // Same removal for the family list, with the same index alignment.
                                master.Profile.FamilyList.RemoveAt(i);
                                master.accountStorage.StoreProfile(master.Profile);
                                listBoxFriends.Items.RemoveAt(i);
                                break;
                            }
                        }
                        break;
                    case 2:
                        for (int i = 0; i < master.Profile.GroupList.Count; i++)
                        {
                            if (master.Profile.GroupList[i].LiveUserId == member.LiveUserId ||
                                master.Profile.GroupList[i].Email == member.Email && !String.IsNullOrEmpty(member.Email))
                            {
                                // Same removal for the group list.
                                master.Profile.GroupList.RemoveAt(i);
                                master.accountStorage.StoreProfile(master.Profile);
                                listBoxFriends.Items.RemoveAt(i);
                                break;
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception error)
            {
                Label debug = (Label)Master.FindControl("LabelDebug");
                debug.Text = "EXCEPTION " + error.ToString();
            }
        }
    }
}
