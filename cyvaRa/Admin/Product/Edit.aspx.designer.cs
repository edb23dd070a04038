namespace cyvaRa.Admin.Product
{
    public partial class Edit
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.TextBox PTitle;
        protected global::System.Web.UI.WebControls.HiddenField HiddenField1;
        protected global::System.Web.UI.WebControls.TextBox Price;
        protected global::System.Web.UI.WebControls.TextBox KeyWords;
        protected global::System.Web.UI.WebControls.TextBox Summary;
        protected global::System.Web.UI.WebControls.TextBox Info;
        protected global::System.Web.UI.WebControls.TextBox ShowIndex;
        protected global::System.Web.UI.WebControls.CheckBox OnSale;
        protected global::System.Web.UI.WebControls.HiddenField pctid;
        protected global::System.Web.UI.WebControls.Button subBtn;
        protected global::System.Web.UI.WebControls.HiddenField TypeIDss;
    }
}
