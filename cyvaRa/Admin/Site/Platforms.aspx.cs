/*
 * Adds a linked platform from an admin form. On button click it checks the uploaded logo and the
 * name and link text boxes, saves the image in a per-day folder under a tick-based file name, and
 * stores a record holding that image's site-relative path through Common.DBAction. It then sends
 * the browser back to this page. A failed check shows a browser alert and returns before anything
 * is written.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;

namespace cyvaRa.Admin.Site
{
    public partial class Platforms : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {   
        }

        protected void Button1_Click(object sender, EventArgs e)
        {          
            if (ImgUpload.FileContent.Length < 1)
            {
                Alert("您必须上传连接网站的LOGO（宽50px高50px）！");
                return;
            }

            string[] allowType = new string[] { ".jpg", ".png", ".gif", ".jpeg" };
            string date = DateTime.Now.ToString("yyyy-MM-dd");
            string key = DateTime.Now.Ticks.ToString();
            string type = Path.GetExtension(ImgUpload.FileName);

            // Contains compares exactly, so an upper-case extension such as ".JPG" is rejected.
            if (!allowType.Contains(type))
            {
                Alert("只能上传jpg、png、gif、jpeg格式的图片！");
                return;
            }

            // 2097152 bytes is 2 × 1024 × 1024, i.e. 2 MB.
            if (ImgUpload.FileContent.Length > 2097152)//最大2M
            {
                Alert("图片大小必须在2MB以内！");
                return;
            }

            if (string.IsNullOrEmpty(TextBox1.Text) || string.IsNullOrEmpty(TextBox2.Text))
            {
                Alert("网站名称、网址必须填写！");
                return;
            }

            if (TextBox1.Text.Length > 50 || TextBox2.Text.Length > 500)
            {
                Alert("网站名称最多50个字、网址最多500个字！");
                return;
            }

            if (!Directory.Exists(Server.MapPath("~/Images/upload/" + date)))//检测文件夹是否存在，不在则创建
            {
                Directory.CreateDirectory(Server.MapPath("~/Images/upload/" + date));
            }

            // The file is written before the database insert, and Image below repeats this same
            // date/key/type path.
            ImgUpload.SaveAs(Server.MapPath("~/Images/upload/" + date + "/" + key + type));//保存文件
            
            Common.DBAction(db =>
            {
                var platform = new Core.yy_Platforms()
                {
                    Name = TextBox1.Text,
                    Link = TextBox2.Text,
                    Image = "/Images/upload/" + date + "/" + key + type,
                    CreateDate = DateTime.Now
                };
                
                db.AddToyy_Platforms(platform);
                db.SaveChanges();
            });

            // Navigating to the page anew means a browser refresh will not resubmit the form.
            ClientScript.RegisterClientScriptBlock(this.GetType(), "", "window.location.href='/Admin/Site/Platforms.aspx';", true);
        }

        private void Alert(string msg)
        {
            // The tick-based key keeps each alert registration distinct, since a block whose type
            // and key are already registered is skipped.
            ClientScript.RegisterClientScriptBlock(this.GetType(),
                DateTime.Now.Ticks.ToString(), "alert('" + msg + "')", true);
        }
    }
}
