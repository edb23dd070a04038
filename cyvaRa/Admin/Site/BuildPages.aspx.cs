/*
 * Regenerates static pages for one skin. Page_Load reads the page types, sets SkinId from the s
 * request value or the first type, and on a first visit loads the buildable pages and the two
 * master pages named in settings. subBtn_Click runs after Page_Load on a postback and relies on
 * the SkinId it set; it collects buildable page IDs, shown news IDs and on-sale product IDs within
 * optional date ranges from settings. It then calls Common.BuidPage per buildable page with a
 * single 0, for the news master with the news IDs and for the product master with the product IDs,
 * and sends the browser to BuildSchedule.aspx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using cyvaRa.Core;


namespace cyvaRa.Admin.Site
{
    public partial class BuildPages : System.Web.UI.Page
    {
        private List<BuildPages_Temp> _BuildPageList;

        /// <summary>
        /// The getter creates an empty list on first read, so it never returns null even before
        /// Page_Load fills it.
        /// </summary>
        public List<BuildPages_Temp> BuildPageList
        {
            get
            {
                if (_BuildPageList == null)
                    _BuildPageList = new List<BuildPages_Temp>();

                return _BuildPageList;
            }
            set { _BuildPageList = value; }
        }

        private BuildPages_Temp _Master_NewsInfo;

        /// <summary>
        /// A null assigned by a FirstOrDefault that finds no row is replaced by an empty record on
        /// the next read.
        /// </summary>
        public BuildPages_Temp Master_NewsInfo
        {
            get
            {
                if (_Master_NewsInfo == null)
                    _Master_NewsInfo = new BuildPages_Temp();

                return _Master_NewsInfo;
            }
            set { _Master_NewsInfo = value; }
        }

        private BuildPages_Temp _Master_ProductInfo;

        public BuildPages_Temp Master_ProductInfo
        {
            get
            {
                if (_Master_ProductInfo == null)
                    _Master_ProductInfo = new BuildPages_Temp();

                return _Master_ProductInfo;
            }
            set { _Master_ProductInfo = value; }
        }

        private List<yy_Page_Type> _pageTypes;
        /// <summary>
        /// Never null when read; an empty list means no page types were found.
        /// </summary>
        public List<yy_Page_Type> pageTypes
        {
            get
            {
                if (_pageTypes == null)
                    _pageTypes = new List<yy_Page_Type>();

                return _pageTypes;
            }
            set { _pageTypes = value; }
        }

        /// <summary>
        /// Zero means no skin chosen; Page_Load sets it on each request and subBtn_Click filters
        /// pages by it.
        /// </summary>
        public long SkinId = 0;

        protected void Page_Load(object sender, EventArgs e)
        {
            //获取风格列表
            Common.DBAction(db =>
            {
                // Any query error is swallowed, leaving pageTypes empty so the load ends at the
                // check below.
                try
                {
                    pageTypes = db.yy_Page_Type.Select(a => a).ToList();
                }
                catch { }
            });

            // With no types the method returns early, leaving SkinId at 0 and the lists empty; a
            // postback click still runs afterwards and then matches pages with TypeID 0.
            if (pageTypes == null || pageTypes.Count < 1)
                return;

            // A missing, non-numeric or zero s falls back to the first type's ID, while a negative
            // value is kept as given.
            if (!long.TryParse(Request["s"], out SkinId) || SkinId == 0)
            {
                if (pageTypes != null)
                {
                    SkinId = pageTypes[0].ID;
                }
            }

            // Reached only if the first type's ID is itself 0; the script is registered but the
            // method keeps running.
            if (SkinId == 0)
            {
                ClientScript.RegisterClientScriptBlock(this.GetType(), DateTime.Now.Ticks.ToString(),
                        "alert('风格ID错误！'); window.location.href='Default.aspx';", true);
            }

            // These lists are plain fields, so on a postback they stay empty; subBtn_Click queries
            // again what it needs.
            if (!IsPostBack)
            {
                Common.DBAction(db =>
                {
                    //查询可以生成的栏目列表
                    BuildPageList = db.yy_Page.Where(a => a.CanBuild == 1 && a.TypeID == this.SkinId).OrderByDescending(a => a.ID).Select(a => new BuildPages_Temp
                    {
                        ID = a.ID,
                        PageName = a.PageName,
                        SavePath = a.SavePath,
                        Summary = a.Summary,
                        ExtensionName = a.ExtensionName
                    }).ToList();


                    //查询新闻栏目页底版
                    var Master_NewsInfo_ID = long.Parse(Global.Settings["Master_NewsInfo"]);
                    // long.Parse throws if the setting is missing or not numeric, and
                    // FirstOrDefault gives null when no page has that ID.
                    Master_NewsInfo = db.yy_Page.Where(a => a.ID == Master_NewsInfo_ID).Select(a => new BuildPages_Temp
                    {
                        ID = a.ID,
                        PageName = a.PageName,
                        SavePath = a.SavePath,
                        Summary = a.Summary,
                        ExtensionName = a.ExtensionName
                    }).FirstOrDefault();


                    //查询产品栏目页底版
                    var Master_ProductInfo_ID = long.Parse(Global.Settings["Master_ProductInfo"]);
                    // Same lookup for the product master; both setting parses run again in
                    // subBtn_Click.
                    Master_ProductInfo = db.yy_Page.Where(a => a.ID == Master_ProductInfo_ID).Select(a => new BuildPages_Temp
                    {
                        ID = a.ID,
                        PageName = a.PageName,
                        SavePath = a.SavePath,
                        Summary = a.Summary,
                        ExtensionName = a.ExtensionName
                    }).FirstOrDefault();

                });
            }

        }


        /// <summary>
        /// 执行生成操作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void subBtn_Click(object sender, EventArgs e)
        {

            //需要生成的栏目ID
            List<long> PageIDs = new List<long>();

            //需要生成的新闻ID
            List<long> NewsIDs = new List<long>();

            //需要生成的产品ID
            List<long> ProductIDs = new List<long>();

            //新闻范围
            DateTime NewsInfo_S;
            // The end bounds are compared inclusively with <=; a date-only value such as
            // 2020-12-31 is taken to the end of that day.
            DateTime NewsInfo_E;

            //产品范围
            DateTime ProductInfo_S;
            DateTime ProductInfo_E;

            // If a start setting is empty or unparsable, TryParse leaves the bound at DateTime.MinValue;
            // such an end setting leaves the range open at DateTime.MaxValue.
            DateTime.TryParse(Global.Settings["Master_NewsInfo_StartTime"], out NewsInfo_S);

            // The colon test decides whether the value has a time part; one with a colon is used
            // as given. When TryParse fails the else branch is skipped, so AddDays is never
            // applied to MaxValue, which would throw.
            if (!DateTime.TryParse(Global.Settings["Master_NewsInfo_EndTime"], out NewsInfo_E)) { NewsInfo_E = DateTime.MaxValue; }
            else if (!Global.Settings["Master_NewsInfo_EndTime"].Contains(":")) { NewsInfo_E = NewsInfo_E.AddDays(1).AddTicks(-1); }

            DateTime.TryParse(Global.Settings["Master_ProductInfo_StartTime"], out ProductInfo_S);

            if (!DateTime.TryParse(Global.Settings["Master_ProductInfo_EndTime"], out ProductInfo_E)) { ProductInfo_E = DateTime.MaxValue; }
            else if (!Global.Settings["Master_ProductInfo_EndTime"].Contains(":")) { ProductInfo_E = ProductInfo_E.AddDays(1).AddTicks(-1); }


            // All three ID lists are read in one DBAction call before any build starts.
            Common.DBAction(db =>
            {

                //数据库获取需要生成的栏目主键
                PageIDs = db.yy_Page.Where(a => a.CanBuild == 1 && a.TypeID == this.SkinId).Select(a => a.ID).ToList();

                //数据库中获取需要生成的新闻主键
                if (string.IsNullOrEmpty(Global.Settings["Master_NewsInfo_StartTime"]) && string.IsNullOrEmpty(Global.Settings["Master_NewsInfo_EndTime"]))
                {
                    // The range filter applies when either setting is non-empty; if only one is
                    // set, the other bound stays MinValue or MaxValue, leaving that side open.
                    NewsIDs = db.yy_News.Where(a => a.IsShow == 1).OrderByDescending(a => a.ID).Select(a => a.ID).ToList();
                }
                else
                {
                    //设置发布时间范围
                    NewsIDs = db.yy_News.Where(a => a.IsShow == 1).Where(a => a.CreateDate >= NewsInfo_S && a.CreateDate <= NewsInfo_E).OrderByDescending(a => a.ID).Select(a => a.ID).ToList();
                }



                //数据库中获取需要生成的产品主键 产品上架状态
                if (string.IsNullOrEmpty(Global.Settings["Master_ProductInfo_StartTime"]) && string.IsNullOrEmpty(Global.Settings["Master_ProductInfo_EndTime"]))
                {
                    // Products are filtered on OnSale == 1 by the same rule as news; both lists
                    // are sorted by descending ID.
                    ProductIDs = db.yy_Product.Where(a => a.OnSale == 1).OrderByDescending(a => a.ID).Select(a => a.ID).ToList();
                }
                else
                {
                    //设置添加时间范围
                    ProductIDs = db.yy_Product.Where(a => a.OnSale == 1).Where(a => a.CreateDate >= ProductInfo_S && a.CreateDate <= ProductInfo_E).OrderByDescending(a => a.ID).Select(a => a.ID).ToList();
                }

            });


            //页面被选择的才进行生成，独立进程不考虑主线程占用问题
            foreach (var PageID in PageIDs)
            {
                //异步生成页面
                Common.BuidPage(PageID, new long[] { 0 });
            }


            //独立进程不考虑主线程占用问题
            {
                //获取新闻主键
                var Master_NewsInfo_ID = long.Parse(Global.Settings["Master_NewsInfo"]);

                //新闻栏目页 无需重新创建页面,栏目页静态化只影响一个页面
                Common.BuidPage(Master_NewsInfo_ID, NewsIDs.ToArray());
            }

            {
                //获取产品主键
                var Master_ProductInfo_ID = long.Parse(Global.Settings["Master_ProductInfo"]);

                //产品栏目页 无需重新创建页面
                Common.BuidPage(Master_ProductInfo_ID, ProductIDs.ToArray());
            }


            //返回进度查看页面
            ClientScript.RegisterClientScriptBlock(this.GetType(), DateTime.Now.Ticks.ToString(), "alert('生成成功！'); window.location.href='/Admin/Page/BuildSchedule.aspx';", true);

        }
    }

    /// <summary>
    /// Plain projection of five yy_Page columns; LINQ to Entities builds it through its implicit
    /// parameterless constructor and an object initializer.
    /// </summary>
    public class BuildPages_Temp
    {
        public long ID;
        public string PageName;
        public string Summary;
        public string SavePath;
        public string ExtensionName;
    }
}
