/*
 * Edits one product record: on first load it reads the product named by the id query-string value
 * into the form, and on submit it validates the posted fields and writes them back to the same
 * record. Page_Load only hooks the load-complete handler, so the form is filled after the control
 * tree has loaded. The id travels from the first load to the postback in the pctid hidden field,
 * and the save reads it from there rather than from the query string. When the saved product is on
 * sale, its page is regenerated after the database write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cyvaRa;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using cyvaRa.Core;

namespace cyvaRa.Admin.Product
{
    public partial class Edit : System.Web.UI.Page
    {
        public string errorMsg = "";
        public int _ID;
        public yy_Product p = new yy_Product();
        protected void Page_Load(object sender, EventArgs e)
        {            
            // The handler runs later in the same request, once the load phase has finished.
            this.LoadComplete += new EventHandler(EditProduct_LoadComplete);
        }

        private void EditProduct_LoadComplete(object sender, EventArgs e)
        {
            // A missing or non-numeric id leaves _ID at 0 and writes a script that alerts and
            // redirects to Default.aspx; the method itself keeps running.
            if (!int.TryParse(Request.QueryString["id"], out _ID))
            {
                Response.Write("<script>alert('获取产品编号错误！'); window.location.href='Default.aspx'</script>");
            }

            // On postback the controls hold the user's posted values, so filling them again would
            // overwrite the edits before subBtn_Click reads them.
            if (IsPostBack) return;

            Common.DBAction(db => {
                // FirstOrDefault yields null for an unknown id, and the form then stays empty.
                p = db.yy_Product.Where(a => a.ID == _ID).FirstOrDefault();
            });

            if (p != null)
            {
                PTitle.Text = p.Title;
                Summary.Text = p.Summary;
                Price.Text = p.Price.ToString();
                OnSale.Checked = p.OnSale == 1 ? true : false;
                // The save handler reads the record id back from this hidden field.
                pctid.Value = this._ID.ToString();
                
                TypeIDss.Value = p.TypeIDs;
                Info.Text = p.Info;
                KeyWords.Text = p.KeyWords;
                ShowIndex.Text = p.ShowIndex.ToString();
            }
        }


        /// <summary>
        /// Each failed check sets errorMsg and returns before any database work.
        /// </summary>
        protected void subBtn_Click(object sender, EventArgs e)
        {
            try
            {
                string _Title = PTitle.Text;
                if (string.IsNullOrEmpty(_Title))
                {
                    this.errorMsg = "产品标题不能为空！";
                    return;
                }

                string _KeyWords = KeyWords.Text;
                if (string.IsNullOrEmpty(_KeyWords))
                {
                    this.errorMsg = "产品关键字不能为空！";
                    return;
                }

                string _Summary = Summary.Text;
                if (string.IsNullOrEmpty(_Summary))
                {
                    this.errorMsg = "产品描述不能为空！";
                    return;
                }

                int _ShowIndex = 0;
                // A blank or non-numeric order value falls back to 0.
                if (!int.TryParse(ShowIndex.Text, out _ShowIndex))
                {
                    _ShowIndex = 0;
                }

                if (string.IsNullOrEmpty(TypeIDss.Value))
                {
                    this.errorMsg = "请选择产品分类！";
                    return;
                }

                string[] TypeIDsAry = TypeIDss.Value.Split(',');
                List<long> TypeIDsLst = new List<long>();
                // Pieces that fail to parse, such as the empty strings around leading and trailing
                // commas, are dropped by the empty catch. For example, ",5,12,3," becomes
                // ",3,5,12,".
                foreach (string t in TypeIDsAry)
                {
                    try
                    {
                        TypeIDsLst.Add(long.Parse(t));
                    }
                    catch { }
                }
                // Writing the sorted list back means the parse further down works on the
                // normalized value.
                this.TypeIDss.Value = "," + string.Join(",", TypeIDsLst.OrderBy(a => a).ToArray()) + ",";

                decimal _Price = 0;
                if (!decimal.TryParse(Price.Text, out _Price))
                {
                    this.errorMsg = "产品价格格式错误！";
                    return;
                }

                int _OnSale = OnSale.Checked ? 1 : 0;

                string _Info = Info.Text;
                if (string.IsNullOrEmpty(_Info))
                {
                    this.errorMsg = "产品详情不能为空！";
                    return;
                }

                // HiddenField1 carries a JSON array whose items expose IsDefault and Src.
                List<dynamic> ImgList = Common.DeSerialize_Json<List<dynamic>>(this.HiddenField1.Value);
                if (ImgList == null || ImgList.Count < 1)
                {
                    this.errorMsg = "您必须设置新闻图片。";
                    return;
                }

                // IsDefault is compared as text, so it matches a boolean that prints as "True".
                if (ImgList.Where(a => a.IsDefault.ToString() == "True").FirstOrDefault() == null)
                {
                    this.errorMsg = "您必须设置一张新闻主图。";
                    return;
                }

                // Empty entries are filtered out first, so long.Parse only sees the numbers that
                // were kept above.
                string _TypeIDs = string.Join(",", TypeIDss.Value.Split(',').Where(a => !string.IsNullOrEmpty(a)).Select(a => long.Parse(a)).OrderBy(a => a).ToArray());
                _TypeIDs = "," + _TypeIDs + ",";
                long _pctid = long.Parse(this.pctid.Value);
                Common.DBAction(db => {

                    var p = db.yy_Product.Where(a => a.ID == _pctid).FirstOrDefault();

                    if (p != null)
                    {                        
                        p.Title = _Title;

                        p.KeyWords = _KeyWords;

                        // An order value of -1 uses the product's own ID as its display order.
                        if (_ShowIndex != -1)
                        {
                            p.ShowIndex = _ShowIndex;
                        }
                        else
                        {
                            p.ShowIndex = p.ID;
                        }
                        p.TypeIDs = _TypeIDs;
                        p.DefaultImg = ImgList.Where(a => a.IsDefault.ToString() == "True").FirstOrDefault().Src.ToString();
                        // Any image whose Src equals the default image is left out of this list,
                        // including duplicates of it.
                        p.ImgList = String.Join(",", ImgList.Where(a => a.Src.ToString() != p.DefaultImg).Select(a => a.Src.ToString()).ToArray());
                        p.Price = _Price;
                        p.Summary = _Summary;
                        p.Info = _Info;                        
                        p.OnSale = _OnSale;


                        db.SaveChanges();
                    }
                    else
                    {
                        // Setting the id to zero signals that no record was found, which skips the
                        // page rebuild below.
                        _pctid = 0;
                    }
                });

                if (_pctid != 0 && OnSale.Checked)
                {
                    // The template id comes from the Master_ProductInfo setting, and only this
                    // product's page is rebuilt.
                    Common.BuidPage(long.Parse(Global.Settings["Master_ProductInfo"]), new long[] { _pctid });
                }

                ClientScript.RegisterClientScriptBlock(this.GetType(), "", "alert('更新成功！'); window.location.href='/Admin/Product/Default.aspx'", true);
            }
            catch (Exception ex)
            {
                // Any exception from parsing, deserializing, the database or the page build ends
                // up in errorMsg.
                errorMsg = ex.Message;
                return;
            }
            
        }
    }
}
