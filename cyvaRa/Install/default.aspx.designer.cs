namespace cyvaRa.Install
{
    public partial class Default
    {
        protected global::System.Web.UI.WebControls.TextBox dbhost;

        protected global::System.Web.UI.WebControls.TextBox DBName;

        protected global::System.Web.UI.WebControls.TextBox DBAccount;

        protected global::System.Web.UI.WebControls.TextBox DBPWD;

        protected global::System.Web.UI.WebControls.TextBox AdminName;

        protected global::System.Web.UI.WebControls.TextBox AdminPWD;

        protected global::System.Web.UI.WebControls.TextBox AdminMail;

        protected global::System.Web.UI.WebControls.Button Button1;
    }
}
