/*
 * Edits the Info text of one yy_SinglePage record. On the first load, after LoadComplete, it reads
 * the record named by the id query value into the Info box and stores its ID in the newsid hidden
 * field. Postbacks skip that step so the user's edits are kept. subBtn_Click then reads the ID
 * back from newsid, not from the query string, and saves the box text to that record.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Linq;
using cyvaRa.Core;

namespace cyvaRa.Admin.Page
{
    public class SinglePage : System.Web.UI.Page
    {
        public int _ID;
        public string errorMsg = "";
        public string _PageName = string.Empty;

        protected void Page_Load (object sender, EventArgs e)
        {
            // The handler runs at LoadComplete, which comes after postback events such as
            // subBtn_Click.
            LoadComplete += SinglePage_LoadComplete;
        }
		
        private void SinglePage_LoadComplete(object sender, EventArgs e)
        {
            if (!int.TryParse(Request.QueryString["id"], out _ID))
            {
                Response.Write("<script>window.location.href='SinglePageList.aspx'</script>");
            }
            if (IsPostBack)
                return;

            yy_SinglePage p = new yy_SinglePage();
            Common.DBAction(delegate (cyvaRaEntities db) {
                p = db.yy_SinglePage.Where(a => a.ID == _ID).FirstOrDefault();
            });
            if (p != null)
            {
                Info.Text = p.Info;
                _PageName = p.PageName;
                newsid.Value = _ID.ToString();
            }
            else
            {
                // A missing record shows an alert and sends the browser to
                // /Admin/Site/Default.aspx.
                ClientScript.RegisterClientScriptBlock(this.GetType(), "", "alert('不存在的页面！'); window.location.href='/Admin/Site/Default.aspx';", true);
            }
            
        }

        protected void subBtn_Click(object sender, EventArgs e)
        {
            string _Info = Info.Text;
            // An empty box stops the save and sets errorMsg for the markup.
            if (string.IsNullOrEmpty(_Info))
            {
                errorMsg = "内容不得为空";
                return;
            }

            Common.DBAction(delegate (cyvaRaEntities db) {
                long _newsid = 0;
                // A non-numeric newsid ends the update without saving.
                if (!long.TryParse(newsid.Value, out _newsid))
                    return;
                yy_SinglePage p = db.yy_SinglePage.Where(a => a.ID == _newsid).FirstOrDefault();
                if (p != null)
                {
                    p.Info = _Info;
                    db.SaveChanges();
                }
            });

            ClientScript.RegisterClientScriptBlock(this.GetType(), "", "alert('更新成功！');", true);
        }

        protected TextBox Info;
        protected HiddenField newsid;
        protected Button subBtn;
		protected System.Web.UI.HtmlControls.HtmlForm form1;




    }
}
