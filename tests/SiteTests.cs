/*
 * Drives the web site through Browser sessions and checks both the HTML it returns and what
 * AccountStorage holds afterwards. A Browser is made with a user id, or with null for a signed-out
 * visitor, and each test asks Site.NewUserId for ids of its own while every test shares the one
 * Site fixture. Post takes the name of the button that is pressed, or null, and then pairs of
 * field name and value. SignUp goes through the real profile form. StoreItems writes items
 * straight into the stored profile, so the timeline tests can choose exact dates; Stored reads the
 * profile back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LifeTracks_WebRole;
using Xunit;

/// <summary>
/// One test a job of shared/jobs.md, run against the site as the README's start command serves it.
/// </summary>
public class SiteTests : IClassFixture<Site>
{
    /// <summary>
    /// Fields of ListPage are posted under this prefix plus the control's id, as in
    /// ctl00$MainContent$buttonAddFriend; fields of Default.aspx are posted by their bare names.
    /// </summary>
    private const string Content = "ctl00$MainContent$";
    private readonly Site site;

    public SiteTests(Site site)
    {
        this.site = site;
    }

    /// <summary>
    /// Signs a new member in and saves the profile form on the first visit.
    /// </summary>
    private Browser SignUp(string userId, string firstName, string lastName)
    {
        Browser browser = new Browser(site, userId);
        // The first visit has to come before the save, because that visit stores the empty profile
        // and brings up the profile form.
        browser.Get("Default.aspx");
        // The tag line is built from the first name, so later checks can look for it: "Bob's tag"
        // in the directory, or "Jon&#39;s tag" once it is HTML-encoded.
        browser.Post("buttonSaveProfile", "textBoxFirstName", firstName, "textBoxLastName", lastName, "textBoxTagLine", firstName + "'s tag");
        return browser;
    }

    private static Profile Stored(string userId)
    {
        return new AccountStorage(userId).RetrieveProfile();
    }

    private static void StoreItems(string userId, params DateTime[] dates)
    {
        // A stored profile has to exist already, because RetrieveProfile gives null before the
        // first visit. Call SignUp before this.
        AccountStorage storage = new AccountStorage(userId);
        Profile profile = storage.RetrieveProfile();
        // This replaces any items already stored. Each title carries the item's month and day, so
        // the timeline tests can tell from the page which dates are shown.
        profile.Items = dates.Select(date => new Item { Date = date.ToShortDateString(), Ticks = date.Ticks, Title = "Item of " + date.ToString("MMMM d") }).ToList();
        storage.StoreProfile(profile);
    }

    [Fact]
    public void SignInAndOutWithTheSignInControl()
    {
        string userId = Site.NewUserId("alice");
        Browser browser = new Browser(site, null);
        browser.Get("Default.aspx?act=profile");
        browser.Post("IDLoginStatus1$buttonSignIn", "IDLoginStatus1$textBoxUserId", userId);
        // After signing in, the browser is expected to come back to the page where it started,
        // with its query string kept.
        Assert.EndsWith("/Default.aspx?act=profile", browser.Url.ToString());
        Assert.Contains("Please set up your profile now.", browser.Html);
        Assert.Contains(userId, browser.Html);

        browser.Post("IDLoginStatus1$buttonSignOut");
        Assert.Contains("Please sign in<br/>with Live ID", browser.Html);
    }

    [Fact]
    public void SignedOutVisitorIsAskedToSignIn()
    {
        string html = new Browser(site, null).Get("default.aspx");
        Assert.Contains("Please sign in<br/>with Live ID", html);
        Assert.DoesNotContain("panelTimeline", html);
        Assert.DoesNotContain("panelProfile", html);
        Assert.DoesNotContain("panelContent", html);
    }

    [Fact]
    public void FirstVisitStoresAnEmptyProfileAndShowsTheProfileForm()
    {
        string userId = Site.NewUserId("first");
        // Before any visit, nothing is stored for the id.
        Assert.Null(Stored(userId));
        string html = new Browser(site, userId).Get("Default.aspx");
        Assert.Contains("Welcome! Please set up your profile now.", html);
        Assert.Contains("textBoxFirstName", html);
        // The first visit is expected to store a profile whose names are empty strings, not null.
        Assert.Equal("", Stored(userId).FirstName);
    }

    [Fact]
    public void SavingTheProfileStoresItAndPutsTheMemberInTheDirectory()
    {
        string userId = Site.NewUserId("bob");
        Browser browser = SignUp(userId, "Bob", "Baker");
        Assert.Contains("Welcome, Bob", browser.Html);
        Assert.Equal("Baker", Stored(userId).LastName);
        Assert.Equal("Bob's tag", new AccountStorage(userId).RetrieveMemberList().Members[userId].TagLine);

        browser.Get("Default.aspx?act=profile");
        Assert.Contains("value=\"Baker\"", browser.Html);
        // Cancel posts a changed last name, and the stored value must stay as it was.
        browser.Post("buttonCancelProfile", "textBoxLastName", "Changed");
        Assert.Equal("Baker", Stored(userId).LastName);
    }

    [Fact]
    public void PostWithAnEmptyDateIsSavedAsToday()
    {
        string userId = Site.NewUserId("carol");
        Browser browser = SignUp(userId, "Carol", "Cook");
        browser.Get("Default.aspx?act=content");
        // No date field is posted, so the item is expected to take today's date and show under the
        // TODAY label.
        browser.Post("buttonSaveContent", "textBoxContentTitle", "Lunch", "textBoxImageLink", "http://example.org/lunch.jpg");
        Item item = Stored(userId).Items.Single();
        Assert.Equal(DateTime.Today.Ticks, item.Ticks);
        Assert.Equal("http://example.org/lunch.jpg", item.ImageLink);
        Assert.Contains("TODAY<br/>", browser.Html);
    }

    [Fact]
    public void NewPostIsAddedAndEditReplacesTheItemItEdits()
    {
        string userId = Site.NewUserId("dave");
        Browser browser = SignUp(userId, "Dave", "Dunn");
        DateTime nextWeek = DateTime.Today.AddDays(7);
        browser.Get("Default.aspx?act=content");
        browser.Post("buttonSaveContent", "DatePickerContent$txtDate", nextWeek.ToShortDateString(), "textBoxContentTitle", "Trip");
        browser.Get("Default.aspx?act=content");
        browser.Post("buttonSaveContent", "DatePickerContent$txtDate", DateTime.Today.ToShortDateString(), "textBoxContentTitle", "Today");
        // Trip was posted first, but the items come back ordered by date, so Today comes before
        // it.
        Assert.Equal(new[] { "Today", "Trip" }, Stored(userId).Items.Select(item => item.Title));

        browser.Get("Default.aspx?act=edit&ticks=" + nextWeek.Ticks);
        Assert.Contains("value=\"Trip\"", browser.Html);
        // No date is posted with the edit, so the item is expected to keep the ticks it was opened
        // with. It replaces the item in place instead of being added as a new one.
        browser.Post("buttonSaveContent", "textBoxContentTitle", "Longer trip");
        Assert.Equal(new[] { "Today", "Longer trip" }, Stored(userId).Items.Select(item => item.Title));
        Assert.Equal(nextWeek.Ticks, Stored(userId).Items[1].Ticks);
    }

    [Fact]
    public void TimelineShowsThePreviousCurrentAndNextItems()
    {
        string userId = Site.NewUserId("erin");
        SignUp(userId, "Erin", "Ede");
        DateTime today = DateTime.Today;
        StoreItems(userId, today.AddDays(-1), today, today.AddDays(1), today.AddDays(5));
        Browser browser = new Browser(site, userId);
        string html = browser.Get("Default.aspx");
        Assert.Contains("YESTERDAY<br/>", html);
        Assert.Contains("TODAY<br/>", html);
        Assert.Contains("TOMORROW<br/>", html);
        // The right arrow is expected to link to the ticks of the next stored item, here tomorrow.
        Assert.Contains("<a href=\"default.aspx?ticks=" + today.AddDays(1).Ticks + "\"><img src=\"images/timeline_right.png\"", html);
        Assert.Contains("act=edit&ticks=" + today.Ticks, html);

        // Moving to tomorrow makes today the previous item, so the YESTERDAY label goes and the
        // item five days out is shown next.
        html = browser.Get("default.aspx?ticks=" + today.AddDays(1).Ticks);
        Assert.Contains("Item of " + today.AddDays(5).ToString("MMMM d"), html);
        Assert.DoesNotContain("YESTERDAY", html);

        // This day is past the last item and holds nothing. The day-five item is still expected to
        // show, and the empty-previous message is not.
        html = browser.Get("default.aspx?ticks=" + today.AddDays(6).Ticks);
        Assert.Contains("Item of " + today.AddDays(5).ToString("MMMM d"), html);
        Assert.DoesNotContain("No previous items", html);
    }

    [Fact]
    public void CalendarMarksDaysWithItemsAndOpensTheChosenDay()
    {
        string userId = Site.NewUserId("fay");
        SignUp(userId, "Fay", "Fox");
        DateTime day = DateTime.Today.AddDays(-1);
        StoreItems(userId, day);
        Browser browser = new Browser(site, userId);
        browser.Get("Default.aspx");
        // The ASP.NET Calendar posts a day as the number of days since 2000-01-01. For example,
        // 2000-01-02 posts as "1".
        string argument = (day - new DateTime(2000, 1, 1)).Days.ToString();
        // Orange marks a day that has an item, and Gold marks today.
        Assert.Matches("background-color:Orange;[^>]*><a href=\"javascript:__doPostBack\\('MyCalendar','" + argument + "'\\)", browser.Html);
        Assert.Matches("background-color:Gold;[^>]*><a href=\"javascript:__doPostBack\\('MyCalendar','" + (DateTime.Today - new DateTime(2000, 1, 1)).Days + "'\\)", browser.Html);

        // Posting with no button and with MyCalendar as the event target acts like a click on that
        // calendar day. A redirect to the day's ticks is expected.
        browser.Post(null, "__EVENTTARGET", "MyCalendar", "__EVENTARGUMENT", argument);
        Assert.EndsWith("/Default.aspx?ticks=" + day.Ticks, browser.Url.ToString());
        Assert.Contains("Item of " + day.ToString("MMMM d"), browser.Html);
    }

    [Fact]
    public void RemoveLinkRemovesTheItem()
    {
        string userId = Site.NewUserId("gus");
        SignUp(userId, "Gus", "Gray");
        StoreItems(userId, DateTime.Today, DateTime.Today.AddDays(1));
        // Removing through the act=remove link on Default.aspx must leave only the other item.
        new Browser(site, userId).Get("Default.aspx?act=remove&ticks=" + DateTime.Today.Ticks);
        Assert.Equal(DateTime.Today.AddDays(1).Ticks, Stored(userId).Items.Single().Ticks);
    }

    [Fact]
    public void ItemRemovePageRemovesTheItemAndReturnsToTheTimeline()
    {
        string userId = Site.NewUserId("hal");
        SignUp(userId, "Hal", "Hill");
        DateTime day = DateTime.Today.AddDays(-2);
        StoreItems(userId, day, DateTime.Today);
        Browser browser = new Browser(site, userId);
        browser.Get("ItemRemovePage.aspx?act=remove&ticks=" + day.Ticks);
        // This page is expected to redirect to the timeline at the removed item's day and to keep
        // the rest of the profile, such as FirstName.
        Assert.EndsWith("/default.aspx?ticks=" + day.Ticks, browser.Url.ToString());
        Assert.Equal("Hal", Stored(userId).FirstName);
        Assert.Equal(DateTime.Today.Ticks, Stored(userId).Items.Single().Ticks);

        Browser visitor = new Browser(site, null);
        visitor.Get("ItemRemovePage.aspx?act=remove&ticks=" + DateTime.Today.Ticks);
        // A signed-out visitor is sent to the home page, with no ticks in the query.
        Assert.EndsWith("/Default.aspx", visitor.Url.ToString());
    }

    [Fact]
    public void MemberDirectoryListsEveryMember()
    {
        string ivy = Site.NewUserId("ivy"), jon = Site.NewUserId("jon");
        SignUp(jon, "Jon", "Jay");
        string html = SignUp(ivy, "Ivy", "Irons").Get("Default.aspx?act=memberlist");
        // The signed-in member is marked "(you)" and links to the bare home page. Other members
        // link to their timeline through view=, with the tag line HTML-encoded.
        Assert.Contains("<a href=\"Default.aspx\">Irons, Ivy (you)</a>", html);
        Assert.Contains("<a href=\"Default.aspx?view=" + jon + "\">Jay, Jon</a></td>\n<td>&nbsp;</td><td>Jon&#39;s tag</td>", html);
    }

    [Fact]
    public void AnotherMembersTimelineIsReadOnly()
    {
        string kim = Site.NewUserId("kim"), lee = Site.NewUserId("lee");
        SignUp(kim, "Kim", "King");
        StoreItems(kim, DateTime.Today);
        string html = SignUp(lee, "Lee", "Long").Get("Default.aspx?view=" + kim);
        Assert.Contains("Kim King", html);
        Assert.Contains("Item of " + DateTime.Today.ToString("MMMM d"), html);
        // Navigation links on another member's timeline carry view=, so the visitor stays on that
        // timeline. Edit and remove links must be absent.
        Assert.Contains("&view=" + kim, html);
        Assert.DoesNotContain("act=edit", html);
        Assert.DoesNotContain("act=remove", html);
    }

    [Fact]
    public void ListPageAddsViewsAndRemovesMembers()
    {
        string mia = Site.NewUserId("mia"), ned = Site.NewUserId("ned");
        SignUp(ned, "Ned", "Nash");
        SignUp(mia, "Mia", "Moss");
        StoreItems(mia, DateTime.Today);
        Browser browser = new Browser(site, mia);
        browser.Get("ListPage.aspx?act=familylist");
        Assert.Contains("Family List", browser.Html);
        // Each option's value is the member's XML, so the text found here is posted back as the
        // selection. The signed-in member is left out of the list.
        string nedXml = browser.Options(Content + "listBoxMembers").Single(option => option.Contains(ned));
        Assert.DoesNotContain(browser.Options(Content + "listBoxMembers"), option => option.Contains(mia));

        // Pressing Add with nothing selected must add no one.
        browser.Post(Content + "buttonAddFriend");
        Assert.Empty(Stored(mia).FamilyList);
        browser.Post(Content + "buttonAddFriend", Content + "listBoxMembers", nedXml);
        // Adding a family member must leave the other parts of the profile alone, and must not
        // touch the friend list.
        Profile profile = Stored(mia);
        Assert.Equal(ned, profile.FamilyList.Single().LiveUserId);
        Assert.Equal("Mia", profile.FirstName);
        Assert.Single(profile.Items);
        Assert.Empty(profile.FriendList);

        browser.Post(Content + "buttonViewFriend", Content + "listBoxFriends", browser.Options(Content + "listBoxFriends").Single());
        Assert.Contains("Ned Nash", browser.Html);

        // The view post moved the browser away from the list page, so the page is loaded again
        // before the remove post.
        browser.Get("ListPage.aspx?act=familylist");
        browser.Post(Content + "buttonRemoveFriend", Content + "listBoxFriends", browser.Options(Content + "listBoxFriends").Single());
        Assert.Empty(Stored(mia).FamilyList);
        Assert.Empty(browser.Options(Content + "listBoxFriends"));

        string newcomer = Site.NewUserId("newcomer");
        // This newcomer has never been through SignUp. The same member XML is added to both the
        // family list and the group list.
        browser = new Browser(site, newcomer);
        foreach (string list in new[] { "familylist", "grouplist" })
        {
            browser.Get("ListPage.aspx?act=" + list);
            browser.Post(Content + "buttonAddFriend", Content + "listBoxMembers", nedXml);
        }
        Assert.Equal(ned, Stored(newcomer).FamilyList.Single().LiveUserId);
        Assert.Equal(ned, Stored(newcomer).GroupList.Single().LiveUserId);
    }

    [Fact]
    public void WebForm1ShowsTheSignInStatus()
    {
        string userId = Site.NewUserId("olga");
        Browser browser = new Browser(site, null);
        browser.Get("WebForm1.aspx");
        browser.Post("IDLoginStatus1$buttonSignIn", "IDLoginStatus1$textBoxUserId", userId);
        Assert.EndsWith("/WebForm1.aspx", browser.Url.ToString());
        // The user id followed by a tag opening shows that the status control prints the id after
        // sign-in.
        Assert.Contains(userId + " <", browser.Html);
        Assert.Contains("value=\"Sign out\"", browser.Html);
    }
}
