/*
 * Admin page for the friend-link list: it shows the links, deletes one when asked through the
 * query string, and adds one from a form with an uploaded logo. Page_Load only subscribes
 * Default_LoadComplete, so deletion and list loading run after control events such as
 * Button1_Click. Button1_Click checks the fields, saves the image under ~/Images/FriendLink with a
 * name built from the current ticks, inserts the row, then reloads the page from the browser.
 * DBView holds the rows read in Default_LoadComplete, newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using cyvaRa.Core;

namespace cyvaRa.Admin.FriendLink {
    public partial class Default : System.Web.UI.Page {
        /// <summary>
        /// Stays empty unless one of the checks in Button1_Click fails, and then holds that check's
        /// message.
        /// </summary>
        public string errorMsg = "";
        public List<yy_FriendLink> DBView = new List<yy_FriendLink>();
        protected void Page_Load(object sender, EventArgs e) {
            // The handler is attached again on every request, because the page object is new each
            // time.
            this.LoadComplete += new EventHandler(Default_LoadComplete);
        }
        private void Default_LoadComplete(object sender, EventArgs e) {
            // The delete branch always ends in a redirect, even when the id is not a number or no
            // row matches.
            if (Request.QueryString["action"] == "del" && !string.IsNullOrEmpty(Request.QueryString["id"])) {
                int _ID;
                if (int.TryParse(Request.QueryString["id"], out _ID)) {
                    Common.DBAction((db) => {
                        yy_FriendLink Menu = db.yy_FriendLink.Where(a => a.ID == _ID).FirstOrDefault();
                        if (Menu != null) {
                            // SiteLogo is stored as a root-relative path such as
                            // "/Images/FriendLink/123.png", so a leading "~" lets MapPath resolve
                            // it. Errors while deleting the file are ignored, so the row is still
                            // removed.
                            if (File.Exists(Server.MapPath("~" + Menu.SiteLogo))) {
                                try {
                                    File.Delete(Server.MapPath("~" + Menu.SiteLogo));
                                }
                                catch { }
                            }
                            db.DeleteObject(Menu);
                            db.SaveChanges();
                        }
                    });
                }
                // Redirecting to the bare URL removes action=del, so a reload does not repeat the
                // delete. This overload ends the response, so the list query below does not run on
                // this path.
                Response.Redirect("~/Admin/FriendLink/Default.aspx");
            }
            Common.DBAction((db) => {
                DBView = db.yy_FriendLink.OrderByDescending(a => a.ID).ToList();
            });
        }

        protected void Button1_Click(object sender, EventArgs e) {
            #region 验证
            string FriendLink = TextBox2.Text;
            if (string.IsNullOrEmpty(FriendLink)) {
                errorMsg = "链接地址不能为空！"; return;
            }
            string FriendName = TextBox1.Text;
            if (string.IsNullOrEmpty(FriendName) || FriendName.Length > 50) {
                errorMsg = "网站名称必须在1-50个字之内！"; return;
            }
            int _ShowIndex = 0;
            // Negative numbers pass this check; -1 has a special meaning when the row is saved.
            if (string.IsNullOrEmpty(TextBox3.Text) || !int.TryParse(TextBox3.Text, out _ShowIndex)) {
                errorMsg = "显示位置必须为数字！"; return;
            }
            // The folder is created before the upload is checked, so it exists even when
            // validation fails after this point.
            if (!Directory.Exists(Server.MapPath("~/Images/FriendLink/"))) {
                Directory.CreateDirectory(Server.MapPath("~/Images/FriendLink/"));
            }
            if (!ImgUpload.HasFile) {
                errorMsg = "必须上传网站图片"; return;
            }

            string[] filter = new string[] { ".jpg", ".png", ".gif", ".jpeg" };
            // Ticks give a numeric file name that changes with each request, so the client's file
            // name is used only for its extension.
            string ImgName = DateTime.Now.Ticks.ToString();
            string extension = Path.GetExtension(ImgUpload.FileName);
            // The comparison is case-sensitive, so ".JPG" or ".Png" fails this check.
            if (!filter.Contains(extension)) {
                errorMsg = "只能上传jpg、png、gif、jpeg格式的图片！"; return;
            }
            string _Name = ImgName + extension;
            string savepath = Server.MapPath("~/Images/FriendLink/" + _Name);
            // The image is written to disk before the database insert, so it stays on disk if the
            // insert throws.
            ImgUpload.SaveAs(savepath);
            #endregion

            Common.DBAction((db) => {
                yy_FriendLink model = new yy_FriendLink() {
                    FriendName = TextBox1.Text,
                    FriendLink = TextBox2.Text,
                    SiteLogo = "/Images/FriendLink/" + _Name,
                    ShowIndex = _ShowIndex
                };
                db.AddToyy_FriendLink(model);
                db.SaveChanges();
                // A ShowIndex of -1 means "use the row's own ID". The ID only exists after the
                // first SaveChanges, so a second save is needed. For example, a new row given ID
                // 12 ends with ShowIndex 12.
                if (model.ShowIndex == -1) {
                    model.ShowIndex = model.ID;
                    db.SaveChanges();
                }
            });
            // Reloads the page from the browser, so the list shows the new row and a refresh does
            // not post the form again.
            ClientScript.RegisterClientScriptBlock(GetType(), "", "window.location.href='/Admin/FriendLink/Default.aspx';", true);
        }
    }
}
