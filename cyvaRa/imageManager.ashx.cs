using System;
using System.Web;
using System.IO;
using System.Linq;

namespace cyvaRa
{
    /// <summary>
    /// imageManager 的摘要说明
    /// </summary>
    public class imageManager : IHttpHandler
    {
        /// <summary>
        /// Answers action=get with a plain-text list of image paths found one folder level below
        /// /Images/upload/ and /Images/upload1/. Subfolders are visited in descending name order,
        /// so dated names such as yyyy-MM-dd come newest first. Each path is followed by
        /// "ue_separate_ue", including the last. Any other action writes nothing.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";

            string[] paths = new string[] { "/Images/upload/", "/Images/upload1/" };

            string[] fileTypes = new string[] { ".gif", ".png", ".jpg", ".jpeg", ".bmp" };

            string action = context.Server.HtmlEncode(context.Request["action"]);

            if (action == "get")
            {
                string restr = string.Empty;

                foreach (string path in paths)
                {
                    // A missing root folder is skipped rather than created.
                    DirectoryInfo rootDir = new DirectoryInfo(context.Server.MapPath(path));

                    if (rootDir.Exists)
                    {
                        DirectoryInfo[] imgsDir = rootDir.GetDirectories().OrderByDescending(a => a.Name).ToArray();

                        foreach (var item in imgsDir)
                        {
                            FileInfo[] imgs = item.GetFiles();

                            foreach (FileInfo img in imgs)
                            {
                                // The extension match is case-sensitive, so ".JPG" files are left
                                // out. Files placed directly in a root folder are never listed.
                                if (Array.IndexOf(fileTypes, img.Extension) != -1)
                                {
                                    restr += path + item.Name + "/" + img.Name + "ue_separate_ue";
                                }
                            }
                        }
                    }
                }

                context.Response.Write(restr);
            }
        }//end processrequest

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
