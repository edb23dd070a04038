/*
 * Lists news items ten per page for the admin screen, optionally filtered by a type ID from the
 * query string, and bulk-deletes the items picked on the page. Page_Load only defers work to
 * LoadComplete, which reads the paging and filter values before LoadList fills the public fields
 * the markup renders.
 */
using System;
using System.Collections.Generic;
using cyvaRa.Core;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace cyvaRa.Admin.News
{
    public partial class Default : System.Web.UI.Page
    {
        public List<NewsTemp> DBList = new List<NewsTemp>();

        public dynamic NewTypes = new System.Dynamic.ExpandoObject();

        public int pageCount = 1;
        public int PageIndex;
        public int DataCount;
        public int t;
        protected void Page_Load(object sender, EventArgs e)
        {
            // Postback events such as Button1's click are raised before LoadComplete, so the list
            // is built after them.
            this.LoadComplete += new EventHandler(News_LoadComplete);
        }
        //加载完毕后处理
        void News_LoadComplete(object sender, EventArgs e)
        {
            if (!Int32.TryParse(Request.QueryString["p"], out PageIndex))
            {
                PageIndex = 0;
            }
            if (!Int32.TryParse(Request.QueryString["t"], out  t))
            {
                t = 0;
            }
            Common.DBAction(LoadList);
            // Ceiling division of the DataCount set in LoadList: 25 items give 3 pages, 20 give 2,
            // and 0 give 0.
            pageCount = DataCount % 10 == 0 ? DataCount / 10 : DataCount / 10 + 1;
        }
        //查询并返回数据
        void LoadList(cyvaRaEntities db)
        {
            //新闻类型
            NewTypes = Common.ToDynamicList((from a in db.yy_News_Type orderby a.ID descending select new { ID = a.ID, Name = a.Name }).ToList());
            // Commas on both sides match whole IDs in the comma-delimited TypeIDs: ",3," is found
            // in ",2,3," but not in ",13,". A t of 0 turns the filter off.
            string _t = "," + t + ",";
            // Uses the same filter as the list query, so pageCount matches the pages Skip can
            // reach; PageIndex is zero-based, so p=2 skips 20 rows.
            DataCount = db.yy_News.Where(a => t == 0 || a.TypeIDs.Contains(_t)).Select(a => 1).Count();
            //开始查询数据
            DBList = db.yy_News.OrderByDescending(a => a.ID)
                .Where(a => t == 0 || a.TypeIDs.Contains(_t))
                .Select(a => new NewsTemp
                {
                    ID = a.ID,
                    Title = a.Title,
                    IsShow = a.IsShow,
                    CreateDate = a.CreateDate
                }).Skip(PageIndex * 10)
                .Take(10).ToList();
        }

        protected void Button1_Click1(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(NewsListIDs.Value))
            {
                return;
            }
            // Each entry that fails to parse or delete is skipped by the empty catch, so "5,x,7"
            // still deletes 5 and 7.
            string[] IDS = NewsListIDs.Value.Split(',');
            foreach (string id in IDS)
            {
                try
                {
                    long _id = Int64.Parse(id);
                    Del.DeleteNewsInfo(_id);
                }
                catch { }
            }

            Response.Redirect("Default.aspx");
        }
    }
}
