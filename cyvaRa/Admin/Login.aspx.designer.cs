namespace cyvaRa.Admin {
    public partial class Login {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.TextBox username;
        protected global::System.Web.UI.WebControls.TextBox userpwd;
        protected global::System.Web.UI.WebControls.TextBox checkcode;
        protected global::System.Web.UI.WebControls.Button Button1;
    }
}
