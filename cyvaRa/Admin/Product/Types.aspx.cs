/*
 * Admin page class whose constructor and load handler do nothing.
 */
namespace cyvaRa.Admin.Product
{
    using System;

    public class Types : System.Web.UI.Page
    {
        public Types()
        {
        }

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
