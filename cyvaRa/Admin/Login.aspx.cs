/*
 * Admin sign-in page. Page_Load sends a visitor whose session already holds a user straight to
 * /Admin/Site/Default.aspx. Button1_Click checks the user name, the password and a 4-character
 * code against Session["CheckCode"], hashes the password with Common.MD5String and looks up a
 * matching yy_User. On success it stores the user name in Session["User"] and redirects to the
 * "ref" query value or the site dashboard. Failures go through setErrorMsg.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using cyvaRa.Core;

namespace cyvaRa.Admin {
    public partial class Login : System.Web.UI.Page {
        public string errorMsg = "";
        public bool IsIE6_8 = false;
        protected void Page_Load(object sender, EventArgs e) {
            // For a user who is already signed in, the nickname and figureurl request values
            // replace the session's user name and image before the redirect.
            if (Session["User"] != null && !string.IsNullOrEmpty(Request["figureurl"]) && !string.IsNullOrEmpty(Request["nickname"])) {
                Session["User"] = Request["nickname"];
                Session["UserImage"] = Request["figureurl"];
                Response.Redirect("/Admin/Site/Default.aspx", true);
                return;
            }
            if (Session["User"] != null) {
                Response.Redirect("/Admin/Site/Default.aspx", true);
                return;
            }
        }

        protected void Button1_Click(object sender, EventArgs e) {
            if (!IsPostBack) {
                return;
            }
            string userName = username.Text.Trim();
            if (string.IsNullOrEmpty(userName)) {
                setErrorMsg("用户名不得为空");
                return;
            }
            string userPwd = userpwd.Text;
            if (string.IsNullOrEmpty(userPwd)) {
                setErrorMsg("用户密码不得为空");
                return;
            }
            string check = checkcode.Text;
            // The code must have exactly 4 characters and match exactly, including case. A missing
            // session code becomes "" through Convert.ToString, so it never matches.
            if (string.IsNullOrEmpty(check) || check.Length != 4 || check != Convert.ToString(Session["CheckCode"])) {
                setErrorMsg("验证码错误");
                return;
            }
            // Only the trimmed password is hashed, and the stored UserPwd is compared with that
            // hash.
            userPwd = Common.MD5String(userPwd.Trim());
            yy_User user = null;
            Common.DBAction((db) => {
                user = db.yy_User.FirstOrDefault(a => a.UserName == userName && a.UserPwd == userPwd);
            });
            if (user == null) {
                setErrorMsg("不存在当前用户");
                return;
            }
            Session["User"] = user.UserName;
            // A non-empty "ref" value is used as the redirect target just as given.
            string Ref = Request.QueryString["ref"];
            if (!string.IsNullOrEmpty(Ref)) {
                Response.Redirect(Ref, true);
                return;
            }
            Response.Redirect("/Admin/Site/Default.aspx", true);
        }

        /// <summary>
        /// Wraps the message in an alert block of HTML, inserted as is, and stores it in errorMsg.
        /// </summary>
        public void setErrorMsg(string errormsg) {
            errorMsg = "<div class=\"alert alert-block alert-error fade in\"><button data-dismiss=\"alert\" class=\"close\" type=\"button\">×</button><h4 class=\"alert-heading\">抱歉，登录失败！</h4><p>" + errormsg + "</p></div>";
        }
    }
}
