namespace cyvaRa.Admin.Site
{
    public partial class BuildPages
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Button subBtn;
    }
}
