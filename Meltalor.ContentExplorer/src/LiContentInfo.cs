/*
 * Metadata describing one piece of content: title, description, optional publish date, icon and
 * start-page paths, and channel names.
 */
using System;

namespace Meltalor.ContentExplorer
{
    public class LiContentInfo
    {
        public string title { get; set; }
        public string description { get; set; }
        public DateTime? publishDate { get; set; }
        public string iconPath { get; set; }
        public string startPagePath { get; set; }
        public string[] channels { get; set; }
    }
}
