/*
 * Marked serializable, it holds a numeric ID and title with a list of yy_Statistics entries.
 */
using System;
using System.Collections.Generic;

namespace cyvaRa.Core
{
    [Serializable]
    public class Statistics_News_Item
    {
        public long ID { get; set; }
        public string Title { get; set; }
        public List<yy_Statistics> Data { get; set; }
    }
}
