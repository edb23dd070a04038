/*
 * Fetches remote images named in the "upfile" parameter and stores local copies under
 * /Images/upload/. The input is split on the "ue_separate_ue" marker. Each URL must be http, end
 * in an allowed extension, and resolve to a non-internal host. A probe response is then checked
 * before the file is downloaded into a dated folder, optionally watermarked, and recorded. Each
 * input piece yields either its local path or "error!", in order, and the joined list goes back in
 * a single-quoted object together with a status tip and the echoed source text.
 */
using System;
using System.Collections;
using System.Web;
using System.Drawing;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using cyvaRa.Core;

namespace cyvaRa
{
    /// <summary>
    /// getRemoteImage 的摘要说明
    /// </summary>
    public class getRemoteImage : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            // 上传路径
            string savePath = context.Server.MapPath("/Images/upload/");

            // 允许格式
            string[] fileTypes = new string[] { ".gif", ".png", ".jpg", ".jpeg", ".bmp" };

            // 大小限制
            long _MaxSize = 300000;

            // HtmlEncode followed by restoring only "&amp;" leaves other entities, such as encoded
            // quotes, in the URLs and in the echoed srcUrl.
            string s = context.Server.HtmlEncode(context.Request["upfile"]);

            s = s.Replace("&amp;", "&");

            // Split is case-insensitive, so "UE_SEPARATE_UE" also separates entries.
            string[] arr = Regex.Split(s, "ue_separate_ue", RegexOptions.IgnoreCase);

            ArrayList tmpNames = new ArrayList();

            WebClient wc = new WebClient();

            string SaveUrl = string.Empty;
            string url = string.Empty;

            try
            {
                for (int i = 0, len = arr.Length; i < len; i++)
                {
                    try
                    {
                        url = arr[i];

                        // A piece shorter than seven characters throws here and is turned into
                        // "error!" by the catch below.
                        if (url.Substring(0, 7) != "http://")
                        {
                            tmpNames.Add("error!");

                            continue;
                        }

                        // The extension is everything from the last dot. For example ".../a.JPG"
                        // gives ".jpg", but ".../a.jpg?v=1" gives ".jpg?v=1" and is rejected. A
                        // URL with no dot after lowercasing throws on Substring(-1).
                        int pos = url.LastIndexOf('.');

                        string lastname = url.Substring(pos).ToLower();

                        if (Array.IndexOf(fileTypes, lastname) == -1 || IsInternalHost(new Uri(url).Host))
                        {
                            tmpNames.Add("error!");

                            continue;
                        }

                        // This response is only a probe for the checks below; error statuses
                        // usually surface as a WebException and become "error!" in the catch.
                        HttpWebResponse hr = (HttpWebResponse)HttpWebRequest.Create(url).GetResponse();

                        // The final URL after redirects is checked again, so a redirect to https
                        // or to an internal host is refused.
                        if (hr.ResponseUri.Scheme.ToLower().Trim() != "http" || IsInternalHost(hr.ResponseUri.Host))
                        {
                            tmpNames.Add("error!");

                            hr.Close();

                            continue;
                        }

                        // The limit is 300000 * 1024 = 307,200,000 bytes. A response with no
                        // length header reports -1 and passes.
                        if (hr.ContentLength > _MaxSize * 1024)
                        {
                            tmpNames.Add("error!");

                            hr.Close();

                            continue;
                        }

                        if (hr.StatusCode != HttpStatusCode.OK)
                        {
                            tmpNames.Add("error!");

                            hr.Close();

                            continue;
                        }

                        // Any content type containing "image" passes, such as "image/png".
                        if (hr.ContentType.IndexOf("image") == -1)
                        {
                            tmpNames.Add("error!");

                            hr.Close();

                            continue;
                        }

                        hr.Close();

                        // 目录
                        if (!Directory.Exists(savePath))
                        {
                            Directory.CreateDirectory(savePath);
                        }

                        // The file is stored as yyyy-MM-dd/<guid><extension>, and the GUID keeps
                        // names unique within the day's folder.
                        SaveUrl = DateTime.Now.ToString("yyyy-MM-dd") + "/" + Guid.NewGuid() + lastname;

                        Directory.CreateDirectory(Path.GetDirectoryName(savePath + SaveUrl));

                        // The file is fetched a second time here, by WebClient from the original
                        // URL.
                        wc.DownloadFile(url, savePath + SaveUrl);

                        // 水印
                        if (Global.Settings["EnabelWatermark"].Equals("true"))
                        {
                            Image image1 = Image.FromFile(savePath + SaveUrl);

                            string watermarkPath = context.Server.MapPath("~" + Global.Settings["watermark"]);

                            string fileName = DateTime.Now.ToString("yyyy-MM-dd") + "/" + Guid.NewGuid() + lastname;

                            string waterPath = savePath + fileName;

                            Watermark.AddImageSignPic(image1, waterPath, watermarkPath, 5, 100, 6);

                            File.Delete(savePath + SaveUrl);

                            SaveUrl = fileName;
                        }

                        tmpNames.Add("/Images/upload/" + SaveUrl);
                    }
                    catch (Exception)
                    {
                        tmpNames.Add("error!");
                    }
                }
            }
            finally
            {
                wc.Dispose();
            }

            // The tip reports failure if any single entry failed, even when the others succeeded.
            context.Response.Write("{url:'" + converToString(tmpNames) + "',tip:'" + (tmpNames.Contains("error!") ? "远程图片抓取失败！" : "远程图片抓取成功！") + "',srcUrl:'" + s + "'}");
        }//end processrequest

        /// <summary>
        /// 主机是否解析到本机或内网地址：这些地址不代为抓取
        /// </summary>
        private static bool IsInternalHost(string host)
        {
            // Resolves the name through DNS, so a lookup failure throws and the caller records
            // "error!". One internal address among several is enough to return true.
            foreach (IPAddress address in Dns.GetHostAddresses(host))
            {
                // An IPv4-mapped IPv6 address is unwrapped so the IPv4 byte rules below apply to
                // it.
                IPAddress ip = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
                byte[] b = ip.GetAddressBytes();
                // The IPv6 mask tests fc00::/7. The IPv4 tests cover 0/8, 10/8, 127/8, 169.254/16,
                // 172.16/12 and 192.168/16. For example, 172.20.x.x gives 0x14 & 0xf0 = 16 and
                // matches, while 172.32.x.x gives 0x20 and does not.
                if (IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.Equals(IPAddress.IPv6Any) || (b.Length == 16 && (b[0] & 0xfe) == 0xfc)
                    || (b.Length == 4 && (b[0] == 0 || b[0] == 10 || b[0] == 127 || (b[0] == 169 && b[1] == 254) || (b[0] == 172 && (b[1] & 0xf0) == 16) || (b[0] == 192 && b[1] == 168))))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Joins the entries with the marker between them and none at the end; an empty list gives
        /// "".
        /// </summary>
        private string converToString(ArrayList tmpNames)
        {
            string restr = string.Empty;

            for (int i = 0, len = tmpNames.Count; i < len; i++)
            {
                restr += tmpNames[i];

                if (i < tmpNames.Count - 1)
                {
                    restr += "ue_separate_ue";
                }
            }

            return restr;
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
