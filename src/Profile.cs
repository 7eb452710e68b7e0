namespace LifeTracks_WebRole
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A member's profile: the member's own fields, the timeline items and the friend, family and
    /// group lists.
    /// </summary>
    [Serializable()]
    public class Profile
    {
        public string LiveUserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string TagLine { get; set; }
        public string Gender { get; set; }
        public string Birthday { get; set; }
        public string Email { get; set; }
        public List<Item> Items { get; set; }
        public List<Member> FriendList { get; set; }
        public List<Member> FamilyList { get; set; }
        public List<Member> GroupList { get; set; }
    }
}
