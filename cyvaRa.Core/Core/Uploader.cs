/*
 * Saves one posted file for an editor upload and reports the outcome in a Hashtable with state and
 * url keys. upFile checks that a file is present, then its extension, then its size, in that
 * order. It then writes the file under a folder per day with a random name. Any exception becomes
 * the state text, with an empty url.
 */
using System;
using System.Collections;
using System.IO;
using System.Web;

namespace cyvaRa.Core
{
    /// <summary>
    /// 编辑器上传: 文件保存为 pathbase + yyyy-MM-dd/ + 新文件名.
    /// </summary>
    public class Uploader
    {
        /// <summary>
        /// 取表单中的其它值; 没有时返回 null (Convert.ToInt32(null) 为 0, 字符串拼接为空).
        /// </summary>
        public string getOtherInfo(HttpContext context, string name)
        {
            string value = context.Request.Form[name];
            // Empty values are treated the same as a missing field.
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// 保存上传的文件, 返回 state ("SUCCESS" 或原因) 和 url.
        /// </summary>
        /// <param name="size">大小上限 (MB)</param>
        public Hashtable upFile(HttpContext cxt, string pathbase, string[] filetype, int size)
        {
            Hashtable info = new Hashtable();
            string state = "SUCCESS";
            string url = string.Empty;
            try
            {
                // Prefers the file field named upfile and falls back to the first file in the
                // request.
                HttpPostedFile file = cxt.Request.Files.Count == 0 ? null : (cxt.Request.Files["upfile"] ?? cxt.Request.Files[0]);
                if (file == null || string.IsNullOrEmpty(file.FileName) || file.ContentLength == 0)
                {
                    state = "未找到上传的文件";
                }
                else
                {
                    // The extension is matched exactly against filetype, so entries there must be
                    // lower-case and include the dot, such as .jpg.
                    string ext = Path.GetExtension(file.FileName.Replace('\\', '/')).ToLowerInvariant();
                    if (Array.IndexOf(filetype, ext) == -1)
                    {
                        state = "不允许的文件类型";
                    }
                    else if (file.ContentLength > (long)size * 1024 * 1024)
                    {
                        // The limit is in megabytes, and a file of exactly the limit passes. The
                        // long cast keeps a limit such as 2048 from overflowing int.
                        state = "文件大小超出网站限制";
                    }
                    else
                    {
                        // A leading ~ and trailing slashes are stripped, so ~/upload/ and /upload
                        // both give /upload/ followed by today's date and a slash. The returned
                        // url is built from this same path.
                        string folder = pathbase.TrimStart('~').TrimEnd('/') + "/" + DateTime.Now.ToString("yyyy-MM-dd") + "/";
                        string dir = cxt.Server.MapPath(folder);
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        // A GUID name avoids clashes and drops the client's file name, keeping
                        // only its extension.
                        string name = Guid.NewGuid().ToString("N") + ext;
                        file.SaveAs(Path.Combine(dir, name));
                        url = folder + name;
                    }
                }
            }
            catch (Exception ex)
            {
                state = ex.Message;
                url = string.Empty;
            }
            info.Add("state", state);
            info.Add("url", url);
            return info;
        }
    }
}
