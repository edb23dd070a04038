/*
 * Page code-behind with an empty load handler; no other logic.
 */
using System;
namespace cyvaRa.Admin.Page
{
    public class BuildSchedule : System.Web.UI.Page
    {
	    protected void Page_Load(object sender, EventArgs e)
		{
			
		}

    }
}
