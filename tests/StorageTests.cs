/*
 * Exercises AccountStorage and Member without the site. It checks how profiles and the member
 * directory survive a round trip through the blob store, that a blob which is not text is refused,
 * and how Member converts to and from XML and sorts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LifeTracks_WebRole;
using Microsoft.Samples.ServiceHosting.StorageClient;
using Xunit;

/// <summary>
/// The rules of AccountStorage and Member that the jobs rest on.
/// </summary>
public class StorageTests
{
    [Fact]
    public void ProfileComesBackWithItemsByDateAndEveryList()
    {
        AccountStorage storage = new AccountStorage(Site.NewUserId("profile"));
        // Before anything is stored for the id, RetrieveProfile gives null.
        Assert.Null(storage.RetrieveProfile());

        DateTime today = DateTime.Today;
        storage.StoreProfile(new Profile
        {
            FirstName = "Pat",
            Items = new List<Item>
            {
                new Item { Date = today.AddDays(3).ToShortDateString(), Ticks = today.AddDays(3).Ticks, Title = "later" },
                new Item { Date = "not a date", Ticks = today.Ticks, Title = "unreadable" },
                new Item { Date = today.AddDays(-3).ToShortDateString(), Ticks = today.AddDays(-3).Ticks, Title = "earlier" },
            },
            FriendList = new List<Member> { new Member("zed", "Zane", "Zed", "", ""), new Member("amy", "Avery", "Amy", "", "") },
        });

        Profile profile = storage.RetrieveProfile();
        Assert.Equal("Pat", profile.FirstName);
        // Items come back ordered by Ticks, not by the order they were stored. The item whose Date
        // cannot be read is placed by its ticks and keeps its Date string as it was.
        Assert.Equal(new[] { "earlier", "unreadable", "later" }, profile.Items.Select(item => item.Title));
        Assert.Equal(new[] { today.AddDays(-3).Ticks, today.Ticks, today.AddDays(3).Ticks }, profile.Items.Select(item => item.Ticks));
        Assert.Equal("not a date", profile.Items[1].Date);
        // The arguments to Member are id, last name and first name, so Avery sorts before Zane and
        // amy comes first.
        Assert.Equal(new[] { "amy", "zed" }, profile.FriendList.Select(member => member.LiveUserId));
        // Lists that were never set come back empty, not null.
        Assert.Empty(profile.FamilyList);
        Assert.Empty(profile.GroupList);
    }

    [Fact]
    public void DirectoryDropsEntriesWithoutAnId()
    {
        AccountStorage storage = new AccountStorage(Site.NewUserId("directory"));
        MemberList memberList = new MemberList();
        memberList.Members.Add("quinn", new Member("quinn", "Quill", "Quinn", "q@example.org", "tag"));
        // An entry with an empty id is expected to be dropped when the directory is stored and
        // read back.
        memberList.Members.Add("", new Member("", "Nobody", "No", "", ""));
        storage.StoreMemberList(memberList);

        Member member = storage.RetrieveMemberList().Members.Values.Single();
        Assert.Equal("Quill, Quinn", member.ToString());
        Assert.Equal("q@example.org", member.Email);

        // Storing null is expected to leave an empty directory behind, not a missing one.
        storage.StoreMemberList(null);
        Assert.Empty(storage.RetrieveMemberList().Members);
    }

    [Fact]
    public void ABlobThatIsNotTextIsRefused()
    {
        string userId = Site.NewUserId("binary");
        AccountStorage storage = new AccountStorage(userId);
        BlobStorage blobStorage = BlobStorage.Create(StorageAccountInfo.GetDefaultBlobStorageAccountFromConfiguration());
        // The blob is written straight into the container and blob name that RetrieveProfile
        // reads, with a content type that is not text.
        blobStorage.GetBlobContainer("lifetracks-" + userId).CreateBlob(
            new BlobProperties("AccountDataV1") { ContentType = "application/octet-stream" }, new BlobContents(new byte[] { 60, 80, 62 }), true);
        Assert.Equal("Not a text blob.", Assert.Throws<FormatException>(() => storage.RetrieveProfile()).Message);
    }

    [Fact]
    public void MemberGoesThroughXmlAndSortsByLastThenFirstName()
    {
        // The round trip through ToXml must keep characters such as < and & as they were.
        Member member = new Member(new Member("rex", "Reed", "Rex", "rex@example.org", "<tag> & more").ToXml());
        Assert.Equal(new[] { "rex", "Reed", "Rex", "rex@example.org", "<tag> & more" },
            new[] { member.LiveUserId, member.LastName, member.FirstName, member.Email, member.TagLine });

        // An element that is absent from the XML gives null for its property.
        Assert.Null(new Member("<Member><LiveUserId>x</LiveUserId></Member>").Email);
        List<Member> members = new List<Member> { new Member("1", "Smith", "Zoe", "", ""), new Member("2", "Adams", "Bea", "", ""), new Member("3", "Smith", "Ann", "", "") };
        members.Sort();
        // Sorting goes by last name and then by first name: Adams Bea, then Smith Ann, then Smith
        // Zoe.
        Assert.Equal(new[] { "2", "3", "1" }, members.Select(m => m.LiveUserId));
    }
}
