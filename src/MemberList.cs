/*
 * Stores registered members in a dictionary of string keys and can return them as a new list
 * sorted by Member.CompareTo.
 */
namespace LifeTracks_WebRole
{
    using System;
    using System.Collections.Generic;

    [Serializable()]
    public class MemberList
    {
        public List<Member> SortedMembersList
        {
            get
            {
                // A new list is built on each read, so sorting or changing it leaves Members
                // untouched.
                List<Member> list = new List<Member>();
                foreach (KeyValuePair<string, Member> kvp in Members)
                {
                    list.Add(kvp.Value);
                }

                list.Sort();
                return list;
            }
        }

        public Dictionary<String, Member> Members = new Dictionary<string, Member>();
    }                                   
}
