/*
 * Drives the running web site over HTTP the way a person at a browser would, for the tests.
 * Browser keeps one cookie jar per instance, so a login made by Login stays with that object. Get
 * and Submit store the last page in Html and Url, and Submit and FullName read those fields, so a
 * page must be fetched before it is posted. Site installs the site once, lazily, on the first read
 * of Installed, and Admin hands each caller a fresh Browser logged in as the installed admin. Test
 * parallelization is turned off for the assembly, so tests run one at a time against the shared
 * site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cyvaRa.Tests
{
    /// <summary>A browser of the running site: cookies, WebForms postbacks, uploads and SiteService calls.</summary>
    public class Browser
    {
        /// <summary>
        /// Address of the site under test, taken from CYVARA_URL when it is set; relative paths in
        /// every request resolve against it.
        /// </summary>
        public static readonly string Base = Environment.GetEnvironmentVariable("CYVARA_URL") ?? "http://127.0.0.1:8080";
        /// <summary>
        /// Each Browser owns its own cookie container, so sessions never mix between instances; the
        /// 100-second timeout leaves room for slow postbacks such as Install.
        /// </summary>
        readonly HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Base), Timeout = TimeSpan.FromSeconds(100) };
        /// <summary>
        /// Final address of the last response, after redirects; Submit resolves the form action
        /// against it.
        /// </summary>
        public string Url;
        /// <summary>
        /// Body of the last response got through Send; Submit scrapes its form and FullName looks
        /// up control names in it.
        /// </summary>
        public string Html;
        public HttpStatusCode Status;

        public string Get(string path) => Send(new HttpRequestMessage(HttpMethod.Get, path));

        public byte[] GetBytes(string path) => http.GetByteArrayAsync(path).Result;

        /// <summary>
        /// Blocks on the async call and records status, final URL and body; the handler follows
        /// redirects, so Url is where the request ended, not where it started.
        /// </summary>
        string Send(HttpRequestMessage req)
        {
            var res = http.SendAsync(req).Result;
            Status = res.StatusCode;
            Url = res.RequestMessage.RequestUri.ToString();
            return Html = res.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Fills the form of the page last got (or of path) by control ID and clicks button.</summary>
        public string Submit(string path, string button, Dictionary<string, string> fields = null, string fileField = null, string fileName = null, byte[] file = null)
        {
            // A null path posts the page already held in Html, which Login relies on after loading
            // the login page itself.
            if (path != null) Get(path);
            var form = new List<KeyValuePair<string, string>>();
            // Collects what a browser would send: submit, file and button inputs are left out, an
            // unchecked checkbox sends nothing and a checked one sends "on"; every other input,
            // hidden ones such as the view state included, sends its decoded value or an empty
            // string.
            foreach (Match m in Regex.Matches(Html, "<input[^>]*>", RegexOptions.IgnoreCase))
            {
                string name = Attr(m.Value, "name"), type = (Attr(m.Value, "type") ?? "text").ToLowerInvariant();
                if (name == null || type == "submit" || type == "file" || type == "button" || (type == "checkbox" && !m.Value.Contains("checked"))) continue;
                form.Add(new KeyValuePair<string, string>(name, type == "checkbox" ? "on" : WebUtility.HtmlDecode(Attr(m.Value, "value") ?? "")));
            }
            // Only textareas with a double-quoted name are picked up; leading line breaks are
            // trimmed, as a browser drops the first newline after the tag.
            foreach (Match m in Regex.Matches(Html, "<textarea[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
                form.Add(new KeyValuePair<string, string>(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value.TrimStart('\r', '\n'))));
            // Caller values replace the scraped ones under the control's full name; a null value
            // removes the field instead of sending it empty.
            foreach (var f in fields ?? new Dictionary<string, string>())
            {
                string name = FullName(f.Key);
                form.RemoveAll(p => p.Key == name);
                if (f.Value != null) form.Add(new KeyValuePair<string, string>(name, f.Value));
            }
            // The clicked button is sent by name, which is how a WebForms postback knows which
            // click handler to run.
            form.Add(new KeyValuePair<string, string>(FullName(button), "submit"));
            // The first form's action is taken and resolved against the current URL, so a relative
            // action lands next to the page.
            string action = WebUtility.HtmlDecode(Regex.Match(Html, "<form[^>]*action=\"([^\"]*)\"").Groups[1].Value);
            var req = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(Url), action));
            // Without a file the form is URL-encoded; with one, each field becomes its own part
            // and the file goes under the full name of fileField with the given file name.
            if (file == null) req.Content = new FormUrlEncodedContent(form);
            else
            {
                var mp = new MultipartFormDataContent();
                foreach (var p in form) mp.Add(new StringContent(p.Value), p.Key);
                mp.Add(new ByteArrayContent(file), FullName(fileField), fileName);
                req.Content = mp;
            }
            return Send(req);
        }

        /// <summary>The form name of a control, e.g. PTitle → ctl00$ContentPlaceHolder1$PTitle.</summary>
        public string FullName(string id)
        {
            // Matches a name attribute that either equals the ID or ends in $ plus the ID, e.g.
            // name="ctl00$ContentPlaceHolder1$PTitle" for PTitle.
            var m = Regex.Match(Html, "name=\"([^\"]*\\$)?" + Regex.Escape(id) + "\"");
            // Substring strips the leading name=" (6 characters) and the closing quote; an ID not
            // found on the page is returned as given.
            return m.Success ? m.Value.Substring(6, m.Value.Length - 7) : id;
        }

        static string Attr(string tag, string name)
        {
            // The attribute must follow whitespace and have a double-quoted value, so name does
            // not match inside an attribute such as data-name; a missing attribute gives null.
            var m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>Calls a SiteService method as the admin script does and returns its answer (d).</summary>
        public string Service(string method, object args)
        {
            // The JSON body carries the properties of args as the method's parameters.
            var res = http.PostAsync("/Services/SiteService.asmx/" + method, new StringContent(JsonSerializer.Serialize(args), Encoding.UTF8, "application/json")).Result;
            string body = res.Content.ReadAsStringAsync().Result;
            // A failing status fails the test at once, with the response body in the message.
            Assert.True(res.IsSuccessStatusCode, method + ": " + body);
            // The answer sits in the d property and must be a string; ServiceJson parses that
            // string again when the method answers JSON text.
            return JsonDocument.Parse(body).RootElement.GetProperty("d").GetString();
        }

        public JsonElement ServiceJson(string method, object args) => JsonDocument.Parse(Service(method, args)).RootElement;

        /// <summary>Reads the captcha the way a person does: each digit is drawn as seven segments.</summary>
        public string ReadCheckCode()
        {
            // Reads the bitmap header: pixel data offset at byte 10, width at 18, height at 22 and
            // bits per pixel at 28; only the first byte of a pixel is tested.
            byte[] bmp = GetBytes("/CheckCode.ashx");
            int offset = BitConverter.ToInt32(bmp, 10), width = BitConverter.ToInt32(bmp, 18), height = BitConverter.ToInt32(bmp, 22), bpp = BitConverter.ToInt16(bmp, 28) / 8;
            // Rows are padded to a multiple of 4 bytes; e.g. width 95 at 3 bytes per pixel gives
            // 285, rounded up to 288.
            int stride = (width * bpp + 3) & ~3;
            // A negative height marks rows stored top-down; otherwise the last row is stored
            // first, so y is flipped. A byte under 100 counts as ink.
            Func<int, int, bool> dark = (x, y) => bmp[offset + (height < 0 ? y : height - 1 - y) * stride + x * bpp] < 100;
            // segment midpoints inside a 20x30 cell at (6 + 22i, 5): top, upper left, upper right, middle, lower left, lower right, bottom
            int[][] seg = { new[] { 10, 1 }, new[] { 1, 7 }, new[] { 19, 7 }, new[] { 10, 15 }, new[] { 1, 22 }, new[] { 19, 22 }, new[] { 10, 29 } };
            // The position of a pattern in this array is the digit it stands for.
            string[] digits = { "1110111", "0010010", "1011101", "1011011", "0111010", "1101011", "1101111", "1010010", "1111111", "1111011" };
            var code = new StringBuilder();
            // Four digits, each sampled at the seven midpoints of its cell; a pattern not in the
            // table appends -1, so the login then fails on a wrong code.
            for (int i = 0; i < 4; i++)
                code.Append(Array.IndexOf(digits, string.Concat(seg.Select(s => dark(6 + 22 * i + s[0], 5 + s[1]) ? "1" : "0"))));
            return code.ToString();
        }

        /// <summary>
        /// The captcha image is fetched with this browser's cookies after loading the login page,
        /// and that same page is then posted without reloading it.
        /// </summary>
        public void Login(string user = Site.AdminName, string pwd = Site.AdminPwd)
        {
            Get("/Admin/Login.aspx");
            string code = ReadCheckCode();
            Submit(null, "Button1", new Dictionary<string, string> { ["username"] = user, ["userpwd"] = pwd, ["checkcode"] = code });
        }
    }

    /// <summary>Installs the site through its Install page once for all tests.</summary>
    public class Site
    {
        public const string AdminName = "admin", AdminPwd = "admin123", AdminMail = "admin@mail.example";
        /// <summary>
        /// A new database name per run, from the start time down to the second, so a run does not
        /// reuse an earlier database.
        /// </summary>
        public static readonly string DBName = "cyva" + DateTime.Now.ToString("MMddHHmmss");
        /// <summary>
        /// Lazy runs Install only once, on the first read of Installed, even when several callers
        /// race for it.
        /// </summary>
        static readonly Lazy<Browser> installed = new Lazy<Browser>(Install);
        /// <summary>
        /// The page body Install got back after posting the install form.
        /// </summary>
        public static string InstallAnswer;

        public static Browser Installed => installed.Value;

        static Browser Install()
        {
            var b = new Browser();
            InstallAnswer = b.Submit("/Install/default.aspx", "Button1", new Dictionary<string, string>
            {
                ["dbhost"] = "127.0.0.1", ["DBName"] = DBName, ["DBAccount"] = "sa", ["DBPWD"] = "x",
                ["AdminName"] = AdminName, ["AdminPWD"] = AdminPwd, ["AdminMail"] = AdminMail,
            });
            // the Web.config rewrite restarts the application: wait until it answers again
            for (int i = 0; i < 60; i++)
            {
                // Polls for up to 60 seconds with a fresh Browser each time; connection errors
                // during the restart are swallowed, and the loop gives up silently after the last
                // try.
                Thread.Sleep(1000);
                try { if (new Browser().Get("/Admin/Login.aspx").Contains("Button1")) break; } catch { }
            }
            // Returns the browser that posted the install form; it is not logged in.
            return b;
        }

        /// <summary>A browser logged in as the admin that Install made.</summary>
        public static Browser Admin()
        {
            // Reading Installed forces the one-time install before any login; the installing
            // browser is then dropped for a fresh one, so each caller gets its own session.
            var b = Installed;
            b = new Browser();
            b.Login();
            return b;
        }
    }
}
