/*
 * On postback, once load completes, hands the bytes of an uploaded .zip to ImportSkin with the
 * ~/Skin/ path and shows the message it returns in ErrorMsg.
 */
using System;
using System.IO;
using cyvaRa.Core.Component;

namespace cyvaRa.Admin.Page
{
	public class Types : System.Web.UI.Page
	{
		public string ErrorMsg = string.Empty;

		protected System.Web.UI.HtmlControls.HtmlForm Form__1;
		protected System.Web.UI.WebControls.FileUpload FileUpload1;

		protected void Page_Load(object sender, EventArgs e)
		{
			LoadComplete += Types_LoadComplete;
		}

		private void Types_LoadComplete(object sender, EventArgs e)
		{
			if (IsPostBack)
			{
				// The extension test is case-sensitive, so a name ending in .ZIP is rejected.
				if (FileUpload1.HasFile && FileUpload1.FileContent.Length > 0 && Path.GetExtension(FileUpload1.FileName).Equals(".zip"))
				{
					ErrorMsg = new ImportSkin(this.Page, "~/Skin/").Import(FileUpload1.FileBytes);
				}
				else
				{
					ErrorMsg = "文件为空或不是.zip格式。";
				}
			}
		}
	}
}
