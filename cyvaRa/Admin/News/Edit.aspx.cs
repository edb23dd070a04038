/*
 * Edits one news record from the yy_News table, identified by the "id" query value. Page_Load only
 * registers EditNews_LoadComplete; on the first GET that handler loads the record and fills the
 * form controls, keeping the id in the newsid hidden field. On postback, subBtn_Click validates
 * the fields, reads the image list from HiddenField1 as JSON, and saves the record again by that
 * hidden id. If the record is shown, it then calls Common.BuidPage for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data.Entity.Core.Objects;
using cyvaRa.Core;


namespace cyvaRa.Admin.News
{
    /// <summary>
    /// 新闻管理Edit
    /// </summary>
    public partial class Edit : System.Web.UI.Page
    {
        /// <summary>
        /// Filled from the "id" query value on every request; stays 0 if parsing fails.
        /// </summary>
        public int _ID;
        /// <summary>
        /// Set by subBtn_Click when a check fails; the click then returns without saving.
        /// </summary>
        public string errorMsg = "";
        /// <summary>
        /// Holds the record loaded for display; it becomes null when no row matches _ID.
        /// </summary>
        public yy_News p = new yy_News();
        protected void Page_Load(object sender, System.EventArgs e)
        {
            // LoadComplete fires after postback events, so on a postback subBtn_Click runs before
            // this handler.
            LoadComplete += new EventHandler(EditNews_LoadComplete);


        }

        void EditNews_LoadComplete(object sender, EventArgs e)
        {
            #region 获取新闻实体

            if (!int.TryParse(this.Request.QueryString["id"], out _ID))
            {
                // Only writes an alert script; the method goes on, and the lookup below uses _ID =
                // 0.
                this.Response.Write("<script>alert('获取新闻编号错误！'); window.location.href='Default.aspx'</script>");
            }

            #endregion

            if (!IsPostBack)
            {
                #region 初始化编辑页面

                Common.DBAction((db) =>
                {
                    p = db.yy_News.Where(a => a.ID ==this._ID).FirstOrDefault();
                });
                

                if (p != null)
                {
                    this.PTitle.Text = p.Title;
                    this.Summary.Text = p.Summary;
                    this.KeyWrods.Text = p.KeyWords;
                    this.ShowIndex.Text = p.ShowIndex.ToString();
                    this.Info.Text = p.Info;
                    // Stored type ids are wrapped in commas, so ",1,3," is shown as "1,3".
                    if (p.TypeIDs.First() == ',' && p.TypeIDs.Last() == ',')
                    {
                        this.TypeIDss.Value = p.TypeIDs.Substring(1, p.TypeIDs.Length - 2);
                    }
                    else
                    {
                        this.TypeIDss.Value = p.TypeIDs;

                    }
                    this.OnSale.Checked = p.IsShow == 1 ? true : false;
                    this.newsid.Value = _ID.ToString();
                }

                #endregion
            }
        }
        #region 事件

        protected void subBtn_Click(object sender, EventArgs e)
        {
            try
            {
                #region __单数据
                var _PTitle = PTitle.Text;
                if (String.IsNullOrEmpty(_PTitle))
                {
                    errorMsg = "新闻标题不得为空。";
                    return;
                }
                if (_PTitle.Length > 50)
                {
                    errorMsg = "新闻标题最多50个字。";
                    return;
                }

                var _Summary = Summary.Text;
                if (String.IsNullOrEmpty(_Summary))
                {
                    errorMsg = "新闻简介不得为空！";
                    return;
                }
                if (_Summary.Length > 200)
                {
                    errorMsg = "新闻简介最多200个字。";
                    return;
                }

                var _Info = Info.Text;
                if (String.IsNullOrEmpty(_Info))
                {
                    errorMsg = "新闻详情不得为空！";
                    return;
                }



                var _KeyWords = KeyWrods.Text;
                if (String.IsNullOrEmpty(_KeyWords))
                {
                    errorMsg = "新闻关键字不得为空！";
                    return;
                }

                // -1 marks "no usable value"; an entry of -1 itself is treated the same way.
                var _ShowIndex = -1;
                if (!int.TryParse(ShowIndex.Text, out _ShowIndex))
                {
                    _ShowIndex = -1;
                }


                var _OnSale = OnSale.Checked == true ? 1 : 0;
                // The id comes from the hidden field written on first load, not from the query
                // string.
                var _newsid = long.Parse(this.newsid.Value);
                // Each item must carry IsDefault and Src members, which are read below.
                var ImgList = Common.DeSerialize_Json<List<dynamic>>(this.HiddenField1.Value);
                if (ImgList == null || ImgList.Count < 1)
                {
                    this.errorMsg = "您必须设置新闻图片。";
                    return;

                }
                // IsDefault is compared as the string "True", so both a JSON true and the text
                // "True" count.
                if (ImgList.Where(a => a.IsDefault.ToString() == "True").FirstOrDefault() == null)
                {
                    this.errorMsg = "您必须设置一张新闻主图。";
                    return;

                }

                // Empty parts are dropped and ids are sorted. "3,,1" becomes "1,3". A non-numeric
                // part makes long.Parse throw, and the catch below reports that.
                var _TypeIDs =string.Join(",", TypeIDss.Value.Split(',').Where(a => !string.IsNullOrEmpty(a)).Select(a => long.Parse(a)).OrderBy(a=>a).ToArray());
                // Restores the comma-wrapped form that the load path strips. An empty input gives
                // ",,".
                _TypeIDs = "," + _TypeIDs + ",";









                Common.DBAction((db) =>
                {
                    var p = db.yy_News.Where(a => a.ID == _newsid).FirstOrDefault();
                    if (p != null)
                    {
                        p.Info = _Info;
                        p.IsShow =_OnSale;
                        if (_ShowIndex!=-1)
                        {
                            p.ShowIndex = _ShowIndex;
                        }
                        else
                        {
                            // With no valid index entered, the order falls back to the record's
                            // own ID.
                            p.ShowIndex = p.ID;
                            
                        }
                        p.Summary = _Summary;
                        p.KeyWords = _KeyWords;

                        p.TypeIDs = _TypeIDs;
                        // The first image flagged as default becomes the main image.
                        p.DefaultImg = ImgList.Where(a => a.IsDefault.ToString() == "True").FirstOrDefault().Src.ToString();
                        
                        // Every other image's Src is joined with commas. Any image whose Src
                        // equals the main image is left out, duplicates included.
                        p.ImgList = String.Join(",", ImgList.Where(a => a.Src.ToString() != p.DefaultImg).Select(a =>  a.Src.ToString()).ToArray());
                        p.Title = _PTitle;
                        db.SaveChanges();

                    }
                    else
                    {
                        // A missing record sets the id to 0, so no page is built below.
                        _newsid = 0;
                    }

                });
                #endregion



                if (_newsid != 0 && OnSale.Checked == true)
                {
                   // Runs only for a saved record that is marked shown. It passes the
                   // Master_NewsInfo setting as a long together with this single news id.
                   Common.BuidPage(long.Parse(Global.Settings["Master_NewsInfo"]),new long[]{ _newsid});
                }

                this.ClientScript.RegisterClientScriptBlock(this.GetType(), "", "alert('更新成功！'); window.location.href='Default.aspx'", true);

            }
            catch (Exception ex)
            {
                // The message is JavaScript-encoded so quotes in it cannot break the alert string.
                this.ClientScript.RegisterClientScriptBlock(this.GetType(), "", "alert('" + HttpUtility.JavaScriptStringEncode(ex.Message) + "'); window.location.href='Default.aspx'", true);


            }
        }
        #endregion
    }
}
