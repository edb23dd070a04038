/*
 * Deletes one news record, either from this page's id query value, then answering with a script
 * that alerts and returns to Default.aspx, or through the static DeleteNewsInfo, which Default's
 * bulk delete calls once per ID.
 */
using System;
using cyvaRa.Core;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace cyvaRa.Admin.News
{
    public partial class Del : System.Web.UI.Page
    {
        public int _ID;
        protected void Page_Load(object sender, EventArgs e)
        {
            this.LoadComplete += new EventHandler(DelNews_LoadComplete);
        }
        void DelNews_LoadComplete(object sender, EventArgs e)
        {
            // A missing or non-numeric id stops here, before any delete is tried.
            if (!Int32.TryParse(Request.QueryString["id"], out _ID))
            {
                Response.Write("<script>alert('获取新闻编号错误！'); window.location.href='Default.aspx'</script>");
                return;
            }
            DeleteNewsInfo(_ID);
            Response.Write("<script>alert('删除新闻成功！'); window.location.href='Default.aspx'</script>");
        }
        /// <summary>
        /// 删除新闻信息
        /// </summary>
        /// <param name="_NewsID">新闻ID</param>
        public static void DeleteNewsInfo(long _NewsID)
        {
            Common.DBAction(db =>
            {
                var news = (from item in db.yy_News
                            where item.ID == _NewsID
                            select item).FirstOrDefault();
                // An ID with no matching row changes nothing and raises no error, so the page
                // above still reports success.
                if (news != null)
                {
                    db.DeleteObject(news);
                    db.SaveChanges();
                }
            });
        }
    }
}
