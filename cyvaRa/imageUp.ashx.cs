using System;
using System.Collections;
using System.Web;
using System.Drawing;
using System.IO;
using cyvaRa.Core;

namespace cyvaRa
{
    /// <summary>
    /// imageUp 的摘要说明
    /// </summary>
    public class imageUp : IHttpHandler
    {
        /// <summary>
        /// Saves one uploaded image through Uploader into a folder chosen by the "dir" form value,
        /// optionally swaps it for a watermarked copy, and writes a single-quoted object with the
        /// url, title, original name and state.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";

            // 上传大小
            int _MaxSize = 30;

            // 上传格式
            string[] fileTypes = new string[] { ".gif", ".png", ".jpg", ".jpeg", ".bmp" };

            Hashtable hash = new Hashtable();

            Uploader up = new Uploader();

            string pathbase = null;

            // A missing value converts to 0, which selects upload1; a non-numeric value throws.
            int dir = Convert.ToInt32(up.getOtherInfo(context, "dir"));

            if (dir == 1)
            {
                pathbase = "/Images/upload/";
            }
            else
            {
                pathbase = "/Images/upload1/";
            }

            hash = up.upFile(context, pathbase, fileTypes, _MaxSize);

            // Watermarking runs only for the exact setting "true" and only after a "SUCCESS"
            // state.
            if (Global.Settings["EnabelWatermark"].Equals("true") && hash["state"].Equals("SUCCESS"))
            {
                Image image1 = Image.FromFile(context.Server.MapPath(hash["url"].ToString()));

                string watermarkPath = context.Server.MapPath("~" + Global.Settings["watermark"]);

                string dirName = Path.GetDirectoryName(hash["url"].ToString());

                string fileName = Guid.NewGuid() + Path.GetExtension(hash["url"].ToString());

                string waterPath = context.Server.MapPath(dirName + "\\" + fileName);

                Watermark.AddImageSignPic(image1, waterPath, watermarkPath, 5, 100, 6);

                // The unwatermarked upload is deleted, so only the copy remains on disk.
                System.IO.File.Delete(context.Server.MapPath(hash["url"].ToString()));

                hash["url"] = (dirName + "\\" + fileName).Replace("\\", "/");
            }

            string pictitle = up.getOtherInfo(context, "pictitle");

            string originalName = up.getOtherInfo(context, "fileName");

            // The title and original name are echoed as received from the request.
            HttpContext.Current.Response.Write("{'url':'" + hash["url"] + "','title':'" + pictitle + "','original':'" + originalName + "','state':'" + hash["state"] + "'}");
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
