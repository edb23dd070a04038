namespace cyvaRa.Admin.FriendLink {
    public partial class Default {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.TextBox TextBox1;
        protected global::System.Web.UI.WebControls.TextBox TextBox2;
        protected global::System.Web.UI.WebControls.TextBox TextBox3;
        protected global::System.Web.UI.WebControls.FileUpload ImgUpload;
        protected global::System.Web.UI.WebControls.Button Button2;
    }
}
