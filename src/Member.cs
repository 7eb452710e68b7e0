/*
 * Holds one registered member's identity and name details, with a round trip to and from a small
 * XML element so a member can be carried as a string, as in list box values. Members are ordered
 * by their "Last, First" display text.
 */
namespace LifeTracks_WebRole
{
    using System;
    using System.Xml.Linq;

    [Serializable()]
    public class Member : IComparable<Member>
    {
        public string LiveUserId { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string Email { get; set; }
        public string TagLine { get; set; }

        /// <summary>
        /// All fields start as empty strings, so ToString and ToXml see no nulls for a default
        /// member.
        /// </summary>
        public Member() 
        {
            this.LiveUserId = string.Empty;
            this.LastName = string.Empty;
            this.FirstName = string.Empty;
            this.Email = string.Empty;
            this.TagLine = string.Empty;
        }

        public Member(string liveUserId, string lastName, string firstName, string email, string tagLine)
        {
            this.LiveUserId = liveUserId;
            this.LastName = lastName;
            this.FirstName = firstName;
            this.Email = email;
            this.TagLine = tagLine;
        }

        /// <summary>
        /// Elements are found by name, so their order does not matter. A missing element gives null
        /// for that property, and text that is not valid XML makes Parse throw.
        /// </summary>
        public Member(string xml)
        {
            XElement ele = XElement.Parse(xml);
            this.LiveUserId = (string)ele.Element("LiveUserId");
            this.LastName = (string)ele.Element("LastName");
            this.FirstName = (string)ele.Element("FirstName");
            this.TagLine = (string)ele.Element("TagLine");
            this.Email = (string)ele.Element("Email");
        }

        /// <summary>
        /// For example, LastName "Smith" and FirstName "Ann" give "Smith, Ann".
        /// </summary>
        public override string ToString()
        {
            return this.LastName + ", " + this.FirstName;
        }

        #region IComparable<Member> Members

        /// <summary>
        /// Compare Members by their names--primarily for sorting lists.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public int CompareTo(Member other)
        {
            // Compares the "Last, First" text with string.CompareTo, so List.Sort orders members
            // by that text. A null other throws.
            return this.ToString().CompareTo(other.ToString());
        }

        #endregion

        /// <summary>
        /// Uses the same element names the XML constructor reads, so the two round-trip. A null
        /// property becomes an empty element and comes back as an empty string.
        /// </summary>
        public string ToXml()
        {
            return new XElement("Member", 
                new XElement("LiveUserId", this.LiveUserId), 
                new XElement("LastName", this.LastName),
                new XElement("FirstName", this.FirstName),
                new XElement("TagLine", this.TagLine),
                new XElement("Email", this.Email)).ToString();
        }
    }
}
