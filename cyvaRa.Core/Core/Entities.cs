/*
 * Plain classes whose properties mirror the columns mapped by the ObjectSet properties of
 * cyvaRaEntities; they hold no logic. PageBuilder reads them by reflection, so any public property
 * name can appear as a {$Name} field in a page template, and DateTime values print as yyyy-MM-dd
 * HH:mm:ss.
 */
using System;

namespace cyvaRa.Core
{
    /// <summary>
    /// PageBuilder lists only news rows whose IsShow equals 1, newest ID first, and renders a
    /// detail page for a single ID.
    /// </summary>
    public class yy_News
    {
        public long ID { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public string Info { get; set; }
        public string KeyWords { get; set; }
        /// <summary>
        /// Kept as a single string rather than a relation; no code in this document parses it.
        /// </summary>
        public string TypeIDs { get; set; }
        public long ShowIndex { get; set; }
        public int IsShow { get; set; }
        public int LookCount { get; set; }
        public string DefaultImg { get; set; }
        public string ImgList { get; set; }
        public DateTime CreateDate { get; set; }
    }

    /// <summary>
    /// PageBuilder lists products only when OnSale equals 1. The shape matches yy_News with Price
    /// added.
    /// </summary>
    public class yy_Product
    {
        public long ID { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public string Info { get; set; }
        public string KeyWords { get; set; }
        public string TypeIDs { get; set; }
        public long ShowIndex { get; set; }
        public int OnSale { get; set; }
        public int LookCount { get; set; }
        public string DefaultImg { get; set; }
        public string ImgList { get; set; }
        public DateTime CreateDate { get; set; }
        public decimal Price { get; set; }
    }

    public class yy_News_Type
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public long PID { get; set; }
        public DateTime CreateDate { get; set; }
    }

    public class yy_Product_Type
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public long PID { get; set; }
        public DateTime CreateDate { get; set; }
    }

    /// <summary>
    /// PageCode is the template text and PageKind picks how PageBuilder fills it. The output path
    /// joins SavePath, the data ID, a page suffix and ExtensionName: SavePath /news/, ID 12, page 2
    /// and .html give ~/news/12_2.html.
    /// </summary>
    public class yy_Page
    {
        public long ID { get; set; }
        public long TypeID { get; set; }
        public string PageName { get; set; }
        public string PageCode { get; set; }
        public string Summary { get; set; }
        public int PageKind { get; set; }
        public int CanBuild { get; set; }
        public string SavePath { get; set; }
        public string ExtensionName { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime LastUpdateTime { get; set; }
    }

    public class yy_Page_Type
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public long Version { get; set; }
        public DateTime CreateDate { get; set; }
    }

    /// <summary>
    /// cyvaRaEntities gives this row type no AddTo helper; its counters and Status are not read in
    /// this document.
    /// </summary>
    public class yy_Page_BuildTask
    {
        public long ID { get; set; }
        public long PageID { get; set; }
        public string BuildEntity { get; set; }
        public long TotalCount { get; set; }
        public long BuildCount { get; set; }
        public int Status { get; set; }
        public string BuildHistory { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime LastUpdateTime { get; set; }
    }

    public class yy_Platforms
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public string Image { get; set; }
        public string Link { get; set; }
        public string JSSDK { get; set; }
        public string Remark { get; set; }
        public DateTime CreateDate { get; set; }
    }

    /// <summary>
    /// Identified by ConfigKey rather than a numeric ID.
    /// </summary>
    public class yy_SiteSetting
    {
        public string ConfigKey { get; set; }
        public string Remark { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Holds only a name and a password string and has no ID property.
    /// </summary>
    public class yy_User
    {
        public string UserName { get; set; }
        public string UserPwd { get; set; }
    }

    public class yy_SinglePage
    {
        public long ID { get; set; }
        public string PageName { get; set; }
        public string Info { get; set; }
        public DateTime CreateDate { get; set; }
    }

    public class yy_FriendLink
    {
        public long ID { get; set; }
        public string FriendName { get; set; }
        public string FriendLink { get; set; }
        public string SiteLogo { get; set; }
        public long ShowIndex { get; set; }
    }

    public class yy_Banner
    {
        public long ID { get; set; }
        public string Title { get; set; }
        public string Href { get; set; }
        public string ImgPath { get; set; }
        /// <summary>
        /// Nullable here, unlike the other entities, so a template field for it renders as empty
        /// text when unset.
        /// </summary>
        public DateTime? CreateDate { get; set; }
    }

    public class yy_Statistics
    {
        public long ID { get; set; }
        public long PID { get; set; }
        public int Type { get; set; }
        public DateTime CreateTime { get; set; }
    }
}
