using System;
using cyvaRa.Core;

namespace cyvaRa.Admin.Page
{
    /// <summary>
    /// Code-behind with an empty load handler; it does no work per request.
    /// </summary>
    public class Add : System.Web.UI.Page
    {
	    /// <summary>
	    /// 页面载入时执行
	    /// </summary>
	    /// <param name="sender"></param>
	    /// <param name="e"></param>
	    protected void Page_Load(object sender, EventArgs e)
		{
			
		}

    }
}
