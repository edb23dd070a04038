/*
 * Handles the news-creation form. On submit, subBtn_Click checks the title, summary, detail,
 * keywords and images, and stops at the first failure with a message in errorMsg. If all pass, it
 * saves one yy_News row through Common.DBAction, reading the images as JSON from HiddenField1 and
 * the type IDs as a comma list from ServerTypeIDs. A shown item then gets a page built by
 * Common.BuidPage, and the browser is sent back to Default.aspx with an alert, whether the save
 * succeeded or threw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using cyvaRa.Core;

namespace cyvaRa.Admin.News
{
    public partial class Add : System.Web.UI.Page
    {


        /// <summary>
        /// Each failed check sets this and returns, so nothing is saved and no alert or redirect is
        /// registered.
        /// </summary>
        public string errorMsg = "";
        protected void Page_Load(object sender, EventArgs e)
        {

        }

        protected void subBtn_Click(object sender, EventArgs e)
        {
            try
            {
                var _PTitle = PTitle.Text;
                if (string.IsNullOrEmpty(_PTitle))
                {
                    this.errorMsg = "新闻标题不得为空！";
                    return;
                }
                if (_PTitle.Length > 50)
                {
                    this.errorMsg = "新闻标题最多50个字。";
                    return;
                }                

                var _Summary = Summary.Text;
                if (string.IsNullOrEmpty(_Summary))
                {
                    this.errorMsg = "新闻简介不得为空！";
                    return;
                }
                if (_Summary.Length > 200)
                {
                    this.errorMsg = "新闻简介最多200个字。";
                    return;
                }


                var _Info = Info.Text;
                if (string.IsNullOrEmpty(_Info))
                {
                    this.errorMsg = "新闻详情不得为空！";
                    return;
                }

                var _KeyWords = KeyWrods.Text;
                if (string.IsNullOrEmpty(_KeyWords))
                {
                    this.errorMsg = "新闻关键字不得为空！";
                    return;
                }

                var _ShowIndex = 0;
                // Blank or non-numeric input quietly becomes 0 instead of raising an error.
                if (!int.TryParse(ShowIndex.Text, out _ShowIndex))
                {
                    _ShowIndex = 0;
                }
                var _OnSale = OnSale.Checked ? 1 : 0;
                long DataID = 0;
                // Drops empty entries, parses the rest as long and sorts them numerically, so
                // "12,,3" becomes "3,12". A non-numeric entry throws and ends up in the catch
                // block.
                var _TypeIDs = string.Join(",", ServerTypeIDs.Value.Split(',').Where(a => !string.IsNullOrEmpty(a)).Select(a => long.Parse(a)).OrderBy(a => a).ToArray());
                // Wraps the list in commas, so "3,12" is stored as ",3,12,"; empty input is stored
                // as ",,".
                _TypeIDs = "," + _TypeIDs + ",";
                var ImgList = Common.DeSerialize_Json<List<dynamic>>(HiddenField1.Value);
                if (ImgList == null || ImgList.Count < 1)
                {
                    this.errorMsg = "您必须设置新闻图片。";
                    return;
                }
                // At least one image must have an IsDefault value that renders as "True".
                if (ImgList.Where(a => a.IsDefault.ToString() == "True").FirstOrDefault() == null)
                {
                    this.errorMsg = "您必须设置一张新闻主图。";
                    return;
                }
                Common.DBAction((cyvaRaEntities db) =>
                {
                    yy_News p = new yy_News();
                    p.CreateDate = DateTime.Now;
                    p.Info = _Info;
                    p.IsShow = _OnSale;
                    p.TypeIDs = _TypeIDs;
                    p.ShowIndex = _ShowIndex;
                    p.KeyWords = _KeyWords;
                    p.Summary = _Summary;
                    p.LookCount = 0;
                    // If several images are marked default, the first one's Src becomes the main
                    // image.
                    p.DefaultImg = ImgList.Where(a => a.IsDefault.ToString() == "True").FirstOrDefault().Src.ToString();
                    p.Title = _PTitle;

                    // Stores the remaining sources, comma-joined; any image whose Src equals the
                    // main image's is left out too.
                    p.ImgList = string.Join(",", ImgList.Where(a => a.Src.ToString() != p.DefaultImg).Select(a => a.Src.ToString()).ToArray());
                    db.AddToyy_News(p);

                    // The first save assigns p.ID, which DataID copies out for the page build
                    // below.
                    db.SaveChanges();
                    DataID = p.ID;
                    // A ShowIndex of -1 is replaced by the new row's ID, which needs a second
                    // save; for example, ID 57 gives ShowIndex 57.
                    if (p.ShowIndex == -1)
                    {
                        p.ShowIndex = p.ID;
                        db.SaveChanges();
                    }
                });

                if (OnSale.Checked)
                {
                    // Only shown items get a page built, using the template ID read from
                    // Global.Settings.
                    Common.BuidPage(long.Parse(Global.Settings["Master_NewsInfo"]), new long[] { DataID });
                }
                ClientScript.RegisterClientScriptBlock(this.GetType(), "", "alert('添加成功！'); window.location.href='Default.aspx'", true);
            }
            catch (Exception ex)
            {
                // The message is JavaScript-encoded so it can sit inside the alert string, and the
                // page still redirects after a failure.
                ClientScript.RegisterClientScriptBlock(this.GetType(), "", "alert('" + HttpUtility.JavaScriptStringEncode(ex.Message) + "'); window.location.href='Default.aspx'", true);
            }
        }

    }

    public class NewsTemp
    {
        public long ID;
        public string Title;
        public string TypeName;
        public int IsShow;
        public DateTime CreateDate;
    }
}
