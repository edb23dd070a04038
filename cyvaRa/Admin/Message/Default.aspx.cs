/*
 * Code-behind for the message admin page; Page_Load does nothing, so all behavior comes from the
 * page's declared controls.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace cyvaRa.Admin.Message {
    public partial class Default : System.Web.UI.Page {
        protected void Page_Load(object sender, EventArgs e) {
        }
    }
}
