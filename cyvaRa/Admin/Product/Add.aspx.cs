/*
 * Creates a new product from the admin form. The submit handler checks the title, keywords,
 * summary, categories, price, image JSON and description in that order, stops at the first failure
 * and leaves its message in errorMsg. Category IDs are parsed, sorted and wrapped in commas. The
 * product is saved through Common.DBAction. If it is on sale, a page is built for the new ID. A
 * script then alerts and sends the browser to the product list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using cyvaRa.Core;

namespace cyvaRa.Admin.Product
{
    public partial class Add : System.Web.UI.Page
    {
        /// <summary>
        /// Stays empty on success; set by the first failed check or by the catch block.
        /// </summary>
        public string errorMsg = "";

        protected void Page_Load(object sender, EventArgs e)
        {
            // The hidden field is cleared only on the first request, so categories chosen before a
            // postback are kept.
            if (!IsPostBack)
            {
                ServerTypeIDs.Value = "";
            }
        }

        protected void subBtn_Click(object sender, EventArgs e)
        {
            try
            {
                string _Title = PTitle.Text;
                if (string.IsNullOrEmpty(_Title))
                {
                    errorMsg = "产品名称不能为空！";
                    return;
                }
                // Length counts UTF-16 characters, so a 50-character Chinese title passes.
                if (_Title.Length > 50)
                {
                    errorMsg = "产品标题最多50个字。";
                    return;
                }
                string _KeyWords = KeyWords.Text;
                if (string.IsNullOrEmpty(_KeyWords))
                {
                    errorMsg = "关键字不能为空！";
                    return;
                }

                string _Summary = Summary.Text;
                if (string.IsNullOrEmpty(_Summary))
                {
                    errorMsg = "产品简介不能为空！";
                    return;
                }
                if (_Summary.Length > 200)
                {
                    errorMsg = "产品简介最多200个字。";
                    return;
                }


                if (string.IsNullOrEmpty(ServerTypeIDs.Value))
                {
                    errorMsg = "必须选择分类！";
                    return;
                }

                //对产品分类进行排序
                string[] TypeIDsAry = ServerTypeIDs.Value.Split(',');
                // Entries that fail to parse, such as empty ones, are silently dropped.
                List<long> TypeIDsLst = new List<long>();
                foreach (var item in TypeIDsAry)
                {
                    try
                    {
                        TypeIDsLst.Add(long.Parse(item));
                    }
                    catch { }
                }
                // Written back at once so a later failed check redisplays the normalized list,
                // e.g. "5,,12,3" becomes ",3,5,12,".
                ServerTypeIDs.Value = "," + string.Join(",", TypeIDsLst.OrderBy(a => a).ToArray()) + ",";

                int _ShowIndex = 0;
                // A blank or non-numeric sort value falls back to 0.
                if (!int.TryParse(ShowIndex.Text, out _ShowIndex))
                {
                    _ShowIndex = 0;
                }


                decimal _Price = 0;
                if (!decimal.TryParse(Price.Text, out _Price))
                {
                    errorMsg = "产品价格格式错误";
                    return;
                }

                //产品图片
                List<dynamic> ImgList = Common.DeSerialize_Json<List<dynamic>>(HiddenField1.Value);
                // The hidden field carries a JSON array of image objects, each read for Src and
                // IsDefault.
                if (ImgList == null || ImgList.Count < 1)
                {
                    errorMsg = "您必须设置新闻图片。";
                    return;
                }
                // An image counts as the main one only when IsDefault's string form is exactly
                // "True".
                if (ImgList.Where(a => a.IsDefault.ToString() == "True").FirstOrDefault() == null)
                {
                    errorMsg = "您必须设置一张新闻主图。";
                    return;
                }

                int _OnSale = OnSale.Checked ? 1 : 0;

                string _Info = Info.Text;
                if (string.IsNullOrEmpty(_Info))
                {
                    errorMsg = "产品描述不能为空！";
                    return;
                }


                string _TypeIDs = string.Join(",", ServerTypeIDs.Value.Split(',').Where(a => !string.IsNullOrEmpty(a)).Select(a => long.Parse(a)).OrderBy(a => a).ToArray());
                _TypeIDs = "," + _TypeIDs + ",";

                long DataID = 0;
                Common.DBAction(db =>
                {
                    yy_Product p = new yy_Product()
                    {
                        Title = _Title,
                        KeyWords = _KeyWords,
                        TypeIDs = _TypeIDs,
                        DefaultImg = ImgList.Where(a => a.IsDefault.ToString() == "True").FirstOrDefault().Src.ToString(),
                        Price = _Price,
                        LookCount = 0,
                        ShowIndex = _ShowIndex,
                        Summary = _Summary,
                        Info = _Info,
                        OnSale = _OnSale,
                        CreateDate = DateTime.Now,
                    };
                    // Every image whose Src equals the default image is left out, duplicates
                    // included, and the rest are joined with commas.
                    p.ImgList = string.Join(",", ImgList.Where(a => a.Src.ToString() != p.DefaultImg).Select(a => a.Src.ToString()).ToArray());
                    db.AddToyy_Product(p);
                    db.SaveChanges();

                    //第一次保存完成后，如果排序是-1，则设置排序的值等于ID
                    if (p.ShowIndex == -1)
                    {
                        // The ID exists only after the first SaveChanges, so a second save is
                        // needed to store it as the sort value.
                        p.ShowIndex = p.ID;
                        db.SaveChanges();
                    }
                    // Copied out of the lambda so the page build below can use the new ID.
                    DataID = p.ID;
                });

                if (OnSale.Checked)
                {
                    // A missing or non-numeric template setting throws here and is reported by the
                    // catch below.
                    Common.BuidPage(long.Parse(Global.Settings["Master_ProductInfo"]), new long[] { DataID });
                }

                // The redirect runs in the browser after the alert is dismissed.
                this.ClientScript.RegisterClientScriptBlock(this.GetType(), "", "alert('提交成功！'); window.location.href='/Admin/Product/Default.aspx'", true);
            }
            catch (Exception ex)
            {
                // Message, source and method name are joined with no separators.
                errorMsg = ex.Message + ex.Source + ex.TargetSite;
            }
        }
    }


    public class ProductTemp
    {
        public long ID;
        public string Title;
        public int District;
        public int PropertyType;
        public int RoomNumber;
        public int Size;
        public int IsShow;
        public decimal Price;
        public DateTime CreateDate;
    }
}
