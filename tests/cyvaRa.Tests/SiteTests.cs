/*
 * Exercises the site's admin pages, handlers and SiteService methods end to end through Browser,
 * each test getting a logged-in admin from Site.Admin and using names ending in Tag to find its
 * own rows. Two lazily started servers stand in for outside parties: SmtpSink takes the site's
 * mail once the mail settings point at it, and RemoteHost serves the site's own files from a
 * non-loopback address so the remote image handler can fetch them. Tests check both what a page or
 * service answers and what it leaves behind, such as files, config.xml or mails, and then delete
 * what they made.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace cyvaRa.Tests
{
    /// <summary>An SMTP server of the test's own: takes every mail, refuses one whose text holds "reject-me".</summary>
    public class SmtpSink
    {
        /// <summary>
        /// Recipients and decoded text of each accepted mail; connection threads add to it under a
        /// lock on this list.
        /// </summary>
        public readonly List<(string To, string Text)> Mails = new List<(string, string)>();
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back after Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public SmtpSink()
        {
            listener.Start();
            // An endless background accept loop hands each connection to its own background
            // thread, so neither keeps the test process alive.
            new Thread(() => { while (true) { var c = listener.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            // Any failure, including a mail with no blank line between head and body, is recorded
            // as a sink error entry rather than lost.
            using (client)
            try
            {
                var r = new StreamReader(client.GetStream(), Encoding.ASCII);
                var w = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                w.WriteLine("220 sink");
                string to = "", line;
                while ((line = r.ReadLine()) != null)
                {
                    // Only the first four letters decide the command; anything that is not QUIT or
                    // DATA gets 250.
                    string cmd = line.Length < 4 ? line.ToUpperInvariant() : line.Substring(0, 4).ToUpperInvariant();
                    if (cmd == "QUIT") { w.WriteLine("221 bye"); break; }
                    // Every RCPT line is appended whole, so To holds the raw commands of all
                    // recipients run together, e.g. RCPT TO:<a@x>RCPT TO:<b@x>.
                    if (cmd == "RCPT") to += line;
                    if (cmd != "DATA") { w.WriteLine("250 ok"); continue; }
                    w.WriteLine("354 go on");
                    var data = new StringBuilder();
                    while ((line = r.ReadLine()) != null && line != ".") data.Append(line).Append("\r\n");
                    string text = Decode(data.ToString());
                    // The reject-me check runs on the decoded text, and a refused mail is never
                    // added to Mails.
                    bool refuse = text.Contains("reject-me");
                    // The mail is stored before the 250 reply goes out, so once the sender sees it
                    // accepted it is already listed.
                    if (!refuse) lock (Mails) Mails.Add((to, text));
                    w.WriteLine(refuse ? "554 refused" : "250 queued");
                }
            }
            catch (Exception e) { lock (Mails) Mails.Add(("", "sink error: " + e)); }
        }

        /// <summary>The mail's headers and its body as text (base64 or quoted-printable undone).</summary>
        static string Decode(string mail)
        {
            // The first blank line splits headers from body; with none, IndexOf gives -1 and
            // Substring throws.
            int i = mail.IndexOf("\r\n\r\n");
            string head = mail.Substring(0, i), body = mail.Substring(i + 4);
            // The encoding is chosen by finding the word anywhere in the header text; the base64
            // body is decoded after dropping all whitespace.
            if (head.Contains("base64")) body = Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Replace(body, "\\s", "")));
            else if (head.Contains("quoted-printable"))
                body = Encoding.UTF8.GetString(Regex.Matches(body.Replace("=\r\n", ""), "=([0-9A-F]{2})|(.)", RegexOptions.Singleline)
                    .Select(m => m.Groups[1].Success ? Convert.ToByte(m.Groups[1].Value, 16) : (byte)m.Value[0]).ToArray());
            return head + "\r\n\r\n" + body;
        }

        /// <summary>One sink for the run: the Mail* settings are pointed at it through DataView, then the site restarts.</summary>
        public static readonly Lazy<SmtpSink> Shared = new Lazy<SmtpSink>(() =>
        {
            // The sink is listening before the settings name its port.
            var sink = new SmtpSink();
            var b = Site.Admin();
            // Host and port rows are both written before the restart that follows.
            Helpers.Sql(b, "UPDATE yy_SiteSetting SET Value = '127.0.0.1' WHERE ConfigKey = 'MailUrl'");
            Helpers.Sql(b, $"UPDATE yy_SiteSetting SET Value = '{sink.Port}' WHERE ConfigKey = 'MailPort'");
            Helpers.Restart(b);
            return sink;
        });
    }

    public class SiteTests
    {
        static readonly string Tag = Helpers.Tag;
        static string E(string s) => Helpers.E(s);
        /// <summary>
        /// Turns alternating names and values into a dictionary; F("a", "1", "b", "2") gives a=1
        /// and b=2, an odd last item is dropped and a repeated name throws.
        /// </summary>
        static Dictionary<string, string> F(params string[] kv) => Enumerable.Range(0, kv.Length / 2).ToDictionary(i => kv[2 * i], i => kv[2 * i + 1]);

        [Fact]
        public void Banners_AddedWatermarkedWrittenToConfigAndDeleted()
        {
            var b = Site.Admin();
            string title = "广告" + Tag, href = "http://banner.example/item?id=" + Tag + "&from=banner";
            // Adds the banner with a PNG upload through the WebForms form, which then shows its
            // success message.
            b.Submit("/Admin/Site/Banners.aspx", "Button1", F("BannerTitle", title, "BannerHref", href), "FileUpload1", "a.png", Helpers.Png);
            Assert.Contains("添加成功", b.Html);
            // Finds the new row by its title, capturing the ID for deletion and the image path.
            var row = Regex.Match(b.Get("/Admin/Site/Banners.aspx"), "<tr><td>(\\d+)</td><td><a href=\"([^\"]+)\"><img[^>]*></a></td><td>" + title + "</td>");
            Assert.True(row.Success, "the banner is listed");
            string path = row.Groups[2].Value;
            // EnabelWatermark is "true" after Install: the row names the watermarked copy (a GUID), not the upload
            Assert.Matches("^/Images/Banner/[0-9a-f-]{36}\\.png$", path);
            byte[] img = Helpers.Bytes(path);
            // 0x89 is the first byte of the PNG signature: the stored copy is still a PNG, yet
            // differs from the uploaded bytes.
            Assert.Equal(0x89, img[0]);
            Assert.NotEqual(Helpers.Png, img);
            // Only the first slide of config.xml is checked, so the test needs the new banner
            // written first.
            var slide = XDocument.Load(new MemoryStream(Helpers.Bytes("/Images/Banner/config.xml"))).Descendants("slide").First();
            Assert.Equal(path, slide.Element("url").Value);
            Assert.Equal(href, slide.Element("link").Value);

            // The delete link answers with the list page, which must no longer show the title, and
            // the image file must be gone too.
            Assert.DoesNotContain(title, b.Get("/Admin/Site/Banners.aspx?action=del&id=" + row.Groups[1].Value));
            Assert.Null(Helpers.Bytes(path));
        }

        [Fact]
        public void Banners_EachCheckGivesItsMessage()
        {
            var b = Site.Admin();
            // Posts the form and returns the error message Helpers.Error takes from the answer; a
            // null file sends no upload at all.
            string Post(Dictionary<string, string> f, string file) => Helpers.Error(b.Submit("/Admin/Site/Banners.aspx", "Button1", f, file == null ? null : "FileUpload1", file, file == null ? null : Helpers.Png));
            // Each case breaks one rule only: no file, a .txt name, an empty link, then a
            // 51-character title against the 1-50 limit.
            Assert.Equal("必须上传产品图片", Post(F("BannerTitle", "t", "BannerHref", "http://x.example/"), null));
            Assert.Equal("只能上传jpg、png、gif、jpeg格式的图片！", Post(F("BannerTitle", "t", "BannerHref", "http://x.example/"), "a.txt"));
            Assert.Equal("链接地址不能为空！", Post(F("BannerTitle", "t", "BannerHref", ""), "a.png"));
            Assert.Equal("广告标题必须在1-50个字之内！", Post(F("BannerTitle", new string('长', 51), "BannerHref", "http://x.example/"), "a.png"));
        }

        [Fact]
        public void Platforms_LogoUploadListEditAndDelete()
        {
            var b = Site.Admin();
            string name = "上传平台" + Tag;
            // Without ImgUpload the page refuses the platform and names the missing logo.
            Assert.Contains("您必须上传连接网站的LOGO", b.Submit("/Admin/Site/Platforms.aspx", "Button1", F("TextBox1", name, "TextBox2", "http://p.example/")));
            b.Submit("/Admin/Site/Platforms.aspx", "Button1", F("TextBox1", name, "TextBox2", "http://p.example/"), "ImgUpload", "logo.png", Helpers.Png);
            // The list renders each platform as inputs whose id carries the record ID, e.g. name12
            // and img12; the ID is found through the name value.
            string id = Regex.Match(b.Get("/Admin/Site/Platforms.aspx"), "id=\"name(\\d+)\" value=\"" + name + "\"").Groups[1].Value;
            string img = Regex.Match(b.Html, "id=\"img" + id + "\" value=\"([^\"]*)\"").Groups[1].Value;
            Assert.Matches("^/Images/upload/\\d{4}-\\d\\d-\\d\\d/\\d+\\.png$", img);
            // Unlike banners, the logo is stored byte for byte as uploaded, under a date folder
            // and a numeric file name.
            Assert.Equal(Helpers.Png, Helpers.Bytes(img));

            // Platform_Update takes the text fields through E; Image keeps the stored path and
            // JSSDK is sent empty.
            var entity = new { ID = long.Parse(id), Name = E(name + "改"), Link = E("http://p.example/?a=1&b=2"), Image = E(img), Remark = E("备注"), JSSDK = E("") };
            Assert.Equal("1", b.Service("Platform_Update", new { entity }));
            b.Get("/Admin/Site/Platforms.aspx");
            Assert.Contains("id=\"name" + id + "\" value=\"" + name + "改\"", b.Html);
            // The & in the link comes back HTML-escaped inside the value attribute.
            Assert.Contains("id=\"link" + id + "\" value=\"http://p.example/?a=1&amp;b=2\"", b.Html);
            // Both service calls answer "1" on success.
            Assert.Equal("1", b.Service("Platform_Delete", new { ID = long.Parse(id) }));
            Assert.DoesNotContain(name, b.Get("/Admin/Site/Platforms.aspx"));
        }

        [Fact]
        public void Platforms_ServiceAddAndGet()
        {
            var b = Site.Admin();
            string name = "接口平台" + Tag;
            // Image is sent as an empty string without E; the script text checks that markup is
            // stored as given.
            var entity = new { Name = E(name), Link = E("http://api.example/?a=1&b=2"), Image = "", Remark = E("备注"), JSSDK = E("<script></script>") };
            Assert.Equal("1", b.Service("Platform_Add", new { entity }));
            // A second add of the same entity is refused with a duplicate message, and an entity
            // with an empty name is refused with its own.
            Assert.Equal("已存有这个合作平台了！", b.Service("Platform_Add", new { entity }));
            Assert.Equal("名称不得为空！", b.Service("Platform_Add", new { entity = new { Name = "", Link = "x" } }));
            // Reads one page of up to 1000 platforms; Single fails if the refused duplicate had
            // stored a second row.
            var p = b.ServiceJson("Platform_Get", new { pageIndex = 0, showLength = 1000 }).GetProperty("pageResult").EnumerateArray().Single(x => x.GetProperty("Name").GetString() == name);
            Assert.Equal("http://api.example/?a=1&b=2", p.GetProperty("Link").GetString());
            // Both values come back decoded, exactly as first written.
            Assert.Equal("<script></script>", p.GetProperty("JSSDK").GetString());
        }

        [Fact]
        public void FriendLinks_AddedWithLogoListedAndDeleted()
        {
            var b = Site.Admin();
            string name = "友链" + Tag;
            // A non-numeric show index and a missing image each give their own message.
            Assert.Equal("显示位置必须为数字！", Helpers.Error(b.Submit("/Admin/FriendLink/Default.aspx", "Button2", F("TextBox1", name, "TextBox2", "http://f.example/", "TextBox3", "x"), "ImgUpload", "f.png", Helpers.Png)));
            Assert.Equal("必须上传网站图片", Helpers.Error(b.Submit("/Admin/FriendLink/Default.aspx", "Button2", F("TextBox1", name, "TextBox2", "http://f.example/", "TextBox3", "-1"))));
            b.Submit("/Admin/FriendLink/Default.aspx", "Button2", F("TextBox1", name, "TextBox2", "http://f.example/", "TextBox3", "-1"), "ImgUpload", "f.png", Helpers.Png);
            // Captures ID, image path and show index from the row; the lazy .*? skips the cells
            // between name and show index.
            var row = Regex.Match(b.Get("/Admin/FriendLink/Default.aspx"), "<tr><td>(\\d+)</td><td><img src=\"([^\"]+)\"[^>]*></td><td>" + name + "</td>.*?<td>(-?\\d+)</td>");
            Assert.True(row.Success, "the link is listed");
            Assert.Equal(row.Groups[1].Value, row.Groups[3].Value); // a show index of -1 becomes the ID
            Assert.Equal(Helpers.Png, Helpers.Bytes(row.Groups[2].Value));
            Assert.DoesNotContain(name, b.Get("/Admin/FriendLink/Default.aspx?action=del&id=" + row.Groups[1].Value));
            // Deleting the link removes its uploaded image as well.
            Assert.Null(Helpers.Bytes(row.Groups[2].Value));
        }

        [Fact]
        public void Messages_KeptListedAndMailed_MailSendMailsTheAdmin()
        {
            // Reading the sink first points the site's mail at it before any message is sent.
            var sink = SmtpSink.Shared.Value;
            var b = Site.Admin();
            // The visitor has no login: Message_Send is called as a public form would call it.
            var visitor = new Browser();
            Assert.Equal("1", visitor.Service("Message_Send", new { LMMsg = "你好 " + Tag, LMName = "Tom" + Tag, LMPhone = "123", LMAddress = "地址 A&B", LMEmail = "tom@mail.example" }));
            Assert.Contains(sink.Mails, m => m.To.Contains("webmaster@mail.example") && m.Text.Contains("客户名称：Tom" + Tag) && m.Text.Contains("联系地址：地址 A&amp;B<"));
            // a mail the server refuses still leaves the message kept
            Assert.NotEqual("1", visitor.Service("Message_Send", new { LMMsg = "reject-me", LMName = "Ann" + Tag, LMPhone = "", LMAddress = "", LMEmail = "" }));
            // The admin list shows the refused visitor's message too, and escapes the address text
            // in its cell.
            b.Get("/Admin/Message/Default.aspx");
            Assert.Contains("<td>Tom" + Tag + "</td><td>tom@mail.example</td><td>123</td><td>地址 A&amp;B</td><td>你好 " + Tag + "</td>", b.Html);
            Assert.Contains("Ann" + Tag, b.Html);

            // Mail_Send with an empty address sends its test mail to the admin mail given at
            // install.
            Assert.Equal("1", b.Service("Mail_Send", new { _mail = "" }));
            Assert.Contains(sink.Mails, m => m.To.Contains(Site.AdminMail) && m.Text.Contains("测试邮件。"));
        }

        /// <summary>Serves the site's files as another host would: on this machine's first IPv4 address that is neither loopback nor private.</summary>
        static readonly Lazy<string> RemoteHost = new Lazy<string>(() =>
        {
            // Takes the first IPv4 address outside 127/8, 10/8, 172.16/12, 192.168/16 and
            // 169.254/16; First throws if the machine has none, failing the test that needs it.
            var ip = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address.GetAddressBytes())
                .First(x => x.Length == 4 && x[0] != 127 && x[0] != 10 && !(x[0] == 172 && (x[1] & 0xf0) == 16) && !(x[0] == 192 && x[1] == 168) && !(x[0] == 169 && x[1] == 254));
            // A TcpListener on port 0 only finds a free port, and is stopped so HttpListener can
            // bind that port.
            var probe = new TcpListener(new IPAddress(ip), 0);
            probe.Start();
            string host = "http://" + probe.LocalEndpoint;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(host + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var c = listener.GetContext();
                    // Each request path is fetched from the site under test and served back; a
                    // missing file gives 404, and every answer is labeled image/png, a text file
                    // included.
                    byte[] body = Helpers.Bytes(c.Request.Url.AbsolutePath);
                    c.Response.StatusCode = body == null ? 404 : 200;
                    c.Response.ContentType = "image/png";
                    c.Response.OutputStream.Write(body ?? new byte[0]);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return host;
        });

        [Fact]
        public void Handlers_ResGzipRemoteImageAndImageManager()
        {
            // Automatic decompression is off so the gzip header stays visible and the body is
            // unzipped by hand.
            var http = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None }) { BaseAddress = new Uri(Browser.Base) };
            // Res.ashx joins the listed files; the answer is checked for a rule of the stylesheet
            // and a function of the script.
            var req = new HttpRequestMessage(HttpMethod.Get, "/Res.ashx?f=/Styles/admin.css,/Scripts/admin.js");
            req.Headers.AcceptEncoding.ParseAdd("gzip");
            var res = http.Send(req);
            Assert.Equal("gzip", res.Content.Headers.ContentEncoding.Single());
            // The content type is text/css even though the script is joined in.
            Assert.Equal("text/css", res.Content.Headers.ContentType.MediaType);
            string text = new StreamReader(new GZipStream(res.Content.ReadAsStream(), CompressionMode.Decompress)).ReadToEnd();
            Assert.Contains(".top {", text);
            Assert.Contains("function svc(", text);

            // an image from another host: the site's own watermark served on this machine's outward address
            string remote = RemoteHost.Value;
            // The handler downloads the image and answers a url:'...' text naming where it stored
            // it.
            string answer = http.GetStringAsync("/getRemoteImage.ashx?upfile=" + E(remote + "/Images/logo.png")).Result;
            string url = Regex.Match(answer, "url:'([^']*)'").Groups[1].Value;
            Assert.Matches("^/Images/upload/\\d{4}-\\d\\d-\\d\\d/[0-9a-f-]{36}\\.png$", url);
            Assert.Equal(0x89, Helpers.Bytes(url)[0]);
            // The image manager lists stored images joined by ue_separate_ue, the new one
            // included.
            Assert.Contains(url + "ue_separate_ue", http.GetStringAsync("/imageManager.ashx?action=get").Result);
            // the same image through the loopback address is not fetched
            Assert.Contains("url:'error!'", http.GetStringAsync("/getRemoteImage.ashx?upfile=" + E(Browser.Base + "/Images/logo.png")).Result);

            // several URLs: one entry each, in order, a refused or missing one as error!
            string small = BackOfficeTests.Upload();
            // The four paths are joined by ue_separate_ue, each under the remote host; the answer
            // keeps one entry per path in the same order.
            answer = http.GetStringAsync("/getRemoteImage.ashx?upfile=" + E(string.Join("ue_separate_ue", new[] { "/Images/logo.png", "/a.txt", "/Images/none.png", small }.Select(p => remote + p)))).Result;
            string[] urls = Regex.Split(Regex.Match(answer, "url:'([^']*)'").Groups[1].Value, "ue_separate_ue");
            Assert.Equal(4, urls.Length);
            // The text file and the missing file each give error!, and a single failure puts the
            // failure tip in the answer.
            Assert.Equal("error!", urls[1]);
            Assert.Equal("error!", urls[2]);
            Assert.Contains("tip:'远程图片抓取失败！'", answer);
            // Reads a PNG's width: the IHDR chunk stores it big-endian at byte 16.
            int Width(string u) => BinaryPrimitives.ReadInt32BigEndian(Helpers.Bytes(u).AsSpan(16));
            Assert.Equal(Width("/Images/logo.png"), Width(urls[0]));
            // The remote logo keeps its width, and the image from BackOfficeTests.Upload comes
            // back 4 pixels wide.
            Assert.Equal(4, Width(urls[3]));

            // a refused type answers its state, not an error page
            var mp = new MultipartFormDataContent { { new StringContent("1"), "dir" }, { new ByteArrayContent(Encoding.UTF8.GetBytes("text")), "upfile", "a.txt" } };
            res = http.PostAsync("/imageUp.ashx", mp).Result;
            // A refused type still answers 200, with its state in the body.
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            Assert.Contains("'state':'不允许的文件类型'", res.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Services_RequestsOfAPageOnThisMachine_TopApiSignsItsUrl()
        {
            var b = Site.Admin();
            string page = Browser.Base + "/Admin/Login.aspx";
            // The login page title is read anonymously to compare with what Request fetches.
            string title = Regex.Match(new Browser().Get("/Admin/Login.aspx"), "<title>(.*?)</title>", RegexOptions.Singleline).Groups[1].Value.Trim();
            // Without a login Request answers an empty string; with the admin session it returns
            // the fetched page.
            Assert.Equal("", new Browser().Service("Request", new { RequestUrl = E(page) }));
            Assert.NotEqual("", title);
            Assert.Contains(title, b.Service("Request", new { RequestUrl = E(page) }));
            Assert.Contains(title, b.Service("Request_Encoding", new { RequestUrl = E(page), EncodingType = "utf-8", PostData = "" }));
            // Request_Content checks for "http://" before decoding: it takes the address as it is
            Assert.Equal(title, b.ServiceJson("Request_Content", new { RequestUrl = page }).GetProperty("title").GetString());
            // A response with no title element gives an empty title.
            Assert.Equal("", b.ServiceJson("Request_Content", new { RequestUrl = Browser.Base + "/Res.ashx?f=/Styles/admin.css" }).GetProperty("title").GetString());

            // parameters is one encoded query string; its pairs show up among the URL's own.
            string url = b.Service("TOPAPI", new { Appkey = "k1", Appsecret = "s1", SessionKey = "sk", method = "taobao.user.get", fields = "nick", parameters = E("nick=x&page=2") });
            Assert.StartsWith("http://gw.api.taobao.com/router/rest?", url);
            // No value in the URL may hold a raw space.
            Assert.DoesNotContain(" ", url);
            // Each pair is split at its first =, so a value holding = stays whole, and is then
            // URL-decoded.
            var pairs = url.Split('?')[1].Split('&').Select(p => p.Split('=', 2)).Select(p => new[] { p[0], WebUtility.UrlDecode(p[1]) }).ToList();
            Assert.Contains(pairs, p => p[0] == "page" && p[1] == "2");
            // The sign is recomputed as secret, then each other pair's name and value in URL
            // order, then secret again, hashed with MD5 in uppercase hex; it matches only if the
            // URL lists the pairs in the order they were signed.
            string signed = "s1" + string.Concat(pairs.Where(p => p[0] != "sign").Select(p => p[0] + p[1])) + "s1";
            Assert.Equal(Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(signed))), pairs.Single(p => p[0] == "sign")[1]);
        }
    }
}
