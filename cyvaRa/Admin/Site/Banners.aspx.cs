/*
 * Lists, adds and deletes banners while keeping a slide-show config.xml in step with the banner
 * table. Page_Load only hooks Banners_LoadComplete, which performs a delete given in the query
 * string and then fills DBView. Button1_Click checks the upload and both text boxes, reports the
 * first failure in errorMsg, saves the image (optionally as a watermarked copy) and inserts the
 * row. After each insert or delete, RenderBannerConfig rereads the table and rewrites config.xml.
 */
namespace cyvaRa.Admin.Site
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Text;

    public class Banners : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form2;
        /// <summary>
        /// Filled in Banners_LoadComplete with every banner, highest ID first; it is empty until
        /// that event runs.
        /// </summary>
        public System.Collections.Generic.List<cyvaRa.Core.yy_Banner> DBView = new System.Collections.Generic.List<cyvaRa.Core.yy_Banner>();
        /// <summary>
        /// Holds the message of the first failed check in Button1_Click; it stays empty otherwise.
        /// </summary>
        public string errorMsg = "";
        protected System.Web.UI.WebControls.Button Button1;
        protected System.Web.UI.WebControls.TextBox BannerHref;
        protected System.Web.UI.WebControls.FileUpload FileUpload1;
        protected System.Web.UI.WebControls.TextBox BannerTitle;
        public string[] RadomNode = new string[] {
        " <transition num=\"6\" slicing=\"vertical\" direction=\"up\" shader=\"flat\" delay=\"0.05\" z_multiplier=\"4\" />", 
        "<transition num=\"4\" direction=\"right\" shader=\"flat\" />", 
        "<transition num=\"3\" slicing=\"vertical\" direction=\"down\"/>", 
        "<transition num=\"3\" slicing=\"vertical\" direction=\"down\" />"
     };
        public Banners()
        {
        }

        /// <summary>
        /// Runs at LoadComplete, which comes after postback events such as Button1_Click, so a
        /// banner just added is already in the list it reads.
        /// </summary>
        private void Banners_LoadComplete(object sender, System.EventArgs e)
        {
            // A delete needs action=del and a non-empty id; any other request only loads the list.
            if (Request.QueryString["action"] == "del" && !string.IsNullOrEmpty(Request.QueryString["id"]))
            {
                int BannerID;
                // A non-numeric id skips the delete but still falls through to the redirect below.
                if (int.TryParse(Request.QueryString["id"], out BannerID))
                {
                    Common.DBAction(delegate (cyvaRa.Core.cyvaRaEntities db) {
                        cyvaRa.Core.yy_Banner banner = (from a in db.yy_Banner
                            where a.ID == BannerID
                            select a).FirstOrDefault();
                        if (banner != null)
                        {
                            // ImgPath is stored with a leading slash, e.g. /Images/Banner/x.jpg,
                            // so prefixing ~ gives an app-relative path for MapPath; a failed file
                            // delete is swallowed and the row is still removed.
                            if (System.IO.File.Exists(base.Server.MapPath("~" + banner.ImgPath)))
                            {
                                try
                                {
                                    System.IO.File.Delete(base.Server.MapPath("~" + banner.ImgPath));
                                }
                                catch
                                {
                                }
                            }
                            db.DeleteObject(banner);
                            db.SaveChanges();
                        }
                    });
                    // Rebuilt after the delete so config.xml no longer lists the removed slide.
                    this.RenderBannerConfig();
                }
                // Response.Redirect(string) ends the response, so the list query below is not
                // reached on a delete request; the target URL has no query string, so reloading it
                // does not delete again.
                base.Response.Redirect("~/Admin/Site/Banners.aspx");
            }
            Common.DBAction(delegate (cyvaRa.Core.cyvaRaEntities db) {
                this.DBView = (from a in db.yy_Banner
                    orderby a.ID descending
                    select a).ToList();
            });
        }

        protected void Button1_Click(object sender, System.EventArgs e)
        {
            if (this.FileUpload1.HasFile)
            {
                // Only the extension is checked, compared in lower case: Photo.JPG gives .jpg and
                // passes, while .bmp is rejected.
                string[] allowType = new string[] { ".jpg", ".png", ".gif", ".jpeg" };
                if (allowType.Contains(System.IO.Path.GetExtension(this.FileUpload1.FileName).ToLowerInvariant()))
                {
                    string _BannerHref = this.BannerHref.Text;
                    if (!string.IsNullOrEmpty(_BannerHref))
                    {
                        string _BannerTitle = this.BannerTitle.Text;
                        // Title must be 1 to 50 characters; 51 characters fails here.
                        if (!string.IsNullOrEmpty(_BannerTitle) && (_BannerTitle.Length <= 50))
                        {
                            // The stored name is the current tick count plus the original
                            // extension, case kept.
                            string _Name = DateTime.Now.Ticks.ToString() + System.IO.Path.GetExtension(this.FileUpload1.FileName);
                            string SavePath = base.Server.MapPath("~/Images/Banner/" + _Name);
                            this.FileUpload1.SaveAs(SavePath);
                            if (Global.Settings["EnabelWatermark"].Equals("true"))
                            {
                                Image _src = Image.FromFile(SavePath);
                                string iconPath = base.Server.MapPath("~" + Global.Settings["watermark"]);
                                string TdirPath = System.IO.Path.GetDirectoryName(SavePath);
                                // The watermarked copy gets a new GUID name in the same folder,
                                // and _Name is reassigned so the row stored below points at the
                                // copy, not the deleted upload.
                                _Name = Guid.NewGuid().ToString() + System.IO.Path.GetExtension(SavePath);
                                string SavePath2 = TdirPath + @"\" + _Name;
                                cyvaRa.Core.Watermark.AddImageSignPic(_src, SavePath2, iconPath, 5, 100, 6);
                                // AddImageSignPic disposes _src, which Image.FromFile kept open, so the
                                // upload can be deleted.
                                System.IO.File.Delete(SavePath);
                            }
                            Common.DBAction(delegate (cyvaRa.Core.cyvaRaEntities db) {
                                cyvaRa.Core.yy_Banner model = new cyvaRa.Core.yy_Banner {
                                    Title = _BannerTitle,
                                    CreateDate = DateTime.Now,
                                    Href = _BannerHref,
                                    ImgPath = "/Images/Banner/" + _Name
                                };
                                db.AddToyy_Banner(model);
                                db.SaveChanges();
                            });
                            this.RenderBannerConfig();
                            this.ClientScript.RegisterClientScriptBlock(base.GetType(), "", "alert('添加成功！'); window.location.href='/Admin/Site/Banners.aspx'", true);
                        }
                        else
                        {
                            this.errorMsg = "广告标题必须在1-50个字之内！";
                        }
                    }
                    else
                    {
                        this.errorMsg = "链接地址不能为空！";
                    }
                }
                else
                {
                    this.errorMsg = "只能上传jpg、png、gif、jpeg格式的图片！";
                }
            }
            else
            {
                this.errorMsg = "必须上传产品图片";
            }
        }

        protected void Page_Load(object sender, System.EventArgs e)
        {
            // Page_Load runs on every request, postbacks included, so the LoadComplete handler is
            // attached each time.
            this.LoadComplete += new EventHandler(this.Banners_LoadComplete);
        }

        /// <summary>
        /// Rebuilds config.xml from every banner, newest first; with no banners it holds no slide.
        /// </summary>
        public void RenderBannerConfig()
        {
            List<cyvaRa.Core.yy_Banner> banners = new List<cyvaRa.Core.yy_Banner>();
            // Reads the table itself rather than DBView, because both callers run before
            // Banners_LoadComplete fills DBView on the delete and add paths.
            Common.DBAction(delegate (cyvaRa.Core.cyvaRaEntities db) {
                banners = (from a in db.yy_Banner
                    orderby a.ID descending
                    select a).ToList();
            });
            StringBuilder content = new StringBuilder();
            foreach (cyvaRa.Core.yy_Banner banner in banners)
            {
                content.AppendLine("<slide>");
                // SecurityElement.Escape turns &, <, >, quotes and apostrophes into entities, so
                // a?x=1&y=2 becomes a?x=1&amp;y=2 and the XML stays well formed.
                content.AppendLine("<url>" + System.Security.SecurityElement.Escape(banner.ImgPath) + "</url>");
                content.AppendLine("<link>" + System.Security.SecurityElement.Escape(banner.Href) + "</link>");
                content.AppendLine("</slide>");
                // Random.Next has an exclusive upper bound, so it picks an index from 0 to
                // Length-1, here 0 to 3.
                content.AppendLine(this.RadomNode[Global.Random.Next(0, this.RadomNode.Length)]);
            }
            string FilePath = base.Server.MapPath("~/Images/Banner/config.xml");
            // append false truncates the old file; Encoding.UTF8 writes a byte order mark,
            // matching the utf-8 declaration.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(FilePath, false, System.Text.Encoding.UTF8))
            {
                sw.Write("<?xml version=\"1.0\" encoding=\"utf-8\" ?><cu3er><settings><prev_button><defaults round_corners=\"5,5,5,5\"/><tweenOver tint=\"0xFFFFFF\" scaleX=\"1.1\" scaleY=\"1.1\"/><tweenOut tint=\"0x000000\" /></prev_button><prev_symbol><tweenOver tint=\"0x000000\" /></prev_symbol><next_button><defaults round_corners=\"5,5,5,5\"/>\t\t\t<tweenOver tint=\"0xFFFFFF\"  scaleX=\"1.1\" scaleY=\"1.1\"/><tweenOut tint=\"0x000000\" /></next_button><next_symbol><tweenOver tint=\"0x000000\" /></next_symbol></settings><slides>" + content.ToString() + "</slides></cu3er>");
            }
        }
    }
}
