/*
 * Runs the SQL text posted in HiddenField1 against Common.DB_Select when Button1 is clicked, and
 * exposes either the first result table in dt or the exception message in errorMsg for the markup
 * to render.
 */
using System;
using System.Data;
using cyvaRa.Core;
using System.Web.UI.HtmlControls;

namespace cyvaRa.Admin.Page
{
	public class DataView : System.Web.UI.Page
	{
		/// <summary>
		/// 数据表
		/// </summary>
		public DataTable dt = new DataTable ();
		/// <summary>
		/// 错误信息
		/// </summary>
		public string errorMsg = string.Empty;

		protected HtmlForm Form1;
		protected System.Web.UI.WebControls.Button Button1;
		protected System.Web.UI.WebControls.HiddenField HiddenField1;

		/// <summary>
		/// 页面装载时执行
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// 执行SQL命令按钮点击事件
		/// </summary>
		protected void Button1_Click(object sender, EventArgs e)
		{
			try {
				// An empty field leaves dt as the empty table created with the page.
				if (string.IsNullOrEmpty (HiddenField1.Value)) {
					return;
				}
				DataSet ds = SqlHelper.ExecuteDataset (Common.DB_Select, CommandType.Text, HiddenField1.Value);
				if (ds != null && ds.Tables.Count > 0) {
					this.dt = ds.Tables [0];
				}
			} catch (Exception ex) {
				this.errorMsg = ex.Message;
			}
		}

	}
}
