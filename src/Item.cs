namespace LifeTracks_WebRole
{
    using System;

    /// <summary>
    /// One dated entry of a member's timeline, with links to its media.
    /// </summary>
    [Serializable()]
    public class Item : IComparable<Item>
    {
        public string Date { get; set; }
        public long Ticks { get; set; }
        public string Title { get; set; }
        public string Note { get; set; }
        public string ItemType { get; set; }
        public string ImageLink { get; set; }
        public string AudioLink { get; set; }
        public string VideoLink { get; set; }
        public string PageLink { get; set; }

        #region IComparable<Item> Members

        /// <summary>
        /// Compare Items by their dates, earliest first--the order of the timeline.
        /// </summary>
        public int CompareTo(Item other)
        {
            return this.Ticks.CompareTo(other.Ticks);
        }

        #endregion
    }
}
