/*
 * Reads a page ID and an optional data ID from the request and passes them to Common.BuidPage; a
 * missing or non-numeric page ID redirects to Default.aspx instead.
 */
using System;

namespace cyvaRa.Admin.Page
{
	public class Builder : System.Web.UI.Page
	{
		public long PageID=0L;
		public long DataID = 0L;
		public bool IsOnRunning = true;

		protected System.Web.UI.WebControls.HiddenField HiddenField1;

		/// <summary>
		/// 页面装载时执行
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{

			if (string.IsNullOrEmpty(Request["id"]) || !long.TryParse(Request["id"], out PageID)) {
				PageID = 0L;
				Response.Redirect("Default.aspx", true);
				return;
			}

			if (!long.TryParse(Request["dataid"], out DataID))
			{
				DataID = 0L;
			}
			Common.BuidPage(PageID, new long[1]{ DataID });
			
		}

	}
}
