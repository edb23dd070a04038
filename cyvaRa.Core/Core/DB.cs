/*
 * Fetches remote web pages and builds traffic charts. The request methods accept only absolute
 * http or https addresses and use WebClient. They return either the raw response text or, after
 * HtmlAgilityPack parsing, JSON with the title, description, keywords and visible body text.
 * Statistics_Get groups yy_Statistics rows by item within a time window and pages them by hit
 * count. It joins the items to news or product titles, then counts hits per time bucket into a
 * series for each title.
 */
using HtmlAgilityPack;
using Newtonsoft.Json;
using PanGu;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using cyvaRa.Core;

namespace cyvaRa.Core
{
    /// <summary>
    /// 对DataBase的调用
    /// </summary> 

    public partial class DB
    {
        public string Request(string RequestUrl)
        {
            // With an empty post body, the overload below makes a GET request with UTF-8.
            return Request(RequestUrl, Encoding.UTF8, String.Empty);
        }
        public string Request(string RequestUrl, Encoding end, string PostData)
        {
            // Both the URL and the post body are URL-decoded first. An empty decoded body selects
            // GET, and anything else is sent as a POST.
            RequestUrl = HttpUtility.UrlDecode(RequestUrl);
            PostData = HttpUtility.UrlDecode(PostData).Trim();
            Uri requestUri = ToWebUri(RequestUrl);
            string result = string.Empty;
            using (WebClient wc = new WebClient() { Encoding = end })
            {
                if (string.IsNullOrEmpty(PostData))
                {
                    result = wc.DownloadString(requestUri);
                }
                else
                {
                    // The body is encoded with the given Encoding, and the response bytes are
                    // decoded with the same Encoding.
                    Byte[] posts = wc.UploadData(requestUri, "POST", end.GetBytes(PostData));
                    result = end.GetString(posts);
                }
            }
            return result;
        }
        /// <summary>
        /// Relative URLs and schemes such as file or ftp raise ArgumentException before any network
        /// call is made.
        /// </summary>
        private static Uri ToWebUri(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new ArgumentException("Only http and https addresses are supported.", "RequestUrl");
            return uri;
        }
        public string Request_Content(string RequestUrl)
        {
            RequestUrl = HttpUtility.UrlDecode(RequestUrl);
            Uri requestUri = ToWebUri(RequestUrl);
            string result = string.Empty;
            using (WebClient wc = new WebClient() { Encoding = Encoding.UTF8 })
            {
                result = wc.DownloadString(requestUri);
            }
            var doc = new HtmlDocument();
            doc.LoadHtml(result);
            // A page without a title element yields an empty title instead of failing.
            var title = doc.DocumentNode.SelectSingleNode("//title")?.InnerText.Trim() ?? string.Empty;
            string description = string.Empty;
            string keywords = string.Empty;
            string name;
            var metas = doc.DocumentNode.SelectNodes("//meta");
            if (metas != null)
            {
                foreach (var node in metas)
                {
                    // Meta names are compared in lower case. When a tag appears more than once,
                    // the last one wins.
                    name = node.GetAttributeValue("name", "").ToLower();
                    if (name == "description") description = node.GetAttributeValue("content", "").Trim();
                    if (name == "keywords") keywords = node.GetAttributeValue("content", "").Trim();
                }
            }

            var scripts = doc.DocumentNode.SelectNodes("//script");
            if (scripts != null)
            {
                foreach (var node in scripts)
                {
                    // RemoveAll clears the script element's children, so its code no longer shows
                    // in the body text below. A failure on one node is ignored.
                    try { node.RemoveAll(); }
                    catch { }
                }
            }
            var styles = doc.DocumentNode.SelectNodes("//style");
            if (styles != null)
            {
                foreach (var node in styles)
                {
                    // Style contents are cleared the same way, so CSS text does not reach
                    // bodyContent.
                    try { node.RemoveAll(); }
                    catch { }
                }
            }
            // InnerText joins all remaining text nodes, whitespace included, and is not trimmed.
            var bodyContent = doc.DocumentNode.SelectSingleNode("//body")?.InnerText ?? string.Empty;
            var data = new { title = title, keywords = keywords, description = description, bodyContent = bodyContent };
            return JsonConvert.SerializeObject(data);
        }
        /// <summary>
        /// 网站流量分析统计
        /// </summary>
        /// <param name="Type">统计类型【1:GET 2:POST】</param>
        /// <param name="Resolution">分析精细度【1:小时 2:天 3:月】</param>
        /// <param name="PageIndex"></param>
        /// <param name="ShowLength"></param>
        /// <returns></returns>
        public string Statistics_Get(int Type, int Resolution, int PageIndex, int ShowLength)
        {
            // DataCount becomes the number of distinct item groups in the window, which the caller
            // uses for paging.
            long DataCount = 0;
            List<Statistics_News_Item> DataResult = null;
            // Any Type other than 1 is treated as 2. Type 1 joins news titles and type 2 joins
            // product titles.
            if (Type != 1) Type = 2;
            Common.DBAction((db) =>
            {
                List<IGrouping<long, yy_Statistics>> groups = null;
                if (Resolution == 1)//小时统计数据
                {
                    // DateDiff "day" equal to 0 keeps rows from today's calendar date. Each group
                    // brings back one value, so the list length is the group count.
                    var tempDB = db.yy_Statistics.Where(a => a.Type == Type && SqlFunctions.DateDiff("day", a.CreateTime, DateTime.Now) == 0).GroupBy(a => a.PID);
                    DataCount = tempDB.Select(a => 1).ToList().Count();
                    // Groups are ordered by hit count, highest first, and then paged with a
                    // zero-based PageIndex.
                    groups =
                    (from a in db.yy_Statistics
                     where a.Type == Type && SqlFunctions.DateDiff("day", a.CreateTime, DateTime.Now) == 0
                     group a by a.PID into gps
                     orderby gps.LongCount() descending
                     select gps).Skip(PageIndex * ShowLength).Take(ShowLength)
                      .ToList();
                }
                else if (Resolution == 2)//天统计数据
                {
                    // DateDiff "day" below 7 covers the current date and the six calendar days
                    // before it.
                    var tempDB = db.yy_Statistics.Where(a => a.Type == Type && SqlFunctions.DateDiff("day", a.CreateTime, DateTime.Now) < 7).GroupBy(a => a.PID);
                    DataCount = tempDB.Select(a => 1).ToList().Count();
                    groups =
                        (from a in db.yy_Statistics
                         where a.Type == Type && SqlFunctions.DateDiff("day", a.CreateTime, DateTime.Now) < 7
                         group a by a.PID into gps
                         orderby gps.LongCount() descending
                         select gps).Skip(PageIndex * ShowLength).Take(ShowLength)
                      .ToList();
                }
                else if (Resolution == 3)//月统计数据
                {
                    // DateDiff "yy" equal to 0 keeps rows from the current calendar year, which
                    // feeds the month buckets below.
                    var tempDB = db.yy_Statistics.Where(a => a.Type == Type && SqlFunctions.DateDiff("yy", a.CreateTime, DateTime.Now) == 0).GroupBy(a => a.PID);
                    DataCount = tempDB.Select(a => 1).ToList().Count();
                    groups =
                        (from a in db.yy_Statistics
                         where a.Type == Type && SqlFunctions.DateDiff("yy", a.CreateTime, DateTime.Now) == 0
                         group a by a.PID into gps
                         orderby gps.LongCount() descending
                         select gps).Skip(PageIndex * ShowLength).Take(ShowLength)
                      .ToList();
                }
                // Groups whose PID has no matching news or product row are dropped from the
                // result.
                if (Type == 1)
                    DataResult = groups.Join(
                        db.yy_News,
                        a => a.Key,
                        b => b.ID,
                        (a, b) => new Statistics_News_Item { ID = a.Key, Title = b.Title, Data = a.ToList() }
                        ).ToList();
                else if (Type == 2)
                    DataResult = groups.Join(
                        db.yy_Product,
                        a => a.Key,
                        b => b.ID,
                        (a, b) => new Statistics_News_Item { ID = a.Key, Title = b.Title, Data = a.ToList() }
                        ).ToList();
            });
            // Maps each title to a list of [bucket number, hit count] pairs. Items that share a
            // title add to the same list.
            Dictionary<string, List<long[]>> temp = new Dictionary<string, List<long[]>>();
            if (Resolution == 1)
            {
                // Resolution 1 uses eight 3-hour buckets numbered 1 to 8. For example, a hit at
                // 14:20 falls in i = 12 (hours 12 to 14), which is bucket 5.
                int t = 1;
                for (int i = 0; i < 24; i += 3)
                {
                    foreach (var item in DataResult)
                    {
                        if (!temp.ContainsKey(item.Title))
                            temp.Add(item.Title, new List<long[]>());
                        temp[item.Title].Add(new long[] { t, item.Data.Where(a => a.CreateTime.Hour >= i && a.CreateTime.Hour < i + 3).LongCount() });
                    }
                    t++;
                }
            }
            else if (Resolution == 2)
            {
                // j runs from -6 to 0, and 7 + j numbers the buckets 1 to 7, with 7 being today. A
                // hit two days ago matches j = -2, which is bucket 5.
                for (int j = -6; j < 1; j++)
                {
                    foreach (var item in DataResult)
                    {
                        if (!temp.ContainsKey(item.Title))
                            temp.Add(item.Title, new List<long[]>());
                        temp[item.Title].Add(new long[] { 7 + j, item.Data.Where(a => (DateTime.Today - a.CreateTime.Date).Days == -j).LongCount() });
                    }
                }
            }
            else if (Resolution == 3)
            {
                // One bucket per calendar month, 1 to 12, counted by CreateTime.Month within the
                // current year.
                for (int j = 1; j < 13; j++)
                {
                    foreach (var item in DataResult)
                    {
                        if (!temp.ContainsKey(item.Title))
                            temp.Add(item.Title, new List<long[]>());
                        temp[item.Title].Add(new long[] { j, item.Data.Where(a => a.CreateTime.Month == j).LongCount() });
                    }
                }
            }
            // pagecount carries the total group count, not a number of pages.
            return Common.Serialize_Json(new { pagecount = DataCount, result = temp });
        }
    }
}
