/*
 * Stores a user's profile and a shared member list as XML text blobs in blob storage, and reads
 * them back into Profile and MemberList objects. Each instance works against two containers: one
 * named from the user id and one shared by all users. Both hold a blob with the same name. Writes
 * serialize the whole object graph to XML with LINQ to XML and overwrite the blob. Reads fetch the
 * blob, check that it is marked as text, decode it as UTF-8 and rebuild the objects, returning
 * null when the blob cannot be fetched. The internal static helpers and RunSamples use the same
 * blob calls directly and print results to the console.
 */
using System;
using System.Collections.Specialized;
using System.Xml.Linq;
using Microsoft.Samples.ServiceHosting.StorageClient;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Mime;
using Microsoft.ServiceHosting.ServiceRuntime;

namespace LifeTracks_WebRole
{
    /// <summary>
    /// Holds one user's storage handles. The constructor contacts the blob service, so building an
    /// instance has network cost and can throw before any data call is made.
    /// </summary>
    public class AccountStorage
    {
        /// <summary>
        /// The same blob name is used in the per-user container for the profile and in the global
        /// container for the member list, so the two never collide.
        /// </summary>
        const string ProfileStorageName = "AccountDataV1";
        /// <summary>
        /// Never assigned, so both CreateContainer calls in the constructor receive null.
        /// </summary>
        private NameValueCollection containerMetadata = null;

        private StorageAccountInfo account;
        private BlobStorage blobStorage;

        private BlobContainer container;
        /// <summary>
        /// Shared by every AccountStorage instance, so StoreGlobalData from any user replaces the
        /// one member list all users read.
        /// </summary>
        private string globalContainerName = "lifetracks-global";
        private BlobContainer globalContainer;

        /// <summary>
        /// The container name is computed from this value once in the constructor, so assigning
        /// userId later does not change which container is read or written.
        /// </summary>
        public string userId;
        private string containerName;

        public AccountStorage(string userId)
        {
            this.userId = userId;
            // The id is used verbatim in the container name, so it must meet the blob service's
            // container naming rules (lowercase letters, digits and hyphens) for the calls below
            // to succeed.
            containerName = "lifetracks-" + userId;
            account = StorageAccountInfo.GetDefaultBlobStorageAccountFromConfiguration();
            blobStorage = BlobStorage.Create(account);
            // Failed storage calls on this client are retried up to two more times, 100
            // milliseconds apart, before the error reaches the caller.
            blobStorage.RetryPolicy = RetryPolicies.RetryN(2, TimeSpan.FromMilliseconds(100));
            container = blobStorage.GetBlobContainer(containerName);
            globalContainer = blobStorage.GetBlobContainer(globalContainerName);
            container.CreateContainer(containerMetadata, ContainerAccessControl.Private); // OK if it already exists
            globalContainer.CreateContainer(containerMetadata, ContainerAccessControl.Private); // OK if it already exists
        }

        /*
          <MemberList>
            <Members>
                <Member>
                    <LiveUserId/>
                    <LastName/>
                    <FirstName/>
                    <TagLine/>
                    <Email/>
                </Member>
            </Members>
          </MemberList>
        */
        public void StoreMemberList(MemberList memberList)
        {
            // Builds a MemberList root holding one Members element, matching the shape shown
            // above, so an empty or null list still stores a valid document with an empty Members
            // element.
            XElement hMemberList = new XElement("MemberList");
            XElement hMembers = new XElement("Members");
            if (memberList != null && memberList.Members != null)
            {
                // Members is walked as key/value pairs and only each value is written. The key is
                // not stored, so RetrieveMemberList rebuilds it from the member's LiveUserId.
                foreach (var member in memberList.Members)
                {
                    Member mbr = member.Value;
                    hMembers.Add(new XElement("Member",
                        new XElement("LiveUserId", mbr.LiveUserId),
                        new XElement("LastName", mbr.LastName),
                        new XElement("FirstName", mbr.FirstName),
                        new XElement("TagLine", mbr.TagLine),
                        new XElement("Email", mbr.Email)));
                }
            }
            hMemberList.Add(hMembers);
            // Overwrites the whole global blob, so members held only by an earlier stored list are
            // lost unless the caller passes them in again.
            StoreGlobalData(hMemberList.ToString());
        }

        /// <summary>
        /// Returns null when the global blob is missing or empty. Otherwise it returns a list whose
        /// Members dictionary is never null.
        /// </summary>
        public MemberList RetrieveMemberList()
        {
            string memberListText = RetrieveGlobalData();
            // RetrieveGlobalData returns null when the blob cannot be fetched, for example before
            // any member list has been stored.
            if (string.IsNullOrEmpty(memberListText))
                return null;

            XElement document = XElement.Parse(memberListText);
            XElement hMembers = document.Element("Members");
            MemberList memberList = new MemberList();

            memberList.Members = new Dictionary<string, Member>();
            // Casting an XElement to string gives the concatenated text of all its descendants, or
            // null when the element is missing. So a missing Members element, or one whose members
            // have no text at all, yields an empty dictionary.
            if (!string.IsNullOrEmpty((string)hMembers))
            {
                var friends = from member in hMembers.Descendants("Member")
                              select new Member
                              {
                                  LiveUserId = (string)member.Element("LiveUserId"),
                                  LastName = (string)member.Element("LastName"),
                                  FirstName = (string)member.Element("FirstName"),
                                  TagLine = (string)member.Element("TagLine"),
                                  Email = (string)member.Element("Email")
                              };
                foreach (Member mbr in friends)
                {
                    // Entries with no LiveUserId are dropped because the id is the dictionary key.
                    // Two entries with the same id make Dictionary.Add throw ArgumentException,
                    // which aborts the whole read.
                    if (!string.IsNullOrEmpty(mbr.LiveUserId))
                        memberList.Members.Add(mbr.LiveUserId, mbr);
                }
            }
            return memberList;
        }

        /*
         <Profile>
            <LiveUserId/>
            <FirstName/>
            <LastName/>
            <TagLine/>
            <Gender/>
            <Birthday/>
            <Email/>
            <Items>
                <Item>
                    <Date/>
                    <Ticks/>
                    <Title/>
                    <Note/>
                    <ItemType/>
                    <ImageLink/>
                    <AudioLink/>
                    <VideoLink/>
                    <PageLink/>
                </Item>
            </Items>
            <FriendList>
                <Member>
                    <Email/>
                    <FirstName/>
                    <LastName/>
                    <LiveUserId/>
                    <TagLine/>
                </Member>
            </FriendList>
            <FamilyList>
                <Member>
                    <Email/>
                    <FirstName/>
                    <LastName/>
                    <LiveUserId/>
                    <TagLine/>
                </Member>
            </FamilyList>
            <GroupList>
                <Member>
                    <Email/>
                    <FirstName/>
                    <LastName/>
                    <LiveUserId/>
                    <TagLine/>
                </Member>
            </GroupList>
          </Profile>
         */
        public void StoreProfile(Profile profile)
        {
            XElement hItems = new XElement("Items", profile.Items);
            if (profile.Items != null)
            {
                // Sorts the caller's list in place, so the caller sees the new order and the blob
                // holds items in sorted order, which RetrieveProfile keeps.
                profile.Items.Sort();
                foreach (Item item in profile.Items)
                {
                    hItems.Add(new XElement("Item",
                        new XElement("Date", item.Date),
                        new XElement("Ticks", item.Ticks.ToString()),
                        new XElement("Title", item.Title),
                        new XElement("Note", item.Note),
                        new XElement("ItemType", item.ItemType),
                        new XElement("ImageLink", item.ImageLink),
                        new XElement("AudioLink", item.AudioLink),
                        new XElement("VideoLink", item.VideoLink),
                        new XElement("PageLink", item.PageLink)));
                }
            }
            // Each list is written through the same helper, so all three sections share one Member
            // element layout whatever their content.
            XElement hFriendList = CreateProfileMemberList(profile.FriendList, "FriendList");
            XElement hFamilyList = CreateProfileMemberList(profile.FamilyList, "FamilyList");
            XElement hGroupList = CreateProfileMemberList(profile.GroupList, "GroupList");

            // Element order here is the order RetrieveProfile expects to find by name. Lookups are
            // by element name, so reordering is harmless, but renaming an element breaks reads of
            // existing blobs.
            XElement hProfile = new XElement("Profile", new XElement("LiveUserId", profile.LiveUserId),
                new XElement("FirstName", profile.FirstName), new XElement("LastName", profile.LastName),
                new XElement("TagLine", profile.TagLine), new XElement("Gender", profile.Gender),
                new XElement("Birthday", profile.Birthday), new XElement("Email", profile.Email), hItems, hFriendList, hFamilyList, hGroupList);
            // Replaces the per-user blob entirely. A null profile fails earlier, at the first
            // access to profile.Items.
            StoreAccountData(hProfile.ToString());
        }


        /// <summary>
        /// Serializes one member list under the given element name. It sorts the passed list in
        /// place, just as StoreProfile does for items.
        /// </summary>
        private XElement CreateProfileMemberList(List<Member> profileList, string elementName)
        {
            XElement hMemberList = new XElement(elementName, profileList);
            if (profileList != null)
            {
                // The in-place sort changes the order of the Profile's own FriendList, FamilyList
                // or GroupList as a side effect of storing.
                profileList.Sort();
                foreach (Member mbr in profileList)
                {
                    hMemberList.Add(new XElement("Member",
                        new XElement("Email", mbr.Email),
                        new XElement("FirstName", mbr.FirstName),
                        new XElement("LastName", mbr.LastName),
                        new XElement("LiveUserId", mbr.LiveUserId),
                        new XElement("TagLine", mbr.TagLine)));
                }
            }
            return hMemberList;
        }

        /// <summary>
        /// Returns null when no profile blob can be fetched. Otherwise Items and all three member
        /// lists are non-null, possibly empty, lists.
        /// </summary>
        public Profile RetrieveProfile()
        {
            // A blob with a non-text content type makes GetTextBlob throw FormatException.
            // RetrieveAccountData does not catch it, so it propagates from here.
            string profileText = this.RetrieveAccountData();
            if (string.IsNullOrEmpty(profileText))
                return null;

            // Malformed XML in the blob makes XElement.Parse throw XmlException. Elements that are
            // missing below simply read as null strings.
            XElement document = XElement.Parse(profileText);
            Profile profile = new Profile
            {
                LiveUserId = (string)document.Element("LiveUserId"),
                FirstName = (string)document.Element("FirstName"),
                LastName = (string)document.Element("LastName"),
                TagLine = (string)document.Element("TagLine"),
                Gender = (string)document.Element("Gender"),
                Birthday = (string)document.Element("Birthday"),
                Email = (string)document.Element("Email")
            };
            profile.Items = new List<Item>();
            XElement hItems;
            // As in RetrieveMemberList, an Items element with no descendant text is treated as
            // absent and replaced by an empty element, so the query yields no items.
            if (!string.IsNullOrEmpty((string)document.Element("Items")))
                hItems = document.Element("Items");
            else
                hItems = new XElement("Items");
            
            if (hItems != null)
            {
                var items = from item in hItems.Descendants("Item")
                            select new Item
                            {
                                Date = (string)item.Element("Date"),
                                Ticks = DateTimeValue((string)item.Element("Date")).Ticks,
                                Title = (string)item.Element("Title"),
                                Note = (string)item.Element("Note"),
                                ItemType = (string)item.Element("ItemType"),
                                ImageLink = (string)item.Element("ImageLink"),
                                AudioLink = (string)item.Element("AudioLink"),
                                VideoLink = (string)item.Element("VideoLink"),
                                PageLink = (string)item.Element("PageLink")
                            };
                // Copying into a List runs the deferred query once, which is when DateTimeValue
                // runs for each item. The stored order is kept.
                profile.Items = new List<Item>(items);
            }
            // Each section is looked up by its own name. A missing section becomes an empty list
            // instead of null, so callers can enumerate all three without checks.
            profile.FriendList = RetrieveProfileMemberList("FriendList", document.Element("FriendList"));
            profile.FamilyList = RetrieveProfileMemberList("FamilyList", document.Element("FamilyList"));
            profile.GroupList = RetrieveProfileMemberList("GroupList", document.Element("GroupList"));

            return profile;
        }


        /// <summary>
        /// Parses a date string with the current culture's rules through Convert.ToDateTime. Any
        /// exception, such as FormatException, is swallowed and the current date at midnight is
        /// returned instead.
        /// </summary>
        private DateTime DateTimeValue(string value)
        {
            try
            {
                return Convert.ToDateTime(value);
            }
            catch (Exception)
            {
                return DateTime.Today;
            }
        }

        private List<Member> RetrieveProfileMemberList(string elementName, XElement profileMemberListElement)
        {
            List<Member> profileMemberList = new List<Member>();
            // Note, after account was first created, there were missing places in the created document with regard to missing FamilyList and FriendList elements
            // In future this should not be the case, but putting this begin/end check is backward compatible code to ensure it works even if the file was first created before the downlevel file version fix
            XElement hProfileMemberList;
            // A null argument casts to a null string and an element with no text casts to an empty
            // string. Both go to a fresh empty element, so the query below returns no members.
            if (!string.IsNullOrEmpty((string)profileMemberListElement))
                hProfileMemberList = profileMemberListElement;
            else
                hProfileMemberList = new XElement(elementName);

            if (hProfileMemberList != null)
            {
                var members = from member in hProfileMemberList.Descendants("Member")
                              select new Member
                              {
                                  Email = (string)member.Element("Email"),
                                  FirstName = (string)member.Element("FirstName"),
                                  LastName = (string)member.Element("LastName"),
                                  LiveUserId = (string)member.Element("LiveUserId"),
                                  TagLine = (string)member.Element("TagLine")
                              };
                // The members come back in stored order, which is the sorted order set when the
                // profile was written.
                profileMemberList = new List<Member>(members);
            }
            return profileMemberList;
        }

        /// <summary>
        /// Writes the given text as the per-user blob, replacing any earlier content. StoreProfile
        /// passes its XML here, but any string is accepted.
        /// </summary>
        public void StoreAccountData(string data)
        {
            StringBlob strBlob = new StringBlob(ProfileStorageName, data);
            PutTextBlob(container, strBlob);
        }

        /// <summary>
        /// Returns null on a StorageClientException, for example when the blob does not exist yet.
        /// A FormatException from GetTextBlob for a non-text blob is not caught.
        /// </summary>
        public string RetrieveAccountData()
        {
            try
            {
                return GetTextBlob(container, ProfileStorageName).Value;
            }
            catch (StorageClientException)
            {
                return null;
            }
        }

        /// <summary>
        /// Same write path as StoreAccountData, but into the shared container, so it affects every
        /// user.
        /// </summary>
        public void StoreGlobalData(string data)
        {
            StringBlob strBlob = new StringBlob(ProfileStorageName, data);
            PutTextBlob(globalContainer, strBlob);
        }

        /// <summary>
        /// Same read and null-on-StorageClientException rule as RetrieveAccountData, applied to the
        /// shared container.
        /// </summary>
        public string RetrieveGlobalData()
        {
            try
            {
                return GetTextBlob(globalContainer, ProfileStorageName).Value;
            }
            catch (StorageClientException)
            {
                return null;
            }
        }

        /// <summary>
        /// This helper method shows how to store a one-off text blob
        /// from a string value. It uses a temporary byte array to
        /// store the UTF8 encoded string value.
        /// </summary>
        private static void PutTextBlob(BlobContainer container, StringBlob s)
        {
            // The string is encoded to UTF-8 bytes and written with the final true argument, so an
            // existing blob of that name is overwritten rather than causing an error.
            container.CreateBlob(
                s.Blob,
                new BlobContents(Encoding.UTF8.GetBytes(s.Value)),
                true);
        }

        /// <summary>
        /// This helper method shows how to retrieve a blob synchronously
        /// as a string. The method verifies that the
        /// blob retrieved is text.
        /// </summary>
        internal static StringBlob GetTextBlob(BlobContainer container, string blobName)
        {
            // Downloads into an in-memory stream, so the whole blob is held in memory before
            // decoding.
            BlobContents blobContents = new BlobContents(new MemoryStream());
            BlobProperties blob = container.GetBlob(blobName, blobContents, false);

            // A blob without a content type is rejected rather than decoded.
            if (blob.ContentType == null)
            {
                throw new FormatException("No content type set for blob.");
            }

            // Parsing the header into a ContentType throws FormatException when the stored value
            // is malformed.
            ContentType blobContentType = new ContentType(blob.ContentType);

            // Only blobs whose content type matches StringBlob.TextBlobMIMEType are decoded. Any
            // other type throws, even if the bytes are valid text.
            if (!blobContentType.Equals(StringBlob.TextBlobMIMEType))
            {
                throw new FormatException("Not a text blob.");
            }

            // The returned StringBlob keeps the fetched properties, so RefreshTextBlob and
            // UpdateTextBlob can later compare against this version.
            return new StringBlob
            {
                Blob = blob,
                Value = Encoding.UTF8.GetString(blobContents.AsBytes())
            };
        }

        /// <summary>
        /// This method shows how to refresh the value of a StringBlob if the blob
        /// has been updated since last retrieving it.
        /// </summary>
        internal static bool RefreshTextBlob(BlobContainer container, StringBlob stringBlob)
        {
            // Refreshing uses the properties already held in stringBlob.Blob to ask the service
            // for the blob only if it changed since that version.
            BlobContents blobContents = new BlobContents(new MemoryStream());
            BlobProperties properties = stringBlob.Blob;
            // When nothing changed, the method returns false and leaves stringBlob.Value
            // untouched.
            bool blobModified = container.GetBlobIfModified(properties, blobContents, false);
            if (!blobModified)
                return false;

            // The same text-type checks as GetTextBlob are applied to the properties held in
            // stringBlob.Blob before the new bytes are decoded.
            if (properties.ContentType == null)
            {
                throw new FormatException("No content type set for blob.");
            }

            ContentType blobContentType = new ContentType(properties.ContentType);
            if (!blobContentType.Equals(StringBlob.TextBlobMIMEType))
            {
                throw new FormatException("Not a text blob.");
            }

            // Only Value is replaced here. The method returns true, because the false case
            // returned earlier.
            stringBlob.Value = Encoding.UTF8.GetString(blobContents.AsBytes());
            return blobModified;
        }

        /// <summary>
        /// This helper method shows how to update a text blob only if it has not been
        /// modified on the server since last being retrieved or created.
        /// </summary>
        internal static bool UpdateTextBlob(BlobContainer container, StringBlob stringBlob)
        {
            // A conditional write based on the properties in stringBlob.Blob. It returns false
            // when the server copy changed since those properties were obtained, and the new Value
            // is then not stored.
            return container.UpdateBlobIfNotModified(
                stringBlob.Blob,
                new BlobContents(Encoding.UTF8.GetBytes(stringBlob.Value)));
        }

        /// <summary>
        /// This helper method shows how to write a blob to a local file.
        /// </summary>
        internal static void DownloadToFile(BlobContainer container, string filepath, string blobName)
        {
            // FileMode.Create replaces any existing file at filepath, so an earlier download is
            // overwritten.
            using (FileStream fileStream = File.Open(filepath, FileMode.Create))
            {
                BlobContents blobContents = new BlobContents(fileStream);
                // The blob body is written straight into the file stream instead of being held in
                // memory.
                BlobProperties properties = container.GetBlob(blobName, blobContents, true);
                Console.WriteLine("Downloaded blob {0} to file {1}", properties.Name, fileStream.Name);
                fileStream.Close();
            }
        }

        /// <summary>
        /// This helper method shows how to upload a large string to a text blob.
        /// </summary>
        internal static void PutLargeString(BlobContainer container, StringBlob s, int repeatCount)
        {
            // Sets the blob's content type to the text type before upload, so GetTextBlob would
            // accept the result.
            s.Blob.ContentType = StringBlob.TextBlobMIMEType.ToString();
            // Wraps the UTF-8 bytes of s.Value in a RepeatedStream with repeatCount, and that
            // stream is the upload body.
            RepeatedStream repeatedBlobStream = new RepeatedStream(
                new MemoryStream(Encoding.UTF8.GetBytes(s.Value)),
                repeatCount);
            container.CreateBlob(s.Blob, new BlobContents(repeatedBlobStream), true);
            Console.WriteLine("Successfully uploaded blob {0} at time {1}", s.Blob.Name, s.Blob.LastModifiedTime);
        }

        /// <summary>
        /// Runs a fixed sequence of blob operations against the container named by the optional
        /// ContainerName setting and prints each result. Later steps depend on blobs created by
        /// earlier ones.
        /// </summary>
        internal static void RunSamples()
        {
            StorageAccountInfo account = StorageAccountInfo.GetDefaultBlobStorageAccountFromConfiguration();
            // The final true marks the setting as optional, so a missing setting does not stop the
            // call here.
            string containerName = StorageAccountInfo.GetConfigurationSetting("ContainerName", null, /*optional=*/true);
            NameValueCollection metadata = new NameValueCollection();
            metadata.Add("Name", "StorageSample");

            BlobStorage blobStorage = BlobStorage.Create(account);
            // Same retry policy as the constructor: up to two retries, 100 milliseconds apart.
            blobStorage.RetryPolicy = RetryPolicies.RetryN(2, TimeSpan.FromMilliseconds(100));

            try
            {
                BlobContainer container = blobStorage.GetBlobContainer(containerName);
                container.CreateContainer(metadata, ContainerAccessControl.Private); // OK if it already exists

                ContainerProperties property = container.GetContainerProperties();
                Console.WriteLine("Container {0} LastModified {1} ETag {2} Metadata {3}",
                    property.Name, property.LastModifiedTime, property.ETag, StringBlob.MetadataToString(property.Metadata));
                ContainerAccessControl accessControl = container.GetContainerAccessControl();
                Console.WriteLine("Container has access control {0}", accessControl);

                NameValueCollection blobMetadata = new NameValueCollection();
                blobMetadata["m1"] = "v1";
                blobMetadata["m2"] = "v2";

                StringBlob hello = new StringBlob("hello.txt", "Hello World");
                hello.Blob.Metadata = blobMetadata;
                Console.WriteLine("Creating blob hello.txt");
                PutTextBlob(container, hello);

                BlobProperties helloProperties = container.GetBlobProperties("hello.txt");
                Console.WriteLine("hello.txt content length = " + helloProperties.ContentLength);

                StringBlob goodbye = new StringBlob("goodbye.txt", "Goodbye world");
                Console.WriteLine("Creating blob goodbye.txt");
                PutTextBlob(container, goodbye);

                Console.WriteLine("Getting hello.txt and goodbye.txt");
                StringBlob helloBlob = GetTextBlob(container, "hello.txt");
                Console.WriteLine("hello.txt: " + helloBlob.ToString());
                StringBlob goodbyeBlob = GetTextBlob(container, "goodbye.txt");
                Console.WriteLine("goodbye.txt " + goodbyeBlob.ToString());

                //Try to get a nonexistent blob and print the error.
                try
                {
                    // The blob does not exist, so the StorageClientException from the fetch is
                    // caught just below and reported instead of ending the run.
                    GetTextBlob(container, "noSuchBlob");
                }
                catch (StorageClientException se)
                {
                    Console.WriteLine("Error attempting to get blob 'noSuchBlob' Error Code = {0} Message = {1}",
                        se.ExtendedErrorInformation != null ? se.ExtendedErrorInformation.ErrorCode : se.ErrorCode.ToString(), se.Message);
                }

                // The first metadata update is unconditional. The second, below, only succeeds if
                // the blob has not changed since helloBlob's properties were read.
                helloBlob.Blob.Metadata["m3"] = "v3";
                Console.WriteLine("Updating metadata of hello.txt");
                container.UpdateBlobMetadata(helloBlob.Blob);

                helloBlob.Blob.Metadata["m4"] = "v4";
                container.UpdateBlobMetadataIfNotModified(helloBlob.Blob);

                //Refresh the blob only if has changed since the last modified time
                bool refreshed = RefreshTextBlob(container, hello);

                // Refreshes hello, the object from the first upload, not helloBlob. The metadata
                // updates above decide whether the service reports a change.
                if (refreshed)
                    Console.WriteLine("hello.txt refreshed " + hello.ToString());
                else
                    Console.WriteLine("hello.txt not refreshed");

                // Upload a large blob and download it
                Console.WriteLine("Uploading a large blob");
                // Uploads a 50-byte phrase with a repeat count of 50000 and then downloads it to a
                // local file of the same name.
                PutLargeString(container,
                    new StringBlob("LargeBlob.txt", "Let us repeat this string a large number of times "), 50000);
                Console.WriteLine("Downloading large blob to file LargeBlob.txt");
                DownloadToFile(container, "LargeBlob.txt", "LargeBlob.txt");

                // Now attempt to refresh hello and goodbye
                refreshed = RefreshTextBlob(container, helloBlob);
                // Reports whether helloBlob was refreshed after the metadata updates made through
                // its own properties.
                if (refreshed)
                    Console.WriteLine("hello.txt refreshed " + helloBlob.ToString());
                else
                    Console.WriteLine("hello.txt not refreshed");

                // Overwrites goodbye.txt after goodbyeBlob and goodbye captured its earlier
                // version, so the refresh and conditional update below see a changed blob.
                StringBlob goodbyeAgain = new StringBlob("goodbye.txt", "Goodbye again world");
                PutTextBlob(container, goodbyeAgain);

                // goodbye.txt was just rewritten, so this refresh is expected to fetch the new
                // text.
                refreshed = RefreshTextBlob(container, goodbyeBlob);
                if (refreshed)
                    Console.WriteLine("goodbye.txt refreshed " + goodbyeBlob.ToString());
                else
                    Console.WriteLine("goodbye.txt not refreshed");

                // Now change hello and try to update it, this should update the blob
                helloBlob.Value = "Hello again world";
                // Writes helloBlob's new Value only if hello.txt is still the version whose
                // properties helloBlob holds.
                bool updatedSuccessfully = UpdateTextBlob(container, helloBlob);
                if (updatedSuccessfully)
                    Console.WriteLine("hello.txt updated " + helloBlob.ToString());
                else
                    Console.WriteLine("hello.txt not updated because it has been changed");

                // Now change goodbye, this should not update the blob
                goodbye.Value = "Farewell world";
                // goodbye still holds the properties from the first upload and goodbye.txt has
                // been overwritten since, so this conditional update is expected to return false.
                updatedSuccessfully = UpdateTextBlob(container, goodbye);
                if (updatedSuccessfully)
                    Console.WriteLine("goodbye.txt updated " + goodbye.ToString());
                else
                    Console.WriteLine("goodbye.txt not updated because it has been changed");

                Console.WriteLine("Creating blob 'deleteme.txt'");
                PutTextBlob(container, new StringBlob("deleteme.txt", "deleteme"));

                Console.WriteLine("Creating blobs f/a.txt and f/b.txt");
                // The two blobs share the "f/" prefix, which gives the combined listing below a
                // common prefix to report.
                PutTextBlob(container, new StringBlob("f/a.txt", "This is a.txt"));
                PutTextBlob(container, new StringBlob("f/b.txt", "This is b.txt"));

                Console.WriteLine("Enumerating all blobs");
                foreach (BlobProperties p in container.ListBlobs("", false))
                {
                    Console.WriteLine("{0}", p.Uri);
                }

                Console.WriteLine("Enumerating all blobs with combining common prefixes");
                BlobProperties blobProperties;
                // With the second argument true, the listing yields either BlobProperties for
                // blobs or a prefix object for grouped names, so each entry is type-checked.
                foreach (object o in container.ListBlobs("", true))
                {
                    // Entries that are not BlobProperties are printed as common prefixes, such as
                    // the one shared by f/a.txt and f/b.txt.
                    blobProperties = o as BlobProperties;
                    if (blobProperties != null) // it's a blob
                        Console.WriteLine("{0}", blobProperties.Uri);
                    else
                        Console.WriteLine("Common prefix: {0}", o);
                }

                Console.WriteLine("Deleting blob 'deleteme.txt'");
                // Removes the blob so the next listing can be compared with the earlier one.
                container.DeleteBlob("deleteme.txt");

                Console.WriteLine("Enumerate the blobs again");
                foreach (BlobProperties p in container.ListBlobs("", false))
                {
                    Console.WriteLine("{0}", p.Uri);
                }

                // Now create a container named "deleteme" and delete it
                Console.WriteLine("Creating container 'deleteme'");
                BlobContainer deleteContainer = blobStorage.GetBlobContainer("deleteme");
                // Called without metadata or access arguments, unlike the other CreateContainer
                // calls. The container is listed and then deleted so both listings show its
                // effect.
                deleteContainer.CreateContainer();

                foreach (BlobContainer c in blobStorage.ListBlobContainers())
                {
                    Console.WriteLine("Container: {0}", c.ContainerUri);
                }

                Console.WriteLine("Deleting container 'deleteme'");
                // Deleting the container removes it from the next ListBlobContainers output.
                deleteContainer.DeleteContainer();

                foreach (BlobContainer c in blobStorage.ListBlobContainers())
                {
                    Console.WriteLine("Container: {0}", c.ContainerUri);
                }
            }
            catch (System.Net.WebException we)
            {
                Console.WriteLine("Network error: " + we.Message);
                // Only a failure to connect gets the extra hint about the service address. Other
                // network errors print just the message.
                if (we.Status == System.Net.WebExceptionStatus.ConnectFailure)
                {
                    Console.WriteLine("Please check if the blob storage service is running at " + account.BaseUri.ToString());
                    Console.WriteLine("Detailed information on how to run the development storage tool locally can be found in the readme file that comes with this sample.");
                }
            }
            catch (StorageException se)
            {
                // Storage errors end the run with their message. The earlier
                // StorageClientException for the missing blob was handled locally and never
                // reaches here.
                Console.WriteLine("Storage service error: " + se.Message);
            }
        }
    }
}
