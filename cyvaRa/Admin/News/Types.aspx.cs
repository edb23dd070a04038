/*
 * Admin news page code-behind with an empty load handler.
 */
using System;

namespace cyvaRa.Admin.News
{
	public class Types : System.Web.UI.Page
	{
		/// <summary>
		/// 页面装载时执行
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{

		}
	
	}
}
