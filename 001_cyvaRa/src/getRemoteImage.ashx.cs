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

            string s = context.Server.HtmlEncode(context.Request["upfile"]);

            s = s.Replace("&amp;", "&");

            string[] arr = Regex.Split(s, "ue_separate_ue", RegexOptions.IgnoreCase);

            ArrayList tmpNames = new ArrayList();

            WebClient wc = new WebClient();

            string SaveUrl = string.Empty;
            string url = string.Empty;

            try
            {
                for (int i = 0, len = arr.Length; i < len; i++)
                {
                    url = arr[i];

                    if (url.Substring(0, 7) != "http://")
                    {
                        tmpNames.Add("error!");

                        continue;
                    }

                    int pos = url.LastIndexOf('.');

                    string lastname = url.Substring(pos).ToLower();

                    if (Array.IndexOf(fileTypes, lastname) == -1)
                    {
                        tmpNames.Add("error!");

                        continue;
                    }

                    HttpWebResponse hr = (HttpWebResponse)HttpWebRequest.Create(url).GetResponse();

                    if (hr.ResponseUri.Scheme.ToLower().Trim() != "http")
                    {
                        tmpNames.Add("error!");

                        continue;
                    }

                    if (hr.ContentLength > _MaxSize * 1024)
                    {
                        tmpNames.Add("error!");

                        continue;
                    }

                    if (hr.StatusCode != HttpStatusCode.OK)
                    {
                        tmpNames.Add("error!");

                        continue;
                    }

                    if (hr.ContentType.IndexOf("image") == -1)
                    {
                        tmpNames.Add("error!");

                        continue;
                    }

                    hr.Close();

                    // 目录
                    if (!Directory.Exists(savePath))
                    {
                        Directory.CreateDirectory(savePath);
                    }

                    SaveUrl = DateTime.Now.ToString("yyyy-MM-dd") + "/" + Guid.NewGuid() + lastname;

                    Directory.CreateDirectory(Path.GetDirectoryName(savePath + SaveUrl));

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
            }
            catch (Exception)
            {
                tmpNames.Add("error!");
            }
            finally
            {
                wc.Dispose();
            }

            context.Response.Write("{url:'" + converToString(tmpNames) + "',tip:'远程图片抓取成功！',srcUrl:'" + s + "'}");
        }//end processrequest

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
