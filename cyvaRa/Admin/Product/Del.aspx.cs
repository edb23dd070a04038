/*
 * Deletes one product named by the "id" query string and reports the result with a script alert
 * that returns to Default.aspx. The static DeleteProductInfo is also called by the list page's
 * batch delete.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using cyvaRa.Core;

namespace cyvaRa.Admin.Product
{
    public class Del : System.Web.UI.Page
    {
        public int _ID;
        protected void Page_Load(object sender, EventArgs e)
        {
            LoadComplete += new EventHandler(DelProduct_LoadComplete);
        }

        void DelProduct_LoadComplete(object sender, EventArgs e)
        {
            // A non-numeric or missing id shows the error alert and deletes nothing.
            if (!int.TryParse(Request.QueryString["id"], out _ID))
            {
                Response.Write("<script>alert('获取编号错误！'); window.location.href='Default.aspx'</script>");
                return;
            }
            DeleteProductInfo(_ID);
            Response.Write("<script>alert('删除成功！'); window.location.href='Default.aspx'</script>");
        }

        /// <summary>
        /// 根据ID删除商品信息
        /// </summary>
        public static void DeleteProductInfo(long _ProductID)
        {

            Common.DBAction((db) =>
            {
                var product = db.yy_Product.FirstOrDefault(a => a.ID == _ProductID);
                // The product's image, found from its site-relative DefaultImg path, is removed
                // before the record; if the file does not exist, only the record goes.
                if (product != null && File.Exists(HttpContext.Current.Server.MapPath("~" + product.DefaultImg)))
                {
                    File.Delete(HttpContext.Current.Server.MapPath("~" + product.DefaultImg));
                }
                // An unknown ID does nothing here, so the caller still shows its success alert.
                if (product != null)
                {
                    db.DeleteObject(product);
                    db.SaveChanges();
                }
            });
        }
    }
}
