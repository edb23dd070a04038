/*
 * Checks the install page through Browser. The site installed by Site answers with a login page
 * and sends Admin visitors without a session there. A second install is refused, and a database
 * name under four characters is rejected.
 */
using System.Collections.Generic;
using Xunit;

namespace cyvaRa.Tests
{
    public class InstallTests
    {
        [Fact]
        public void InstallsThroughItsPageThenTheSiteAnswers()
        {
            // Calling ToString() only forces Site.Installed to be evaluated, so that InstallAnswer
            // holds the install page's answer.
            Site.Installed.ToString();
            Assert.Contains("安装成功", Site.InstallAnswer);
            Assert.Contains("/Admin/Login.aspx", Site.InstallAnswer);
            var b = new Browser();
            Assert.Contains("Button1", b.Get("/Admin/Login.aspx"));
            // the Admin pages send a visitor without a session to the login page
            b.Get("/Admin/News/Default.aspx");
            Assert.Contains("/Admin/Login.aspx", b.Url);
            // once installed, the form installs nothing more
            string again = new Browser().Submit("/Install/default.aspx", "Button1", new Dictionary<string, string>
            {
                ["dbhost"] = "127.0.0.1", ["DBName"] = Site.DBName + "b", ["DBAccount"] = "sa", ["DBPWD"] = "x",
                ["AdminName"] = "other", ["AdminPWD"] = "other123", ["AdminMail"] = "other@mail.example",
            });
            Assert.Contains("系统已安装", again);
            Assert.DoesNotContain("安装成功", again);
        }

        [Fact]
        public void RefusesADatabaseNameUnderFourCharacters()
        {
            var html = new Browser().Submit("/Install/default.aspx", "Button1", new Dictionary<string, string>
            {
                ["dbhost"] = "127.0.0.1", ["DBName"] = "abc", ["AdminName"] = "admin", ["AdminPWD"] = "admin123", ["AdminMail"] = "a@mail.example",
            });
            // "abc" is three characters, one below the minimum.
            Assert.Contains("数据库名称4-100个字。", html);
            Assert.DoesNotContain("安装成功", html);
        }
    }
}
