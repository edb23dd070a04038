/*
 * Reads the page-type number t from the query string, defaulting to 1 if it is absent or
 * unparsable, and loads that type's name.
 */
using System;
using System.Linq;
using cyvaRa.Core;

namespace cyvaRa.Admin.Page
{
	public class Default : System.Web.UI.Page
	{

		public long t = 1;
		public string pageTypeName = string.Empty;

		/// <summary>
		/// 页面载入时执行
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			try
			{
				t = long.Parse(Request.QueryString["t"]);
			}
			catch
			{
				t = 1;
			}

			if (t > 0)
			{
				Common.DBAction(delegate(cyvaRaEntities db)
				{
					try
					{
						// When no type matches, FirstOrDefault yields null and reading .Name
						// throws, so the catch leaves the name empty.
						pageTypeName = db.yy_Page_Type.Where(a => a.ID == t).FirstOrDefault().Name;
					}
					catch
					{
						pageTypeName = "";
					}
				});
			}
		}

	}


}
