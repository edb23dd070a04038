/*
 * Builds the admin area's master page state. A request with no Session["User"] is redirected to
 * the login page. Otherwise the page loads single-page IDs and names into pageLinks, parses the
 * TopLinks setting as JSON into LinkItem records, and renders them as a nested navigation list
 * into sb. Page_Load writes the top level, and GetInnertItems recurses for deeper levels.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections.Generic;
using cyvaRa.Core;

namespace cyvaRa.Masters
{
    public partial class LinkItem
    {
        /// <summary>
        /// Lower-case property names match the id, pId, name, url and target keys in the TopLinks
        /// JSON.
        /// </summary>
        public long id { get; set; }
        public long pId { get; set; }
        public string name { get; set; }
        public string url { get; set; }
        public string target { get; set; }

    }
    public partial class Sys : System.Web.UI.MasterPage
    {
        ///<summary>导航栏链接</summary>
        public Dictionary<long, string> pageLinks = new Dictionary<long, string>();
        /// <summary>
        /// 头部导航菜单
        /// </summary>
        public List<LinkItem> TopLinks = new List<LinkItem>();
        /// <summary>
        /// Holds the navigation HTML produced during Page_Load.
        /// </summary>
        public StringBuilder sb = new StringBuilder();
        protected void Page_Load(object sender, EventArgs e)
        {
            //验证登陆
            if (Session["User"] == null)
            {
                // With endResponse true, the request ends inside Redirect, so nothing below runs
                // for a user who is not logged in.
                Response.Redirect("/Admin/Login.aspx", true);
                return;
            }
            //读取用户创建的单页面名称
            Common.DBAction(delegate(cyvaRaEntities db)
            {
                // Only the ID and page name are selected, not whole rows.
                var linkModels = db.yy_SinglePage.Select(d => new { ID = d.ID, Name = d.PageName }).ToList();

                foreach (var m in linkModels)
                {
                    pageLinks[m.ID] = m.Name;
                }

            });

            // A missing or empty setting leaves TopLinks as an empty list, which renders an empty
            // <ul class="nav">.
            string Links = Global.Settings.ContainsKey("TopLinks") ? Global.Settings["TopLinks"] : "";
            if (!string.IsNullOrEmpty(Links))
            {
                try
                {
                    TopLinks = Common.DeSerialize_Json<List<LinkItem>>(Links);
                }
                catch { TopLinks = new List<LinkItem>(); }
            }
            // Roots are items with pId 0; an item whose pId matches no rendered item is never
            // output.
            var pNodes = TopLinks.Where(a => a.pId == 0).ToList();

            sb.Append("<ul class=\"nav\">");
            foreach (var pnode in pNodes)
            {
                List<LinkItem> Nodes = TopLinks.Where(a => a.pId == pnode.id).ToList();
                // A root with no children becomes a plain link; otherwise it becomes a dropdown
                // whose items are rendered recursively.
                if (Nodes == null || Nodes.Count < 1)
                {
                    sb.AppendFormat("<li><a href=\"{0}\" target=\"{1}\">{2}</a></li>\r\n", pnode.url, pnode.target, pnode.name);
                }
                else
                {
                    sb.AppendFormat("<li class=\"dropdown\"><a href=\"{0}\" target=\"{1}\"  data-toggle=\"dropdown\" class=\"dropdown-toggle\">{2} <b class=\"caret\"></b></a>\r\n", pnode.url, pnode.target, pnode.name);
                    sb.Append("<ul class=\"dropdown-menu\">\r\n");
                    foreach (var node in Nodes)
                    {
                        GetInnertItems(node);
                    }
                    sb.Append("</ul></li>\r\n");
                }
            }

            sb.Append("</ul>\r\n");
        }

        /// <summary>
        /// Writes one item and, recursively, its descendants. With items 1 (pId 0), 4 (pId 1) and 5
        /// (pId 4), root 1 is a dropdown, 4 becomes a dropdown-submenu holding its own ul, and 5 is
        /// a leaf li inside it.
        /// </summary>
        public void GetInnertItems(LinkItem pNode)
        {

            List<LinkItem> Nodes = TopLinks.Where(a => a.pId == pNode.id).ToList();
            if (Nodes == null || Nodes.Count < 1)
            {
                sb.AppendFormat("<li><a href=\"{0}\" target=\"{1}\">{2}</a></li>\r\n", pNode.url, pNode.target, pNode.name);
                return;
            }

            sb.AppendFormat("<li class=\"dropdown-submenu\"><a href=\"{0}\" target=\"{1}\">{2}</a>\r\n", pNode.url, pNode.target, pNode.name);
            sb.Append("<ul class=\"dropdown-menu\">\r\n");
            foreach (var node in Nodes)
            {
                GetInnertItems(node);
            }
            sb.Append("</ul></li>\r\n");
        }

    }
}
