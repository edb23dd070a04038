/*
 * Serves several site CSS or JS files joined into one response. They are named in the f query
 * string as comma-separated virtual paths. Each path is mapped, checked to lie under the site root
 * and to exist, and read as UTF-8. The content type comes from the first .css or .js name, and the
 * body is gzip-compressed when the client accepts it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web;

namespace cyvaRa.Core
{
    /// <summary>
    /// 合并输出站内的 css/js 文件: Res.ashx?f=/a.css,/b.css. 客户端支持时 gzip 压缩.
    /// </summary>
    public class ResourceCompression
    {
        public void ProcessRequest(HttpContext context)
        {
            string files = context.Request.QueryString["f"] ?? string.Empty;
            // Ends in one separator, so the prefix test accepts only paths inside the site folder
            // and not a sibling whose name shares the prefix.
            string root = Path.GetFullPath(context.Server.MapPath("~/")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string type = null;
            List<string> contents = new List<string>();

            foreach (string item in files.Split(','))
            {
                string virtualPath = item.Trim();
                string ext = Path.GetExtension(virtualPath).ToLowerInvariant();
                // Other extensions are skipped silently, so a mixed list is served with the type
                // of its first accepted name.
                if (ext != ".css" && ext != ".js")
                {
                    continue;
                }
                if (type == null)
                {
                    type = ext == ".css" ? "text/css" : "application/x-javascript";
                }
                string path;
                try
                {
                    path = Path.GetFullPath(context.Server.MapPath(virtualPath));
                }
                catch
                {
                    // A path that MapPath rejects is skipped rather than failing the request.
                    continue;
                }
                // 只允许站点目录下存在的文件
                if (path.StartsWith(root, StringComparison.Ordinal) && File.Exists(path))
                {
                    contents.Add(File.ReadAllText(path, Encoding.UTF8));
                }
            }

            HttpResponse response = context.Response;
            // A 404 is returned only when no .css or .js name appears at all. Names that fail the
            // root or existence check still yield a 200, carrying whatever was read.
            if (type == null)
            {
                response.StatusCode = 404;
                response.ContentType = "text/plain";
                return;
            }
            response.ContentType = type;
            response.ContentEncoding = Encoding.UTF8;
            string acceptEncoding = context.Request.Headers["Accept-Encoding"];
            if (!string.IsNullOrEmpty(acceptEncoding) && acceptEncoding.ToLowerInvariant().Contains("gzip"))
            {
                // Wrapping Filter compresses everything written afterwards, and Vary tells caches
                // that the body depends on Accept-Encoding.
                response.Filter = new GZipStream(response.Filter, CompressionMode.Compress);
                response.AppendHeader("Content-Encoding", "gzip");
                response.AppendHeader("Vary", "Accept-Encoding");
            }
            response.Write(string.Join("\n", contents));
        }
    }
}
