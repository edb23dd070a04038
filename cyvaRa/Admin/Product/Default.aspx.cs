/*
 * Lists products twenty per page for an admin screen, optionally filtered by a type ID, and builds
 * HTML links for every product type. The query runs in a LoadComplete handler registered in
 * Page_Load, and it fills the public fields PageIndex, t, DataCount, DBList, PctTypes and
 * pageCount for the markup to read. A batch handler reads comma-separated IDs from a hidden field,
 * deletes each through Del.DeleteProductInfo, then redirects back to this list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using cyvaRa.Core;

namespace cyvaRa.Admin.Product
{
    public class Default : System.Web.UI.Page
    {
        public int PageIndex, DataCount, t;
        protected System.Web.UI.HtmlControls.HtmlForm from_1;
        protected LinkButton LinkButton1;
        protected HiddenField ProductListIDs;
        public List<ProductTemp> DBList = new List<ProductTemp>();
        public StringBuilder PctTypes = new StringBuilder();
        public int pageCount = 1;
        protected void Page_Load(object sender, EventArgs e)
        {
            LoadComplete += new EventHandler(Default_LoadComplete);
        }

        void Default_LoadComplete(object sender, EventArgs e)
        {
            // A missing or non-numeric "p" falls back to page 0, so pages are zero-based.
            if (!int.TryParse(Request.QueryString["p"], out PageIndex)) PageIndex = 0;
            if (!int.TryParse(Request.QueryString["t"], out t)) t = 0;
            Common.DBAction((db) =>
            {
                List<cyvaRa.Core.yy_Product_Type> types = db.yy_Product_Type.ToList();
                foreach (var type in types)
                {
                    PctTypes.Append("<li><a href=\"default.aspx?t=" + type.ID + "\">" + type.Name + "</a></li>");
                }
                // Wrapping t in commas makes the substring test match a whole ID in a
                // comma-delimited TypeIDs value, e.g. ",3," does not occur in ",13,".
                string _t = "," + t + ",";
                // When t is 0 the filter is off and every product is counted.
                DataCount = db.yy_Product.Where(a => t == 0 || a.TypeIDs.Contains(_t)).Select(a => 1).Count();
                // The descending ID order gives the newest first, and Skip(PageIndex * 20) for
                // page 2 skips 40 rows.
                DBList = db.yy_Product
                    .OrderByDescending(a => a.ID)
                    .Where(a => t == 0 || a.TypeIDs.Contains(_t))
                    .Select(a => new ProductTemp()
                    {
                        ID = a.ID,
                        Title = a.Title,
                        IsShow = a.OnSale,
                        Price = a.Price,
                        CreateDate = a.CreateDate,
                    })
                    .Skip(PageIndex * 20).Take(20)
                    .ToList();
            });
            // This is ceiling division: 41 products give 2 + 1 = 3 pages, 40 give 2, and 0 give 0,
            // replacing the initial 1.
            pageCount = DataCount % 20 == 0 ? DataCount / 20 : DataCount / 20 + 1;
        }




        protected void Button1_Click1(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(ProductListIDs.Value)) return;
            string[] ids = ProductListIDs.Value.Split(',');

            foreach (var id in ids)
            {
                // Each ID is parsed and deleted on its own, so an entry that fails to parse or
                // delete is skipped and the rest still run.
                try
                {
                    long _id = long.Parse(id);
                    Admin.Product.Del.DeleteProductInfo(_id);
                }
                catch { }
            }
            // The redirect reloads the list so deleted rows disappear.
            Response.Redirect("Default.aspx");

        }
    }
}
