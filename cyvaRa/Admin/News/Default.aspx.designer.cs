namespace cyvaRa.Admin.News
{
    public partial class Default
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm from_1;

        protected global::System.Web.UI.WebControls.LinkButton Button1;

        protected global::System.Web.UI.WebControls.HiddenField NewsListIDs;
    }
}
