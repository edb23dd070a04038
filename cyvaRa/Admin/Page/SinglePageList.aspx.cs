/*
 * Button1 adds a yy_SinglePage with the name typed in TextBox1 and then reloads
 * SinglePageList.aspx, so the page starts fresh.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using cyvaRa.Core.Component;
using cyvaRa.Core;

namespace cyvaRa.Admin.Page
{
    public class SinglePageList : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }

        protected void Button1_Click(object sender, EventArgs e)
        {
            string PageName = "";
            // The name is trimmed before the length test, so a box holding only spaces fails with
            // length 0; 50 characters pass and 51 fail.
            if (string.IsNullOrEmpty(TextBox1.Text) || TextBox1.Text.Trim().Length > 50 || TextBox1.Text.Trim().Length < 1)
            {
                ClientScript.RegisterClientScriptBlock(this.GetType(), "", "alert('页面名称不能为空,1至50个字。');window.location.href='SinglePageList.aspx';", true);
                return;
            }
            else
            {
                PageName = TextBox1.Text.Trim();
            }
            Common.DBAction(delegate (cyvaRaEntities db) {
                // Looking up by exact name means an existing name changes nothing, but the page is
                // still reloaded.
                yy_SinglePage p = db.yy_SinglePage.Where(a => a.PageName == PageName).FirstOrDefault();
                if (p == null)//只添加不重复的页面
                {
                    p = new yy_SinglePage();
                    p.PageName = PageName;
                    // New pages start with empty Info, which SinglePage later fills in.
                    p.Info = "";
                    p.CreateDate = DateTime.Now;
                    db.AddToyy_SinglePage(p);
                    db.SaveChanges();
                }
            });

            ClientScript.RegisterClientScriptBlock(this.GetType(), "", "window.location.href='SinglePageList.aspx';", true);
        }

		protected System.Web.UI.HtmlControls.HtmlForm form1;
		protected TextBox TextBox1;
		protected Button Button1;
		protected GridView GridView1;
		protected SqlDataSource SqlDataSource1;

    }
}
