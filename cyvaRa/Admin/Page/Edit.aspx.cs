/*
 * Loads the yy_Page named by the id request value into P, redirecting to Default.aspx if id is not
 * numeric.
 */
using System;
using System.Linq;
using cyvaRa.Core;

namespace cyvaRa.Admin.Page
{

	public class Edit : System.Web.UI.Page
	{
		public long PageID = 0;
		/// <summary>
		/// 当前页面信息对象
		/// </summary>
		public yy_Page P = new yy_Page();

		/// <summary>
		/// 页面装载时执行
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			if (!long.TryParse(Request["id"], out PageID))
			{
				Response.Redirect("Default.aspx", true);
				return;
			}


			Common.DBAction(delegate(cyvaRaEntities db)
			{
				// P becomes null when no page has this ID.
				P = db.yy_Page.Where(a => a.ID == PageID).FirstOrDefault();
			});
		}

	}


}
