/*
 * Script-callable web methods for the site's back end, most of which first require a "User" value
 * in session state and then hand their arguments to the shared DB instance, returning its string
 * result. Some wrap the call and return the exception message as the result text, so callers get
 * one string either way. TOPAPI only builds and signs a gateway request URL and returns it. Task
 * methods keep the database status and the in-memory Global.TasksStatus table in step. Mail
 * methods read SMTP settings from Global.Settings and send through Mail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.SessionState;
using cyvaRa.Core;

namespace cyvaRa.Services
{
    /// <summary>
    /// SiteService 的摘要说明
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class SiteService : System.Web.Services.WebService
    {
        /// <summary>
        /// One DB instance per service object; every forwarding method below goes through it.
        /// </summary>
        DB db = new cyvaRa.Core.DB();

        /// <summary>
        /// Any non-null "User" entry counts; the value itself is not inspected. Every gated method
        /// returns "" when this is false.
        /// </summary>
        public bool IsAdmin(HttpSessionState _Session)
        {
            return _Session["User"] != null;
        }

        #region 淘宝相关方法

        #region 通用请求

        /// <summary>
        /// Returns a URL only; no request is sent here. The sorted dictionary keeps parameters
        /// ordered by key, and the signature below depends on that order.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string TOPAPI(string Appkey, string Appsecret, string SessionKey, string method, string fields, string parameters)
        {
            SortedDictionary<string, string> _Dic = new SortedDictionary<string, string>();
            // Server local time in the fixed format the gateway parameters use.
            _Dic.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            _Dic.Add("v", "2.0");
            _Dic.Add("app_key", Appkey);
            _Dic.Add("partner_id", "top-apitools");
            _Dic.Add("format", "json");
            _Dic.Add("session", SessionKey);
            _Dic.Add("sign_method", "md5");
            _Dic.Add("method", method);
            _Dic.Add("fields", fields);

            // Extra parameters arrive as one query-style string, decoded once as a whole before
            // being split into pairs.
            if (!string.IsNullOrEmpty(parameters))
            {
                parameters = HttpUtility.UrlDecode(parameters);

                string[] Entity = parameters.Split('&');

                foreach (string item in Entity)
                {
                    try
                    {
                        // Only the text before the first '=' and between the first and second '='
                        // is used; a piece with no '=' throws on _Item[1] and is skipped by the
                        // empty catch.
                        string[] _Item = item.Split('=');

                        if (!string.IsNullOrEmpty(_Item[0]) && !string.IsNullOrEmpty(_Item[1]))
                        {
                            // Add throws on a key already present, including the fixed keys above,
                            // so such a pair is dropped by the catch and cannot override them.
                            _Dic.Add(_Item[0].Trim(), _Item[1].Trim());
                        }
                    }
                    catch
                    {

                    }
                }
            }

            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();

            // Example: secret "S" with sorted pairs a=1, b=2 gives "Sa1b2S". Keys and values are
            // concatenated with no separators, and values are hashed before URL encoding.
            string _SignTemp = Appsecret + string.Join("", _Dic.Select(a => a.Key + a.Value).ToArray()) + Appsecret;

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(_SignTemp);

            byte[] hash = md5.ComputeHash(bytes);

            // Each hash byte becomes two uppercase hex digits, giving a 32-character signature.
            string sign = string.Join("", hash.Select(a => a.ToString("X2")).ToArray());

            // Added after the hash, so "sign" itself is not part of the signed text.
            _Dic.Add("sign", sign);

            // Values are URL-encoded here but were signed raw.
            string _Url = "http://gw.api.taobao.com/router/rest?" + string.Join("&", _Dic.Select(a => a.Key + "=" + HttpUtility.UrlEncode(a.Value)).ToArray());

            return _Url;
        }

        #endregion 通用请求

        #endregion 淘宝相关方法

        #region 远程服务

        [WebMethod(EnableSession = true)]
        public string Request(string RequestUrl)
        {
            // The gate comes before the try, so an unauthenticated call returns "" rather than an
            // error message.
            if (!IsAdmin(Session)) return "";

            try
            {
                return db.Request(RequestUrl);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        [WebMethod(EnableSession = true)]
        public string Request_Encoding(string RequestUrl, string EncodingType, string PostData)
        {
            if (!IsAdmin(Session)) return "";

            try
            {
                System.Text.Encoding _Encoding = System.Text.Encoding.UTF8;

                // An empty or null name keeps UTF-8; an unknown name makes GetEncoding throw, and
                // its message is returned.
                if (!string.IsNullOrEmpty(EncodingType))
                {
                    _Encoding = System.Text.Encoding.GetEncoding(EncodingType);
                }

                return db.Request(RequestUrl, _Encoding, PostData);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        [WebMethod(EnableSession = true)]
        public string Request_Content(string RequestUrl)
        {
            if (!IsAdmin(Session)) return "";

            try
            {
                if (RequestUrl.ToLower().Substring(0, 7).Equals("http://"))
                    return db.Request_Content(RequestUrl);
                else
                    return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Statistics_News and Statistics_Product differ only in the first argument to
        /// Statistics_Get, 1 here and 2 there.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string Statistics_News(int Resolution, int PageIndex, int ShowLength)
        {
            if (!IsAdmin(Session)) return "";

            try
            {
                return db.Statistics_Get(1, Resolution, PageIndex, ShowLength);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        [WebMethod(EnableSession = true)]
        public string Statistics_Product(int Resolution, int PageIndex, int ShowLength)
        {
            if (!IsAdmin(Session)) return "";

            try
            {
                return db.Statistics_Get(2, Resolution, PageIndex, ShowLength);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        #endregion 远程服务

        #region 企业资料方法

        /// <summary>
        /// Unlike the methods above, the Platform, Page and type methods have no try/catch, so DB
        /// exceptions propagate to the web service runtime.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string Platform_Get(int pageIndex, int showLength)
        {
            if (!IsAdmin(Session)) return "";

            return db.Platform_Get(pageIndex, showLength);
        }

        [WebMethod(EnableSession = true)]
        public string Platform_Update(yy_Platforms entity)
        {
            if (!IsAdmin(Session)) return "";

            return db.Platform_Update(entity);
        }

        [WebMethod(EnableSession = true)]
        public string Platform_Delete(int ID)
        {
            if (!IsAdmin(Session)) return "";

            return db.Platform_Delete(ID);
        }

        [WebMethod(EnableSession = true)]
        public string Platform_Add(yy_Platforms entity)
        {
            if (!IsAdmin(Session)) return "";

            return db.Platform_Add(entity);
        }

        #endregion 企业资料方法

        #region 单页面方法

        [WebMethod(EnableSession = true)]
        public string Page_Get(int pageIndex, int showLength, int typeID)
        {
            if (!IsAdmin(Session)) return "";

            return db.Page_Get(pageIndex, showLength, typeID);
        }

        [WebMethod(EnableSession = true)]
        public string Page_Delete(int pageID)
        {
            if (!IsAdmin(Session)) return "";

            // The DB result is discarded; "1" is returned whenever the call does not throw.
            db.Page_Delete(pageID);

            return "1";
        }

        [WebMethod(EnableSession = true)]
        public string Page_Add(long _TypeID, int _PageKind, string _PageName, string _PageCode, string _Summary, string _SavePath, int _CanBuild, string _ExtensionName)
        {
            if (!IsAdmin(Session)) return "";

            return db.Page_Add(_TypeID, _PageKind, _PageName, _PageCode, _Summary, _SavePath, _CanBuild, _ExtensionName);
        }

        [WebMethod(EnableSession = true)]
        public string Page_Update(int _PageID, long _TypeID, int _PageKind, string _PageName, string _PageCode, string _Summary, string _SavePath, int _CanBuild, string _ExtensionName)
        {
            if (!IsAdmin(Session)) return "";

            return db.Page_Update(_PageID, _TypeID, _PageKind, _PageName, _PageCode, _Summary, _SavePath, _CanBuild, _ExtensionName);
        }

        [WebMethod(EnableSession = true)]
        public string Page_Build(long PageID, long DataID)
        {
            if (!IsAdmin(Session)) return "";

            // Builds from a single data ID wrapped in a one-element array.
            Common.BuidPage(PageID, new long[] { DataID });

            return "1";
        }

        #endregion 单页面方法

        #region 生成任务方法

        [WebMethod(EnableSession = true)]
        public string Page_Task_Get(int pageIndex, int showLength)
        {
            if (!IsAdmin(Session)) return "";

            return db.BuildTask_Get(pageIndex, showLength);
        }

        [WebMethod(EnableSession = true)]
        public string Page_Task_Start(long _TaskID)
        {
            if (!IsAdmin(Session)) return "";

            // Resets the stored status to 0 and then drops the in-memory entry, so the in-memory
            // table no longer holds the stop value 3 written by Page_Task_Stop.
            db.BuildTask_ChangeStatus(_TaskID, 0);

            Global.TasksStatus.Remove(_TaskID);

            return "1";
        }

        [WebMethod(EnableSession = true)]
        public string Page_Task_Stop(long _TaskID)
        {
            if (!IsAdmin(Session)) return "";

            // Status 3 is written both to the database and to Global.TasksStatus below, so both
            // agree that the task is stopped.
            db.BuildTask_ChangeStatus(_TaskID, 3);

            // The log entry is a JSON object followed by an HTML line break, so log text
            // accumulates as one line per entry.
            db.BuildTask_AddLog(_TaskID, Common.Serialize_Json(new { Message = DateTime.Now.ToString() + "停止了任务。" }) + "<br />\r\n");

            // Assigns through the indexer, so it covers tasks with or without an existing entry.
            Global.TasksStatus[_TaskID] = 3;

            return "1";
        }

        #endregion 生成任务方法

        #region 生成页面类型方法

        [WebMethod(EnableSession = true)]
        public string Page_Type_Get(int pageIndex, int showLength)
        {
            if (!IsAdmin(Session)) return "";

            return db.Page_Type_Get(pageIndex, showLength);
        }

        [WebMethod(EnableSession = true)]
        public string Page_Type_Update(int typeID, string newName)
        {
            if (!IsAdmin(Session)) return "";

            return db.Page_Type_Update(typeID, newName);
        }

        [WebMethod(EnableSession = true)]
        public string Page_Type_Delete(int typeID)
        {
            if (!IsAdmin(Session)) return "";

            return db.Page_Type_Delete(typeID);
        }

        [WebMethod(EnableSession = true)]
        public string Page_Type_Add(long pid, string newName)
        {
            if (!IsAdmin(Session)) return "";

            return db.Page_Type_Add(pid, newName);
        }

        #endregion 生成页面类型方法

        #region 产品类型操作

        [WebMethod(EnableSession = true)]
        public string Product_Type_Get(int pageIndex, int showLength)
        {
            if (!IsAdmin(Session)) return "";

            return db.Product_Type_Get(pageIndex, showLength);
        }

        [WebMethod(EnableSession = true)]
        public string Product_Type_Update(int typeID, string newName)
        {
            if (!IsAdmin(Session)) return "";

            return db.Product_Type_Update(typeID, newName);
        }

        [WebMethod(EnableSession = true)]
        public string Product_Type_Delete(int typeID)
        {
            if (!IsAdmin(Session)) return "";

            return db.Product_Type_Delete(typeID);
        }

        [WebMethod(EnableSession = true)]
        public string Product_Type_Add(long pid, string newName)
        {
            if (!IsAdmin(Session)) return "";

            return db.Product_Type_Add(pid, newName);
        }

        #endregion 产品类型方法

        #region 方法新闻类型

        [WebMethod(EnableSession = true)]
        public string News_Type_Get(int pageIndex, int showLength)
        {
            if (!IsAdmin(Session)) return "";

            return db.News_Type_Get(pageIndex, showLength);
        }

        [WebMethod(EnableSession = true)]
        public string News_Type_Update(int typeID, string newName)
        {
            if (!IsAdmin(Session)) return "";

            return db.News_Type_Update(typeID, newName);
        }

        [WebMethod(EnableSession = true)]
        public string News_Type_Delete(int typeID)
        {
            if (!IsAdmin(Session)) return "";

            return db.News_Type_Delete(typeID);
        }

        [WebMethod(EnableSession = true)]
        public string News_Type_Add(long pid, string newName)
        {
            if (!IsAdmin(Session)) return "";

            return db.News_Type_Add(pid, newName);
        }

        #endregion 方法新闻类型

        #region 电子邮件相关

        [WebMethod(EnableSession = true)]
        public string Mail_Send(string _mail)
        {
            // The _mail argument is not read; a fixed test message goes to the Biz_AdminEmail
            // setting. A non-numeric MailPort makes int.Parse throw, and the message is returned.
            try
            {
                //实例化Mail
                Mail _Mail = new Mail(Global.Settings["MailUrl"], int.Parse(Global.Settings["MailPort"]), Global.Settings["MailAccount"], Global.Settings["MailPassword"]);

                _Mail.SendMail("cyvaRa - 测试邮件", "测试邮件。", Global.Settings["Biz_AdminEmail"]);

                return "1";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        [WebMethod(EnableSession = true)]
        public string Message_Send(string LMMsg, string LMName, string LMPhone, string LMAddress, string LMEmail)
        {
            try
            {
                // The row is inserted before mailing, so if sending fails the message stays stored
                // while the caller gets the exception text. Null fields are stored as empty
                // strings.
                SqlHelper.ExecuteNonQuery(Common.DB_Insert, System.Data.CommandType.Text, "INSERT INTO yy_Message (LMName, LMEmail, LMPhone, LMAddress, LMMsg, CreateDate) VALUES (@LMName, @LMEmail, @LMPhone, @LMAddress, @LMMsg, @CreateDate)",
                    new System.Data.SqlClient.SqlParameter("@LMName", LMName ?? ""), new System.Data.SqlClient.SqlParameter("@LMEmail", LMEmail ?? ""), new System.Data.SqlClient.SqlParameter("@LMPhone", LMPhone ?? ""),
                    new System.Data.SqlClient.SqlParameter("@LMAddress", LMAddress ?? ""), new System.Data.SqlClient.SqlParameter("@LMMsg", LMMsg ?? ""), new System.Data.SqlClient.SqlParameter("@CreateDate", DateTime.Now));

                //实例化Mail
                Mail _Mail = new Mail(Global.Settings["MailUrl"], int.Parse(Global.Settings["MailPort"]), Global.Settings["MailAccount"], Global.Settings["MailPassword"]);

                // Each field is HTML-encoded before it is placed in the mail body.
                string _Body = "<h4>客户名称：" + HttpUtility.HtmlEncode(LMName) + "</h4><p>联系邮箱：" + HttpUtility.HtmlEncode(LMEmail) + "</p><p>联系电话：" + HttpUtility.HtmlEncode(LMPhone) + "</p><p>联系地址：" + HttpUtility.HtmlEncode(LMAddress) + "</p><p>" + HttpUtility.HtmlEncode(LMMsg) + "</p>";

                // The recipient is fixed here rather than taken from Global.Settings.
                _Mail.SendMail("cyvaRa - 用户留言", _Body, "webmaster@mail.example");

                return "1";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        #endregion 电子邮件相关

        #region 获取关键字

        [WebMethod(EnableSession = true)]
        public string Keywords_Get(string _Input)
        {
            // Empty input is rejected together with the session check, so both cases return "".
            if (!IsAdmin(Session) || string.IsNullOrEmpty(_Input)) return "";

            string[] keywords = db.GetKeyWords(Server, _Input);

            // The keywords come back as one comma-separated string with no trailing comma.
            return string.Join(",", keywords);
        }

        #endregion 获取关键字
    }
}
