/*
 * Shared static helpers: read and write connection strings cached from configuration, JPEG
 * re-encoding of an image stream, cookie access on the current request, a runner that gives an
 * action a fresh entity context, page-build queueing, MD5 hashing, object-to-dynamic conversion,
 * epoch seconds and Json.NET helpers. BuidPage depends on Serialize_Json to store its ID list.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Security;
using cyvaRa.Core;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.ComponentModel;

namespace cyvaRa
{
    /// <summary>
    /// 全局的工具类
    /// </summary>
    public static class Common
    {

        
        private static string _DB_Insert;
        /// <summary>
        /// 写数据库链接
        /// </summary>
        public static string DB_Insert 
        {
            get
            {
                // The value is cached only once it is non-empty. A missing connection string name
                // makes the indexer return null, so the property then throws.
                if (string.IsNullOrEmpty(_DB_Insert))
                {
                    _DB_Insert = ConfigurationManager.ConnectionStrings["cyvaRa_Insert"].ConnectionString;
                }
                return Common._DB_Insert;
            }
        }
        private static string _DB_Select;
        /// <summary>
        /// 读数据库链接
        /// </summary>
        public static string DB_Select
        {
            get
            {
                if (string.IsNullOrEmpty(_DB_Select))
                {
                    _DB_Select = ConfigurationManager.ConnectionStrings["cyvaRa_Select"].ConnectionString;
                }
                return Common._DB_Select;
            }
        }



        #region   压缩图片


        public static byte[] Compression(Stream fileStream, long quality)
        {
            using (Image img = System.Drawing.Image.FromStream(fileStream))
            {
                // Copying into a new Bitmap re-encodes any input format as JPEG.
                using (Bitmap sbitmap = new Bitmap(img))
                {
                    // First throws if no JPEG encoder is installed.
                    ImageCodecInfo jpegCodec = ImageCodecInfo.GetImageEncoders().First(a => a.FormatID == ImageFormat.Jpeg.Guid);
                    System.Drawing.Imaging.Encoder quality_encoder = System.Drawing.Imaging.Encoder.Quality;
                    EncoderParameters ep = new EncoderParameters(1);
                    // GDI+ JPEG quality runs from 0 to 100, where lower values give smaller,
                    // lossier output.
                    EncoderParameter p1 = new EncoderParameter(quality_encoder, quality);
                    ep.Param[0] = p1;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        sbitmap.Save(ms, jpegCodec, ep);
                        ep.Dispose();
                        p1.Dispose();
                        return ms.ToArray();
                    }
                }
            }
        }

        #endregion 
        #region Cookie
        public static void AddCookie(string key, string val, int day)
        {
            // Any failure, such as having no current HttpContext, is ignored, so the cookie is
            // just not set.
            try
            {
                HttpCookie cookie = new HttpCookie(key, val);
                // A negative day count gives a past expiry, which makes the browser drop the
                // cookie.
                cookie.Expires = DateTime.Now.AddDays(day);
                HttpContext.Current.Response.Cookies.Add(cookie);
            }
            catch
            {

            }
        }
        public static HttpCookie GetCookie(string key)
        {
            try
            {
                // Gives null when the cookie is absent, and the catch also gives null when there
                // is no request.
                return HttpContext.Current.Request.Cookies[key];
            }
            catch
            {
                return null;
            }
        }

        #endregion 

       

       
        #region    数据库

        // DBAction执行完即关闭连接
        public static void DBAction(Action<cyvaRaEntities> _action) 
        {
            cyvaRaEntities _db = new cyvaRaEntities();
            // The connection is disposed when the action returns, so anything the action needs
            // from the database must be read inside it.
            using (_db.Connection) {
                _action(_db);
            }
        }


        #endregion 

       
        public static void BuidPage(long PageID, params long[] DataIDs) 
        {
            // A PageID of 0 queues nothing.
            if (PageID == 0)
            {
                return;
            }
            DB _DB = new DB();
            // IDs 5 and 7 are stored as the JSON text [5,7] with a count of 2.
            _DB.BuildTask_Add(PageID, DataIDs.Serialize_Json(),DataIDs.Length);

        }

        public static string MD5String(this string pwd) 
        {
            // Returns the MD5 hash as uppercase hex.
            return FormsAuthentication.HashPasswordForStoringInConfigFile(pwd, "MD5");
        }



        public static dynamic ToDynamic(this object value)
        {
            IDictionary<string, object> expando = new ExpandoObject();
            // Copies each public property by name; a null value throws here.
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(value.GetType()))
                expando.Add(property.Name, property.GetValue(value));
            return expando;
        }

       
        public static dynamic ToDynamicList<T>(this IEnumerable<T> value)
        {
            // The sequence is lazy, so each enumeration converts the items again.
            return value.Select(a => ToDynamic(a));
        }

        /// <summary>
        /// 时间戳转换函数
        /// </summary>
        /// <param name="_Time">时间</param>
        /// <returns>秒数(整数)</returns>
        public static long TimeToInt(System.DateTime _Time)
        {
            // This is the epoch in local time. In UTC+8 it is 08:00 local, so 08:00:10 local on
            // that day gives 10.
            System.DateTime _dt = System.TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            // The cast truncates fractional seconds toward zero.
            return (long)(_Time - _dt).TotalSeconds;
        }


        /// <summary>
        /// 对象到json字符串
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string Serialize_Json<T>(this T obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// json字符串到对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static T DeSerialize_Json<T>(this string obj)
        {
            // Malformed JSON throws from Json.NET.
            return JsonConvert.DeserializeObject<T>(obj);
        }

    }
}
