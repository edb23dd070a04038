/*
 * Drives the admin back office over HTTP the way a browser would: it logs in through Site.Admin,
 * submits forms and calls page services. It checks the answers both in the returned HTML and in
 * the database. Database reads and direct inserts go through the DataView page via Sql, on one
 * shared admin browser. Titles carry Tag, so this run's rows can be found by name among rows left
 * by other tests. Add posts the form that Item builds, then looks up the new row's id by its
 * title. The category, add/edit/delete and list checks are shared helpers that run once for News
 * and once for Product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace cyvaRa.Tests
{
    /// <summary>Login, captcha, layout, home, news and products, used through their pages.</summary>
    public class BackOfficeTests
    {
        /// <summary>
        /// Holds the time of day down to milliseconds, taken when the class is first used. Titles
        /// end with it, so lookups by title match only rows made by this run.
        /// </summary>
        static readonly string Tag = DateTime.Now.ToString("HHmmssfff");

        /// <summary>Runs T-SQL through Admin/Page/DataView.aspx (rows no page writes: statistics, single pages); the first row's cells joined by "|".</summary>
        static string Sql(string sql) { lock (Dba) return string.Join("|", Helpers.Sql(Dba.Value, sql).FirstOrDefault() ?? new string[0]); }
        /// <summary>
        /// Created on first use by Site.Admin and reused by every Sql call in this class.
        /// </summary>
        static readonly Lazy<Browser> Dba = new Lazy<Browser>(Site.Admin);

        /// <summary>Uploads a small PNG through imageUp.ashx as the editor page does; returns the saved url.</summary>
        internal static string Upload()
        {
            // Posts with a fresh HttpClient that holds no cookies, so the upload is made without a
            // logged-in session.
            var mp = new MultipartFormDataContent { { new StringContent("1"), "dir" }, { new ByteArrayContent(Helpers.Png), "upfile", "a.png" } };
            string t = new HttpClient { BaseAddress = new Uri(Browser.Base) }.PostAsync("/imageUp.ashx", mp).Result.Content.ReadAsStringAsync().Result;
            // The answer is matched as text because its keys are in single quotes. If the answer
            // has no url entry, the regex yields an empty string.
            Assert.Contains("'state':'SUCCESS'", t);
            return Regex.Match(t, "'url':'([^']*)'").Groups[1].Value;
        }

        /// <summary>
        /// Builds the JSON that the form's HiddenField1 carries. For example, Imgs(("/a.png",
        /// true)) gives [{"Src":"/a.png","IsDefault":true}].
        /// </summary>
        static string Imgs(params (string src, bool main)[] l) => JsonSerializer.Serialize(l.Select(i => new { Src = i.src, IsDefault = i.main }));

        /// <summary>
        /// The keyword field is named "KeyWrods" on the News form and "KeyWords" on the Product
        /// form. NewsAdd_EachCheckGivesItsMessage uses the first name directly.
        /// </summary>
        static string Kw(string kind) => kind == "News" ? "KeyWrods" : "KeyWords";

        /// <summary>The fields of a valid Add form of kind (News or Product).</summary>
        static Dictionary<string, string> Item(string kind, string title, string types = "", string img = null, bool shown = true)
        {
            // The default image list holds one main image, so the image checks pass. When shown is
            // false, OnSale gets null instead of "on".
            var f = new Dictionary<string, string>
            {
                ["PTitle"] = title, ["Summary"] = "简介" + title, ["Info"] = "<p>详情" + title + "</p>", [Kw(kind)] = "关键字",
                ["ShowIndex"] = "0", ["ServerTypeIDs"] = types, ["HiddenField1"] = img ?? Imgs(("/Images/upload/x.png", true)), ["OnSale"] = shown ? "on" : null,
            };
            // Products also need a price and at least one category, so an empty types becomes "1".
            // News items are accepted with no category, as Home_StatisticsForEachResolution shows.
            if (kind == "Product") { f["Price"] = "12.50"; if (types == "") f["ServerTypeIDs"] = "1"; }
            return f;
        }

        /// <summary>Adds an item through the Add page and returns its id.</summary>
        static long Add(Browser b, string kind, string title, string types = "", string img = null, bool shown = true)
        {
            b.Submit("/Admin/" + kind + "/Add.aspx", "subBtn", Item(kind, title, types, img, shown));
            // The two kinds answer with different success messages. If the save fails, the test
            // stops here, before the id lookup.
            Assert.Contains(kind == "News" ? "添加成功" : "提交成功", b.Html);
            // The id is found by title, so titles must be unique. If several rows match, the first
            // row returned wins.
            return long.Parse(Sql($"SELECT ID FROM yy_{kind} WHERE Title = N'{title}'"));
        }

        // ---- login, captcha, session, layout ----

        [Fact]
        public void Login_GoodCredentialsLandOnHomeOrRef()
        {
            var b = Site.Admin();
            // Without a ref, logging in lands on the admin home page, which calls the Statistics_
            // services.
            Assert.EndsWith("/Admin/Site/Default.aspx", b.Url);
            Assert.Contains("Statistics_", b.Html);
            b = new Browser();
            // With ref, a good login goes to that path instead of the home page.
            b.Get("/Admin/Login.aspx?ref=/Admin/News/Types.aspx");
            string code = b.ReadCheckCode();
            Assert.Matches("^[0-9]{4}$", code);
            b.Submit(null, "Button1", new() { ["username"] = Site.AdminName, ["userpwd"] = Site.AdminPwd, ["checkcode"] = code });
            Assert.EndsWith("/Admin/News/Types.aspx", b.Url);
        }

        [Fact]
        public void Login_EachCheckGivesItsMessage()
        {
            // Reads Site.Installed so the site is installed before any page is requested, because
            // this test never calls Site.Admin.
            _ = Site.Installed;
            var b = new Browser();
            string Try(string user, string pwd, bool goodCode)
            {
                b.Get("/Admin/Login.aspx");
                string code = b.ReadCheckCode();
                // Each try reloads the page to get a fresh code. A wrong code is one that surely
                // differs from the real one: "0000", or "1111" when the real code is "0000".
                b.Submit(null, "Button1", new() { ["username"] = user, ["userpwd"] = pwd, ["checkcode"] = goodCode ? code : (code == "0000" ? "1111" : "0000") });
                Assert.EndsWith("/Admin/Login.aspx", b.Url);
                return b.Html;
            }
            // A name made only of whitespace gets the empty-name message.
            Assert.Contains("用户名不得为空", Try(" ", "x", true));
            Assert.Contains("用户密码不得为空", Try(Site.AdminName, "", true));
            Assert.Contains("验证码错误", Try(Site.AdminName, Site.AdminPwd, false));
            // A wrong password and an unknown user get the same message.
            Assert.Contains("不存在当前用户", Try(Site.AdminName, "wrong-password", true));
            Assert.Contains("不存在当前用户", Try("nobody", Site.AdminPwd, true));
            // a session that never loaded the captcha image
            var fresh = new Browser();
            fresh.Get("/Admin/Login.aspx");
            // No code was ever issued to this session, so even a well-formed code is refused.
            Assert.Contains("验证码错误", fresh.Submit(null, "Button1", new() { ["username"] = Site.AdminName, ["userpwd"] = Site.AdminPwd, ["checkcode"] = "1234" }));
        }

        [Fact]
        public void Login_NicknameEntryNeedsALoginAndGoOutEndsTheSession()
        {
            // An entry link that carries a nickname and a picture url.
            const string entry = "/Admin/Login.aspx?nickname=qquser&figureurl=http%3A%2F%2Fimg.example%2Fq.png";
            _ = Site.Installed;
            var anon = new Browser();
            // Opened without a session, the link does not log the visitor in, so the next admin
            // page still sends them to login.
            anon.Get(entry);
            anon.Get("/Admin/Site/Default.aspx");
            Assert.EndsWith("/Admin/Login.aspx", anon.Url);
            var b = Site.Admin();
            b.Get(entry);
            // With a session, the same link lands on the home page and shows the nickname.
            Assert.EndsWith("/Admin/Site/Default.aspx", b.Url);
            Assert.Contains("qquser", b.Html);
            // After GoOut, admin pages send the browser back to login.
            b.Get("/GoOut.aspx");
            b.Get("/Admin/News/Default.aspx");
            Assert.EndsWith("/Admin/Login.aspx", b.Url);
        }

        [Fact]
        public void Layout_NeedsSessionAndLinksEveryAdminPageAndSinglePage()
        {
            _ = Site.Installed;
            var anon = new Browser();
            anon.Get("/Admin/Product/Add.aspx");
            Assert.EndsWith("/Admin/Login.aspx", anon.Url);
            // The single page is inserted straight into the table, not through a page. The layout
            // still lists it with its id as the link.
            Sql($"INSERT INTO yy_SinglePage (PageName, Info, CreateDate) VALUES (N'单页{Tag}', N'x', GETDATE())");
            string id = Sql($"SELECT ID FROM yy_SinglePage WHERE PageName = N'单页{Tag}'");
            var b = Site.Admin();
            foreach (var p in new[] { "Site/Default", "News/Default", "News/Add", "News/Types", "Product/Default", "Product/Add", "Product/Types" })
                Assert.Contains($"href=\"/Admin/{p}.aspx\"", b.Html);
            Assert.Contains($"<a href=\"/Admin/Page/SinglePage.aspx?id={id}\">单页{Tag}</a>", b.Html);
            Assert.Contains("<li><a href=\"#\" target=\"_self\">企业邮箱</a></li>", b.Html); // TopLinks as Install sets it
        }

        [Fact]
        public void Home_StatisticsForEachResolution()
        {
            var b = Site.Admin();
            // Statistics rows are inserted directly. The news item gets two views now and one view
            // two days ago, and the product gets one view now.
            long news = Add(b, "News", "统计新闻" + Tag), product = Add(b, "Product", "统计产品" + Tag);
            DateTime now = DateTime.Now, before = now.AddDays(-2);
            string At(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss");
            Sql($"INSERT INTO yy_Statistics (PID, Type, CreateTime) VALUES ({news},1,'{At(now)}'),({news},1,'{At(now)}'),({news},1,'{At(before)}'),({product},2,'{At(now)}')");
            int[] Counts(string method, int res, string title)
            {
                // Each title maps to an array of entries, and the second element of each entry is
                // a count.
                var r = b.ServiceJson(method, new { Resolution = res, PageIndex = 0, ShowLength = 1000 }).GetProperty("result");
                return r.GetProperty(title).EnumerateArray().Select(c => c[1].GetInt32()).ToArray();
            }
            var hours = Counts("Statistics_News", 1, "统计新闻" + Tag);
            Assert.Equal(8, hours.Length);
            // There are eight three-hour buckets. For example, a run at 14:xx counts into bucket
            // 4, which holds the two views made now.
            Assert.Equal(2, hours[now.Hour / 3]);
            var days = Counts("Statistics_News", 2, "统计新闻" + Tag);
            // There are seven daily buckets ending today. Today holds 2 and index 4, two days
            // back, holds 1.
            Assert.Equal(new[] { 0, 0, 0, 0, 1, 0, 2 }, days);
            var months = Counts("Statistics_News", 3, "统计新闻" + Tag);
            Assert.Equal(12, months.Length);
            // The current month holds all 3 views. On the first or second day of a month, the
            // older view falls in the previous month, leaving 2.
            Assert.Equal(before.Month == now.Month ? 3 : 2, months[now.Month - 1]);
            Assert.Equal(1, Counts("Statistics_Product", 2, "统计产品" + Tag)[6]);
        }

        // ---- categories (News_Type_* / Product_Type_*) ----

        static void Types(string kind)
        {
            var b = Site.Admin();
            b.Get("/Admin/" + kind + "/Types.aspx");
            // The page's script is told which kind of category it manages.
            Assert.Contains("typeKind = '" + kind + "'", b.Html);
            string name = kind + "类" + Tag;
            Assert.Equal("1", b.Service(kind + "_Type_Add", new { pid = 0, newName = name }));
            // Adding the same name again is refused with a message instead of "1".
            Assert.Equal("已存有这个分类名称了！", b.Service(kind + "_Type_Add", new { pid = 0, newName = name }));
            // Find searches the first 1000 categories by name. When none matches, it returns a
            // default JsonElement whose ValueKind is Undefined, which the check after the delete
            // relies on.
            JsonElement Find(string n) => b.ServiceJson(kind + "_Type_Get", new { pageIndex = 0, showLength = 1000 }).GetProperty("pageResult").EnumerateArray().FirstOrDefault(t => t.GetProperty("Name").GetString() == n);
            int id = Find(name).GetProperty("ID").GetInt32();
            Assert.Equal("1", b.Service(kind + "_Type_Update", new { typeID = id, newName = name + "改" }));
            // Renaming keeps the category's id.
            Assert.Equal(id, Find(name + "改").GetProperty("ID").GetInt32());
            // a category that an item uses cannot be deleted; a category whose id only contains it (",id1,") does not count
            long item = Add(b, kind, kind + "分类中" + Tag, id + "1," + id, shown: false);
            // For example, with id 7 the item's types are "71,7". That contains 7 as a whole
            // entry, so the delete is refused.
            Assert.Contains("不能删除", b.Service(kind + "_Type_Delete", new { typeID = id }));
            b.Get($"/Admin/{kind}/Del.aspx?id={item}");
            // This item has only "71" (for id 7), which does not block the delete.
            Add(b, kind, kind + "它类" + Tag, id + "1", shown: false);
            Assert.Equal("1", b.Service(kind + "_Type_Delete", new { typeID = id }));
            Assert.Equal(JsonValueKind.Undefined, Find(name + "改").ValueKind);
            // Deleting the same id again reports that the category was not found.
            Assert.Contains("未找到该分类", b.Service(kind + "_Type_Delete", new { typeID = id }));
        }

        [Fact] public void NewsTypes_AddRenameDeleteAndInUse() => Types("News");
        [Fact] public void ProductTypes_AddRenameDeleteAndInUse() => Types("Product");

        // ---- add, edit, delete; detail page built ----

        static void AddEditDelete(string kind, string detail)
        {
            var b = Site.Admin();
            string u1 = Upload(), u2 = Upload();
            Assert.StartsWith("/Images/upload/", u1);
            // The uploaded file is served to a browser with no session.
            var img = new Browser(); img.Get(u1);
            Assert.Equal(HttpStatusCode.OK, img.Status);
            string kw = b.Service("Keywords_Get", new { _Input = "上海的科技公司发布了新的智能手机产品" });
            // The service answers with comma-separated keywords for the sentence, and at least one
            // must be non-empty.
            Assert.NotEmpty(kw.Split(',', StringSplitOptions.RemoveEmptyEntries));
            // main image rule: the image marked IsDefault is the main one, the rest (without copies of it) the list
            string title = kind + "条目" + Tag;
            long id = Add(b, kind, title, "3,1", Imgs((u1, false), (u2, true), (u2, false)));
            // Types "3,1" are stored as ",1,3,". u2 becomes the main image, and only u1 stays in
            // the list.
            Assert.Equal($",1,3,|{u2}|{u1}", Sql($"SELECT TypeIDs, DefaultImg, ImgList FROM yy_{kind} WHERE ID = {id}"));
            b.Get("/Admin/" + kind + "/Default.aspx");
            Assert.Contains($"Edit.aspx?id={id}\"", b.Html);
            Assert.Contains(WebUtility.HtmlEncode(title), b.Html);
            // edit page is prefilled, saves and rebuilds the detail page
            b.Get($"/Admin/{kind}/Edit.aspx?id={id}");
            Assert.Contains($"value=\"{title}\"", b.Html);
            // The edit form carries the categories in TypeIDss. The match accepts the value with
            // or without its outer commas.
            Assert.Matches($"TypeIDss\" value=\",?1,3,?\"", b.Html);
            Assert.Contains($"DefaultImg: '{u2}', ImgList: '{u1}'", b.Html);
            var f = Item(kind, title + "改", "1", Imgs((u1, true)));
            // The edit form reads categories from TypeIDss, not from ServerTypeIDs.
            f.Remove("ServerTypeIDs"); f["TypeIDss"] = "1";
            if (kind == "Product") f["Price"] = "99.90";
            b.Submit(null, "subBtn", f);
            Assert.Contains("更新成功", b.Html);
            // The only image is now the main one, so ImgList is left empty.
            Assert.Equal($"{title}改|{u1}|", Sql($"SELECT Title, DefaultImg, ImgList FROM yy_{kind} WHERE ID = {id}"));
            string page = null;
            // Polls the public detail page once a second, up to 60 times, until it shows the new
            // title. A non-OK answer counts as not yet built.
            for (int i = 0; i < 60 && (page == null || !page.Contains(title + "改")); i++)
            {
                Thread.Sleep(1000);
                var r = new Browser(); page = r.Get($"/{detail}/{id}.html");
                if (r.Status != HttpStatusCode.OK) page = null;
            }
            Assert.Contains($"<h1>{title}改</h1>", page);
            Assert.Contains($"<p>详情{title}改</p>", page);
            Assert.Contains(u1, page);
            // The stored 99.90 passes whether the page prints it as 99.9 or 99.90.
            if (kind == "Product") Assert.Contains("99.9", page);
            b.Get($"/Admin/{kind}/Del.aspx?id={id}");
            Assert.Contains("删除", b.Html);
            Assert.Equal("0", Sql($"SELECT COUNT(*) FROM yy_{kind} WHERE ID = {id}"));
        }

        [Fact] public void News_AddEditDeleteAndDetailPageBuilt() => AddEditDelete("News", "news");
        [Fact] public void Product_AddEditDeleteAndDetailPageBuilt() => AddEditDelete("Product", "product");

        [Fact]
        public void NewsAdd_EachCheckGivesItsMessage()
        {
            var b = Site.Admin();
            string Try(string field, string value)
            {
                // Each try starts from a valid form and breaks one field, so exactly one check
                // should fail. Error reads the page's errorMsg element.
                var f = Item("News", "新闻校验" + Tag); f[field] = value;
                b.Submit("/Admin/News/Add.aspx", "subBtn", f);
                return Helpers.Error(b.Html);
            }
            Assert.Equal("新闻标题不得为空！", Try("PTitle", ""));
            // One character over the 50-character limit; the same pattern is used for the
            // 201-character summary.
            Assert.Equal("新闻标题最多50个字。", Try("PTitle", new string('长', 51)));
            Assert.Equal("新闻简介不得为空！", Try("Summary", ""));
            Assert.Equal("新闻简介最多200个字。", Try("Summary", new string('长', 201)));
            Assert.Equal("新闻详情不得为空！", Try("Info", ""));
            Assert.Equal("新闻关键字不得为空！", Try("KeyWrods", ""));
            // "[]" means no images. The next try has one image, but none is marked as the main
            // one.
            Assert.Equal("您必须设置新闻图片。", Try("HiddenField1", "[]"));
            Assert.Equal("您必须设置一张新闻主图。", Try("HiddenField1", Imgs(("/a.png", false))));
            // None of the failed tries saved a row.
            Assert.Equal("0", Sql($"SELECT COUNT(*) FROM yy_News WHERE Title = N'新闻校验{Tag}'"));
        }

        [Fact]
        public void ProductAdd_EachCheckGivesItsMessage()
        {
            var b = Site.Admin();
            string Try(string field, string value)
            {
                var f = Item("Product", "产品校验" + Tag); f[field] = value;
                b.Submit("/Admin/Product/Add.aspx", "subBtn", f);
                return Helpers.Error(b.Html);
            }
            Assert.Equal("产品名称不能为空！", Try("PTitle", ""));
            Assert.Equal("产品标题最多50个字。", Try("PTitle", new string('长', 51)));
            Assert.Equal("关键字不能为空！", Try("KeyWords", ""));
            Assert.Equal("产品简介不能为空！", Try("Summary", ""));
            Assert.Equal("产品简介最多200个字。", Try("Summary", new string('长', 201)));
            Assert.Equal("必须选择分类！", Try("ServerTypeIDs", ""));
            Assert.Equal("产品价格格式错误", Try("Price", "十元"));
            // On the Product form, an empty image field gets the same message as an empty image
            // list does on the News form.
            Assert.Equal("您必须设置新闻图片。", Try("HiddenField1", ""));
            Assert.Equal("您必须设置一张新闻主图。", Try("HiddenField1", Imgs(("/a.png", false), ("/b.png", false))));
            Assert.Equal("产品描述不能为空！", Try("Info", ""));
            Assert.Equal("0", Sql($"SELECT COUNT(*) FROM yy_Product WHERE Title = N'产品校验{Tag}'"));
        }

        // ---- lists: category filter, paging, tick and delete ----

        static void List(string kind, int perPage, string hidden, string button)
        {
            var b = Site.Admin();
            // ids that contain one another: t=N must find ",N," only, not ",N1," or ",1N,"
            int n = 500 + new Random().Next(400);
            long a = Add(b, kind, kind + "甲" + Tag, $"{n}", shown: false), c = Add(b, kind, kind + "乙" + Tag, $"{n}1", shown: false),
                d = Add(b, kind, kind + "丙" + Tag, $"1{n},{n}", shown: false), e = Add(b, kind, kind + "丁" + Tag, $"1{n}", shown: false);
            // With n = 512, a has "512", c has "5121", d has "1512,512" and e has "1512".
            // Filtering by 512 must return only a and d.
            b.Get($"/Admin/{kind}/Default.aspx?t={n}");
            var ids = Regex.Matches(b.Html, "Edit.aspx\\?id=(\\d+)").Select(m => long.Parse(m.Groups[1].Value)).ToList();
            // The list is newest first, so d, added after a, comes first. e is newer still but
            // does not match.
            Assert.Equal(new[] { d, a }, ids);
            Assert.Contains("共 1 页", b.Html); // pages of the filtered list
            // paging: perPage rows a page, newest first, page count from all rows
            Sql($"INSERT INTO yy_{kind} (Title, Summary, Info, KeyWords, TypeIDs, ShowIndex, {(kind == "News" ? "IsShow" : "OnSale, Price")}, LookCount, DefaultImg, ImgList, CreateDate) VALUES " +
                string.Join(",", Enumerable.Repeat($"(N'填充{Tag}', N's', N'i', N'k', N',0,', 0, 0, {(kind == "News" ? "" : "1, ")}0, N'', N'', GETDATE())", perPage + 1)));
            int total = 0, pages = 0;
            // Re-reads the row count, up to five times, until it matches the count taken before
            // the list page was loaded.
            for (int i = 0; i < 5 && total != int.Parse(Sql($"SELECT COUNT(*) FROM yy_{kind}")); i++) // other tests may add rows meanwhile
            {
                // The page count is the ceiling of total over perPage. For example, 45 rows at 20
                // per page gives 3.
                total = int.Parse(Sql($"SELECT COUNT(*) FROM yy_{kind}")); pages = (total + perPage - 1) / perPage;
                b.Get($"/Admin/{kind}/Default.aspx?p=1");
            }
            Assert.Contains($"共 {pages} 页", b.Html);
            // p=1 is the second page, so it shows perPage rows or the remainder. With 25 rows at
            // 20 per page, it shows 5.
            Assert.Equal(Math.Min(perPage, total - perPage), Regex.Matches(b.Html, "Edit.aspx\\?id=").Count);
            // Page numbers in links start at 0, so the last page's link is p=pages-1.
            Assert.Contains($"Default.aspx?p={pages - 1}\"", b.Html);
            // tick a and c, then delete them with the list's button
            b.Get($"/Admin/{kind}/Default.aspx");
            // Finds the postback target of the delete button. The quote around it may be written
            // as ' or as &#39;.
            string target = Regex.Match(b.Html, "__doPostBack\\((?:'|&#39;)([^'&]*" + button + ")").Groups[1].Value;
            Assert.NotEmpty(target);
            b.Submit(null, "none", new() { ["__EVENTTARGET"] = target, [hidden] = $"{a},{c}" });
            // Of the four items, only d and e remain after the delete.
            Assert.Equal("2", Sql($"SELECT COUNT(*) FROM yy_{kind} WHERE ID IN ({a},{c},{d},{e})"));
        }

        /// <summary>
        /// The News list shows 10 rows a page and deletes with Button1; the Product list shows 20
        /// and deletes with LinkButton1.
        /// </summary>
        [Fact] public void NewsList_FilterPagingAndTickDelete() => List("News", 10, "NewsListIDs", "Button1");
        [Fact] public void ProductList_FilterPagingAndTickDelete() => List("Product", 20, "ProductListIDs", "LinkButton1");
    }
}
