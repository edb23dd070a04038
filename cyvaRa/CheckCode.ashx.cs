/*
 * Serves a login captcha image. Four random digits are stored in the session under CheckCode,
 * drawn as black seven-segment rectangles over light noise pixels on a 100x40 bitmap, and written
 * as an uncached BMP, so each request replaces the code the previous image showed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web;
using System.Web.SessionState;

namespace cyvaRa
{
    /// <summary>
    /// 登录验证码: 4 位数字画成七段数码（位图），数字存入 Session["CheckCode"].
    /// </summary>
    public class CheckCode : IHttpHandler, IRequiresSessionState
    {
        // 七段: 上、左上、右上、中、左下、右下、下 (x, y, 宽, 高，单格 20x31)
        private static readonly int[][] Segments = {
            new[] { 2, 0, 16, 3 }, new[] { 0, 2, 3, 13 }, new[] { 17, 2, 3, 13 }, new[] { 2, 14, 16, 3 },
            new[] { 0, 16, 3, 13 }, new[] { 17, 16, 3, 13 }, new[] { 2, 28, 16, 3 } };

        /// <summary>
        /// One string per digit 0-9, indexed by the digit's value; character s is '1' when the
        /// rectangle Segments[s] is drawn for that digit.
        /// </summary>
        private static readonly string[] Digits = { "1110111", "0010010", "1011101", "1011011", "0111010", "1101011", "1101111", "1010010", "1111111", "1111011" };

        public void ProcessRequest(HttpContext context)
        {
            // Seeding from a new Guid's hash gives each request its own sequence, even when two
            // handlers are created in the same clock tick.
            Random r = new Random(Guid.NewGuid().GetHashCode());
            string code = string.Empty;
            for (int i = 0; i < 4; i++)
            {
                code += r.Next(10).ToString();
            }
            context.Session["CheckCode"] = code;

            using (Bitmap bmp = new Bitmap(100, 40))
            using (Graphics g = Graphics.FromImage(bmp))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(Color.White);
                // 干扰点
                for (int i = 0; i < 120; i++)
                {
                    bmp.SetPixel(r.Next(bmp.Width), r.Next(bmp.Height), Color.FromArgb(r.Next(160, 230), r.Next(160, 230), r.Next(160, 230)));
                }
                for (int i = 0; i < code.Length; i++)
                {
                    // Subtracting '0' turns the character into 0-9 to pick that digit's segment
                    // string.
                    string on = Digits[code[i] - '0'];
                    for (int s = 0; s < Segments.Length; s++)
                    {
                        if (on[s] == '1')
                        {
                            // Digit i starts at x = 6 + 22*i. The fourth digit (i = 3) therefore
                            // spans x 72 to 92, and each 20x31 cell, starting at y = 5, fits
                            // inside the 100x40 bitmap.
                            g.FillRectangle(Brushes.Black, 6 + 22 * i + Segments[s][0], 5 + Segments[s][1], Segments[s][2], Segments[s][3]);
                        }
                    }
                }
                bmp.Save(ms, ImageFormat.Bmp);

                // NoCache keeps the browser from showing an old image whose digits no longer match
                // the session.
                context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                context.Response.ContentType = "image/bmp";
                context.Response.BinaryWrite(ms.ToArray());
            }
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
