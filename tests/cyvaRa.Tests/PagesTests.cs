/*
 * Exercises the template, skin, build, DataView and single-page admin pages, mostly through their
 * services. Helpers collects what the tests share. Error reads a page's message element. Bytes and
 * Fetch read what the site serves without a session. Until polls for results that are built in the
 * background. Sql reads and changes the database through DataView. Restart makes the site read
 * changed settings again. A restart ends the admin session, so callers log in again afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace cyvaRa.Tests
{
    /// <summary>Helpers shared by the tests.</summary>
    static class Helpers
    {
        /// <summary>
        /// This is separate from BackOfficeTests.Tag. Each is set when its own class is first used.
        /// </summary>
        public static readonly string Tag = DateTime.Now.ToString("HHmmssfff");
        /// <summary>A 4x4 red PNG.</summary>
        public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAEElEQVR42mP4z8AARwzEcQCukw/xOF6MEQAAAABJRU5ErkJggg==");
        /// <summary>
        /// The client holds no login cookies and waits up to 100 seconds for an answer.
        /// </summary>
        static readonly HttpClient http = new HttpClient { BaseAddress = new Uri(Browser.Base), Timeout = TimeSpan.FromSeconds(100) };

        /// <summary>
        /// The page services take their string arguments escaped. They store the decoded text, so
        /// Summary comes back as "说明 &amp; 备注".
        /// </summary>
        public static string E(string s) => Uri.EscapeDataString(s);

        /// <summary>
        /// Returns the HTML-decoded text of the errorMsg element up to the next closing tag, or an
        /// empty string when there is none.
        /// </summary>
        public static string Error(string html) => WebUtility.HtmlDecode(Regex.Match(html, "id=\"errorMsg\">(.*?)</", RegexOptions.Singleline).Groups[1].Value);

        /// <summary>A file the site serves, or null when it answers otherwise.</summary>
        public static byte[] Bytes(string path)
        {
            var res = http.GetAsync(path).Result;
            // Any status other than OK gives null, which the polling callers treat as not there
            // yet.
            return res.StatusCode == HttpStatusCode.OK ? res.Content.ReadAsByteArrayAsync().Result : null;
        }

        public static string Fetch(string path) { var b = Bytes(path); return b == null ? null : Encoding.UTF8.GetString(b); }

        public static bool Until(Func<bool> ok, int seconds = 120)
        {
            // Checks once a second until ok returns true or the time is up. An exception thrown by
            // ok is not caught here.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(1000))
                if (ok()) return true;
            return false;
        }

        /// <summary>
        /// The site reads its settings once per application (Global.Settings): after they change it is restarted by rewriting
        /// its Web.config (CYVARA_SITE_DIR, the deployed copy scripts/test.sh serves). b is a browser logged in before.
        /// </summary>
        public static void Restart(Browser b)
        {
            string dir = Environment.GetEnvironmentVariable("CYVARA_SITE_DIR");
            Assert.False(string.IsNullOrEmpty(dir), "CYVARA_SITE_DIR (the deployed site folder) is needed to restart the site after its settings change");
            string config = Path.Combine(dir, "Web.config");
            // The file is written back unchanged, so its content stays the same.
            File.WriteAllBytes(config, File.ReadAllBytes(config));
            // the session ends with the application: then the new one has read the settings
            Assert.True(Until(() => { try { b.Get("/Admin/Page/DataView.aspx"); return b.Url.Contains("Login.aspx"); } catch { return false; } }, 180), "the site restarts");
        }

        /// <summary>Runs sql through Admin/Page/DataView.aspx and returns the cells of the table it shows.</summary>
        public static List<string[]> Sql(Browser b, string sql)
        {
            b.Submit("/Admin/Page/DataView.aspx", "Button1", new Dictionary<string, string> { ["HiddenField1"] = sql });
            // Any error message shown by the page fails the test.
            Assert.Equal("", Error(b.Html));
            string table = b.Html.Substring(b.Html.IndexOf("id=\"result\""));
            // Each tr becomes an array of its td cells. Header rows have only th cells, so they
            // come out empty and are dropped.
            return Regex.Matches(table, "<tr>(.*?)</tr>", RegexOptions.Singleline).Select(r => Regex.Matches(r.Groups[1].Value, "<td>(.*?)</td>", RegexOptions.Singleline)
                .Select(c => WebUtility.HtmlDecode(c.Groups[1].Value)).ToArray()).Where(r => r.Length > 0).ToList();
        }
    }

    public class PagesTests
    {
        static readonly string Tag = Helpers.Tag;
        static string E(string s) => Helpers.E(s);

        /// <summary>
        /// The string fields are escaped with E. _CanBuild is always 0, and the kind defaults to 0.
        /// </summary>
        static object PageArgs(string name, string code, string path, int kind = 0) => new
        {
            _TypeID = 1L, _PageKind = kind, _PageName = E(name), _PageCode = E(code), _Summary = E("说明 & 备注"), _SavePath = E(path), _CanBuild = 0, _ExtensionName = E(".html"),
        };

        [Fact]
        public void Templates_AddEditListBuildNowAndDelete()
        {
            var b = Site.Admin();
            string name = "模板" + Tag, path = "/t" + Tag;
            Assert.Contains("id=\"PageKind\"", b.Get("/Admin/Page/Add.aspx"));
            Assert.Equal("1", b.Service("Page_Add", PageArgs(name, "<p>第一版</p>", path)));
            var page = b.ServiceJson("Page_Get", new { pageIndex = 0, showLength = 1000, typeID = 1 }).GetProperty("pageResult").EnumerateArray()
                .Single(p => p.GetProperty("PageName").GetString() == name);
            long id = page.GetProperty("ID").GetInt64();
            Assert.Equal("说明 & 备注", page.GetProperty("Summary").GetString());
            Assert.Contains("默认风格", b.Get("/Admin/Page/Default.aspx?t=1"));
            Assert.Contains("value=\"" + name + "\"", b.Get("/Admin/Page/Edit.aspx?id=" + id));

            var args = PageArgs(name, "<p>第二版 " + Tag + "</p>", path);
            // Round-trips the anonymous object through JSON into a dictionary, so that _PageID can
            // be added.
            var update = JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(args));
            update["_PageID"] = id;
            Assert.Equal("1", b.Service("Page_Update", update));
            // The edit page shows the saved code HTML-encoded.
            Assert.Contains("&lt;p&gt;第二版 " + Tag, b.Get("/Admin/Page/Edit.aspx?id=" + id));

            Assert.Equal("1", b.Service("Page_Build", new { PageID = id, DataID = 0L }));
            // The built file is the save path plus ".html", and it is polled for up to 120
            // seconds.
            Assert.True(Helpers.Until(() => Helpers.Fetch(path + ".html") == "<p>第二版 " + Tag + "</p>"), "the page built from the template");
            Assert.Equal("1", b.Service("Page_Delete", new { pageID = id }));
            Assert.DoesNotContain(name, b.Service("Page_Get", new { pageIndex = 0, showLength = 1000, typeID = 1 }));
        }

        [Fact]
        public void Skins_AddRenameDelete_ATypeWithTemplatesIsKept()
        {
            var b = Site.Admin();
            string name = "风格" + Tag;
            Assert.Contains("id=\"types\"", b.Get("/Admin/Page/Types.aspx"));
            Assert.Equal("1", b.Service("Page_Type_Add", new { pid = 2L, newName = name }));
            Assert.Equal("已存有这个风格名称了！", b.Service("Page_Type_Add", new { pid = 2L, newName = name }));
            var t = b.ServiceJson("Page_Type_Get", new { pageIndex = 0, showLength = 1000 }).GetProperty("pageResult").EnumerateArray()
                .Single(x => x.GetProperty("Name").GetString() == name);
            long id = t.GetProperty("ID").GetInt64();
            // The new skin's Version reads back as the pid it was added with, 2.
            Assert.Equal(2, t.GetProperty("Version").GetInt64());
            Assert.Equal(0, t.GetProperty("MasterCount").GetInt32());
            Assert.Equal("1", b.Service("Page_Type_Update", new { typeID = id, newName = name + "改" }));
            Assert.Contains(name + "改", b.Service("Page_Type_Get", new { pageIndex = 0, showLength = 1000 }));

            // Skin 1 holds templates, such as the default style listed on Default.aspx?t=1, so it
            // is kept.
            Assert.Equal("该风格下含有模板，请先删除模板！", b.Service("Page_Type_Delete", new { typeID = 1 }));
            Assert.Equal("1", b.Service("Page_Type_Delete", new { typeID = id }));
            Assert.DoesNotContain(name, b.Service("Page_Type_Get", new { pageIndex = 0, showLength = 1000 }));
        }

        [Fact]
        public void Skins_ZipIsUnpackedIntoSkin_OtherFilesAreRefused()
        {
            var b = Site.Admin();
            var ms = new MemoryStream();
            // leaveOpen lets ms be read after the archive is disposed. Disposing is what finishes
            // the zip.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(zip.CreateEntry("skin" + Tag + "/css/site.css").Open()))
                w.Write("body { color: red; }");
            b.Submit("/Admin/Page/Types.aspx", "import", null, "FileUpload1", "skin.zip", ms.ToArray());
            Assert.Equal("导入成功。", Helpers.Error(b.Html));
            Assert.Equal("body { color: red; }", Helpers.Fetch("/Skin/skin" + Tag + "/css/site.css"));

            // The same bytes named .txt are refused.
            b.Submit("/Admin/Page/Types.aspx", "import", null, "FileUpload1", "skin.txt", ms.ToArray());
            Assert.Equal("文件为空或不是.zip格式。", Helpers.Error(b.Html));
        }

        [Fact]
        public void Building_BuilderQueuesATaskThatIsStoppedAndRestarted()
        {
            var b = Site.Admin();
            Assert.Contains("已加入生成队列", b.Get("/Admin/Page/Builder.aspx?id=6&dataid=0"));
            // Reads the first task of the first page. The test takes that to be the one just
            // queued.
            JsonElement Task() => b.ServiceJson("Page_Task_Get", new { pageIndex = 0, showLength = 1 }).GetProperty("pageResult")[0];
            long id = Task().GetProperty("ID").GetInt64();
            Assert.Equal(6, Task().GetProperty("PageID").GetInt64());

            Assert.Equal("1", b.Service("Page_Task_Stop", new { _TaskID = id }));
            // A stopped task has status 3 and records the stop in its history.
            Assert.Equal(3, Task().GetProperty("Status").GetInt32());
            Assert.Contains("停止了任务", Task().GetProperty("BuildHistory").GetString());
            Assert.Equal("1", b.Service("Page_Task_Start", new { _TaskID = id }));
            // Status 2 marks a task that ended. The restarted task must build at least its total
            // count.
            Assert.True(Helpers.Until(() => Task().GetProperty("Status").GetInt32() == 2), "the restarted task ends");
            Assert.True(Task().GetProperty("BuildCount").GetInt64() >= Task().GetProperty("TotalCount").GetInt64());
            Assert.Contains("<h1>联系我们</h1>", Helpers.Fetch("/contact.html"));
            Assert.Contains("id=\"tasks\"", b.Get("/Admin/Page/BuildSchedule.aspx"));

            // a news detail task whose news item is gone ends at 3 with the error in its history
            b.Get("/Admin/Page/Builder.aspx?id=7&dataid=999999999");
            // Waits for any status past 1. The status must then be 3, not 2.
            Assert.True(Helpers.Until(() => Task().GetProperty("Status").GetInt32() > 1), "the failing task ends");
            Assert.Equal(3, Task().GetProperty("Status").GetInt32());
            Assert.Contains("新闻不存在 (ID=999999999)", Task().GetProperty("BuildHistory").GetString());
        }

        [Fact]
        public void BuildPages_WritesColumnAndDetailPagesWithTheirData_ListsArePaged()
        {
            var b = Site.Admin();
            // detail pages are built for the news and products since the start dates Install sets (2013-09-01), with no end date set
            Helpers.Sql(b, "UPDATE yy_SiteSetting SET Value = '' WHERE ConfigKey IN ('Master_NewsInfo_EndTime', 'Master_ProductInfo_EndTime')");
            // Settings are read once per application, so the cleared end dates take effect only
            // after a restart, which also ends the session.
            Helpers.Restart(b);
            b = Site.Admin();
            // Twelve news items dated after the start date, so all of them get detail pages and
            // fill more than one list page.
            Helpers.Sql(b, "INSERT INTO yy_News (Title, Summary, Info, KeyWords, TypeIDs, ShowIndex, IsShow, LookCount, DefaultImg, ImgList, CreateDate) VALUES "
                + string.Join(",", Enumerable.Range(1, 12).Select(i => $"(N'新闻{Tag}_{i}', N'摘要', N'<p>正文{Tag}_{i}</p>', N'', N'', 0, 1, 0, N'', N'[]', '2013-09-05')")));
            Helpers.Sql(b, "INSERT INTO yy_Product (Title, Summary, Info, KeyWords, TypeIDs, ShowIndex, OnSale, LookCount, DefaultImg, ImgList, CreateDate, Price) VALUES "
                + $"(N'产品{Tag}', N'摘要', N'<p>产品正文{Tag}</p>', N'', N'1', 0, 1, 0, N'', N'[]', '2013-09-05', 99.50)");
            string news = Helpers.Sql(b, $"SELECT ID FROM yy_News WHERE Title = N'新闻{Tag}_12'").Single()[0];
            string product = Helpers.Sql(b, $"SELECT ID FROM yy_Product WHERE Title = N'产品{Tag}'").Single()[0];

            b.Get("/Admin/Site/BuildPages.aspx?s=1");
            Assert.Contains("/news/list.html", b.Html);
            Assert.Contains("/news/{ID}.html", b.Html);
            b.Submit(null, "subBtn");
            Assert.Contains("生成成功", b.Html);

            // Each built file is polled until its content shows the inserted data.
            Assert.True(Helpers.Until(() => Helpers.Fetch("/news/" + news + ".html")?.Contains($"<div><p>正文{Tag}_12</p></div>") == true), "news detail");
            Assert.True(Helpers.Until(() => Helpers.Fetch("/product/" + product + ".html")?.Contains("<p>99.50</p>") == true), "product detail");
            // The oldest item, _1, is on the second list page and not on the first, where _12 is
            // listed.
            Assert.True(Helpers.Until(() => Helpers.Fetch("/news/list_2.html")?.Contains($">新闻{Tag}_1</a>") == true), "second list page");
            string first = Helpers.Fetch("/news/list.html"), second = Helpers.Fetch("/news/list_2.html");
            Assert.Contains($"<a href=\"/news/{news}.html\">新闻{Tag}_12</a>", first);
            Assert.Matches("<p>1/\\d+</p>", first);
            Assert.Matches("<p>2/\\d+</p>", second);
            Assert.DoesNotContain($">新闻{Tag}_1</a>", first);
            Assert.Contains("<h1>首页</h1>", Helpers.Fetch("/index.html"));
        }

        [Fact]
        public void DataView_ShowsTheTableOfTypedSql_BadSqlShowsTheError()
        {
            var b = Site.Admin();
            var rows = Helpers.Sql(b, "SELECT ConfigKey, Value FROM yy_SiteSetting WHERE ConfigKey = 'watermark'");
            // The header row is dropped by Sql, so the single row holds the two cells.
            Assert.Equal(new[] { "watermark", "/Images/logo.png" }, rows.Single());
            Assert.Contains("<th>configkey</th>", b.Html.ToLowerInvariant());

            b.Submit("/Admin/Page/DataView.aspx", "Button1", new Dictionary<string, string> { ["HiddenField1"] = "SELECT * FROM yy_NoSuchTable" });
            Assert.NotEqual("", Helpers.Error(b.Html));
            Assert.Contains("yy_NoSuchTable", b.Html);
        }

        [Fact]
        public void SinglePages_AddedOnceListedAndEdited()
        {
            var b = Site.Admin();
            // A non-numeric id sends the browser back to the list by script.
            Assert.Contains("window.location.href='SinglePageList.aspx'", b.Get("/Admin/Page/SinglePage.aspx?id=abc"));
            string name = "单页" + Tag;
            b.Submit("/Admin/Page/SinglePageList.aspx", "Button1", new Dictionary<string, string> { ["TextBox1"] = name });
            // The same name is submitted twice, but only one link is listed below.
            b.Submit("/Admin/Page/SinglePageList.aspx", "Button1", new Dictionary<string, string> { ["TextBox1"] = name });
            Assert.Contains("页面名称不能为空", b.Submit("/Admin/Page/SinglePageList.aspx", "Button1", new Dictionary<string, string> { ["TextBox1"] = "" }));
            var links = Regex.Matches(b.Get("/Admin/Page/SinglePageList.aspx"), "href=\"SinglePage.aspx\\?id=(\\d+)\">" + name + "<");
            string id = Assert.Single(links).Groups[1].Value;

            Assert.Contains(name, b.Get("/Admin/Page/SinglePage.aspx?id=" + id));
            // The edit form saves the new content, and the page then shows it HTML-encoded.
            b.Submit(null, "subBtn", new Dictionary<string, string> { ["Info"] = "<p>内容" + Tag + "</p>" });
            Assert.Contains("更新成功", b.Html);
            Assert.Contains("&lt;p&gt;内容" + Tag + "&lt;/p&gt;", b.Get("/Admin/Page/SinglePage.aspx?id=" + id));
        }
    }
}
