using System.Collections.Generic;

namespace ValraNix.API.Entities
{
    /// <summary>
    /// One page of a list: the items of the page, the size of the whole list, and the
    /// offset and maximum the page was asked with.
    /// </summary>
    public class Page<T>
    {
        private List<T> _items;
        private int _totalItems;
        private int _currentOffset;
        private int _currentMax;
        private string _extraInfo;

        public List<T> Items { get => _items; set => _items = value; }
        /// <summary>
        /// Counts the whole list, so it can exceed Items.Count. For example, offset 20 and max 10
        /// over 45 items give 10 items with TotalItems 45.
        /// </summary>
        public int TotalItems { get => _totalItems; set => _totalItems = value; }
        public int CurrentOffset { get => _currentOffset; set => _currentOffset = value; }
        public int CurrentMax { get => _currentMax; set => _currentMax = value; }
        public string ExtraInfo { get => _extraInfo; set => _extraInfo = value; }
    }
}
