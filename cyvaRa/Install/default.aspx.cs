/*
 * Runs a one-time setup. Every load checks that the aspnet_state service runs, starting it if
 * needed, and probes file read/write access in the site root. Button1_Click then validates the
 * form and refuses if settings already exist. It creates the database through master, runs
 * Install/DB.sql in it, adds the administrator, and inserts default rows. Web.config connection
 * strings are rewritten only after all of these succeed. Because Page_Load runs before the click
 * handler on a postback, the check flags the handler reads are always those of the current
 * request.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Xml.Linq;
using cyvaRa.Core;
using System.Web.Configuration;

namespace cyvaRa.Install
{
    public partial class Default : System.Web.UI.Page
    {
        /// <summary>
        /// Filled by CanRW on every load; both must be true for the install to proceed.
        /// </summary>
        public bool CanRead = false, CanWrite = false;
        /// <summary>
        /// Also set right after Start() without waiting for the service to reach the running state;
        /// stays false if no service named aspnet_state exists or the call throws.
        /// </summary>
        public bool aspnet_stateIsStarted = false;
        /// <summary>
        /// Shown by the page markup. The default-data step can add several messages here, separated
        /// by "&lt;br /&gt;".
        /// </summary>
        public string ErrorMsg = string.Empty;
        protected void Page_Load(object sender, EventArgs e)
        {
            ServiceController[] services = System.ServiceProcess.ServiceController.GetServices();

            for (int i = 0; i < services.Length; i++)
            {
                // The name is compared in lower case, and the loop stops at the first match.
                if (services[i].ServiceName.ToLower().Equals("aspnet_state"))
                {
                    try
                    {
                        if (!services[i].Status.ToString().ToLower().Equals("running"))
                        {
                            services[i].Start();
                            aspnet_stateIsStarted = true;
                        }
                        else
                        {
                            aspnet_stateIsStarted = true;
                        }
                    }
                    catch { }
                    break;
                }
            }
            CanRW();
        }
        /// <summary>
        /// 测试是否可读可写
        /// </summary>
        /// <returns></returns>
        public bool CanRW()
        {
            // A GUID file name keeps concurrent loads from writing to the same probe file.
            string filePath = Server.MapPath("~/" + Guid.NewGuid().ToString() + ".txt");

            try
            {
                using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.UTF8))
                {
                    sw.WriteLine(DateTime.Now.Ticks.ToString());
                }
                CanWrite = true;
            }
            catch { CanWrite = false; }
            // The read runs even after a failed write; the file is then absent, so CanRead also
            // ends up false.
            try
            {
                using (StreamReader sr = new StreamReader(filePath, Encoding.UTF8))
                {
                    sr.ReadToEnd();
                }
                CanRead = true;
            }
            catch { CanRead = false; }
            try { File.Delete(filePath); } catch { }

            // Page_Load ignores the return value and relies on the two fields instead.
            return CanRead && CanWrite;
        }
        protected void Button1_Click(object sender, EventArgs e)
        {
            #region 验证
            if (!CanRead || !CanWrite || !aspnet_stateIsStarted)
            {
                ErrorMsg = "服务器环境检测未通过。";
                return;
            }

            string dbhost = this.dbhost.Text;
            // Empty fields fall back to the local server ".", the account "sa" and an empty
            // password.
            if (string.IsNullOrEmpty(dbhost)) { dbhost = "."; }
            string DBAccount = this.DBAccount.Text; if (string.IsNullOrEmpty(DBAccount)) { DBAccount = "sa"; }
            string DBPWD = this.DBPWD.Text; if (string.IsNullOrEmpty(DBPWD)) { DBPWD = ""; }

            string DBName = this.DBName.Text;
            // Lengths are counted in characters: 4 to 100 for the database name, 4 to 50 for the
            // admin name, 6 to 50 for the password and the email.
            if (string.IsNullOrEmpty(DBName) || DBName.Length > 100 || DBName.Length < 4)
            {
                ErrorMsg = "数据库名称4-100个字。";
                return;
            }

            string AdminName = this.AdminName.Text;
            if (string.IsNullOrEmpty(AdminName) || AdminName.Length < 4 || AdminName.Length > 50)
            {
                ErrorMsg = "管理员名称4-50个字。";
                return;
            }
            string AdminPWD = this.AdminPWD.Text;
            if (string.IsNullOrEmpty(AdminPWD) || AdminPWD.Length < 6 || AdminPWD.Length > 50)
            {
                ErrorMsg = "管理员密码6-50个字。";
                return;
            }

            string AdminMail = this.AdminMail.Text;
            if (string.IsNullOrEmpty(AdminMail) || AdminMail.Length < 6 || AdminMail.Length > 50)
            {
                ErrorMsg = "管理员邮箱6-50个字。";
                return;
            }
            //已安装：当前配置的数据库里已有网站设置
            if (Global.Settings.Count > 0)
            {
                // Settings is cached statically after its first read, so this reflects the
                // database that was configured when it was first loaded.
                ErrorMsg = "系统已安装。";
                return;
            }
            #endregion

            //创建连接字符
            string connectionString = new SqlConnectionStringBuilder { DataSource = dbhost, InitialCatalog = "master", UserID = DBAccount, Password = DBPWD }.ConnectionString;
            //创建数据库脚本
            string CMD = CreateDataBase(DBName);
            #region 创建数据库

            // CREATE DATABASE runs against master; any failure, such as a name that already
            // exists, stops before any other step.
            try { SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, CMD); }
            catch (Exception ex)
            {

                ErrorMsg = ex.Message;
                return;
            }

            #endregion

            // All later scripts run inside the new database.
            connectionString = new SqlConnectionStringBuilder { DataSource = dbhost, InitialCatalog = DBName, UserID = DBAccount, Password = DBPWD }.ConnectionString;
            #region 创建表

            //创建表
            CMD = File.ReadAllText(Server.MapPath("~/Install/DB.sql"), Encoding.UTF8).Replace("zalrevio_CMS", DBName);

            // Every occurrence of the fixed database name inside DB.sql is replaced with the
            // chosen name before the script runs.
            try { SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, CMD); }
            catch (Exception ex)
            {

                ErrorMsg = ex.Message;
                return;
            }
            #endregion

            #region 创建管理员账户
            //创建管理员

            CMD = addAdmin(AdminName, AdminPWD);
            // Runs after the tables exist, because it inserts into yy_User.
            try { SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, CMD); }
            catch (Exception ex)
            {

                ErrorMsg = ex.Message;
                return;
            }

            #endregion

            #region 创建初始数据

            string[] cmds = DefaultDataCMD();
            // Each statement runs on its own, so one failure does not stop the others; every
            // failure message is collected before the check below.
            foreach (var cmd in cmds)
            {
                try
                {
                    SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, cmd);
                }
                catch (Exception ex)
                {

                    ErrorMsg += ex.Message + "<br />";
                }

            }

            #endregion

            // Any default-data failure stops here, leaving the new database in place but
            // Web.config untouched.
            if (!string.IsNullOrEmpty(ErrorMsg))
            {
                return;
            }

            // Changing Web.config makes ASP.NET restart the application, after which Settings
            // loads from the new database.
            ResetWebConfigDatabaseNode(dbhost, DBAccount, DBPWD, DBName);
            // The tick count gives the script block a unique key; the script shows an alert and
            // then goes to the admin login page.
            ClientScript.RegisterClientScriptBlock(this.GetType(), DateTime.Now.Ticks.ToString(), "alert('安装成功！点击确定后跳转至系统首页！');window.location.href='/Admin/Login.aspx';", true);

        }

        #region 初始化

        /// <summary>
        /// 构造Sql脚本:给新建数据库添加一个管理员
        /// </summary>
        /// <param name="_UserName"></param>
        /// <param name="_UserPWD"></param>
        /// <returns></returns>
        string addAdmin(string _UserName, string _UserPWD)
        {
            // Single quotes in the name are doubled, so O'Neil becomes O''Neil. The password is
            // trimmed before MD5String, so surrounding spaces do not count. The VALUES list
            // depends on yy_User's column order.
            return "INSERT INTO yy_User VALUES('" + _UserName.Replace("'", "''") + "','" + Common.MD5String(_UserPWD.Trim()) + "')";
        }
        /// <summary>
        /// 创建数据库
        /// </summary>
        /// <param name="_DBName">创建数据库的名称。_DBName不能跟已经存在的数据名重复</param>
        /// <returns></returns>          
        private string CreateDataBase(string _DBName)
        {
            // The .mdf and .ldf files go in the site's Data folder, named after the database, and
            // the folder is created if missing.
            string dbPath = Server.MapPath("~/Data/");
            if (!Directory.Exists(dbPath))
            {
                Directory.CreateDirectory(dbPath);
            }
            // The bracketed identifier doubles "]" and the N'...' literals double "'", so a name
            // a]b becomes [a]]b].
            string bracketName = _DBName.Replace("]", "]]");
            string quotedName = _DBName.Replace("'", "''");
            string quotedPath = dbPath.Replace("'", "''");
            return @"
CREATE DATABASE [" + bracketName + @"] ON  PRIMARY 
( NAME = N'" + quotedName + @"', FILENAME = N'" + quotedPath + quotedName + @".mdf' , SIZE = 3072KB , MAXSIZE = UNLIMITED, FILEGROWTH = 1024KB )
LOG ON 
( NAME = N'" + quotedName + @"_log', FILENAME = N'" + quotedPath + quotedName + @".ldf' , SIZE = 1024KB , MAXSIZE = 2048GB , FILEGROWTH = 10%)";
        }

        void removeProc(string sqlCon)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(sqlCon, CommandType.Text, "DROP PROCEDURE yycmsDBInstallScript");
            }
            catch { }
        }
        /// <summary>
        /// 构造脚本:给新建的数据库添加初始数据
        /// </summary>
        /// <returns></returns>
        private string[] DefaultDataCMD()
        {
            // Every VALUES list is positional against the table's columns. The admin email is read
            // straight from the text box, trimmed, lower-cased and quote-escaped. The TopLinks row
            // seeds three top-level items (pId 0) that Sys.Master renders, and Biz_SiteAddress is
            // the value Global reads as TaskProtect.
            return new string[] {
                              @"INSERT INTO yy_News_Type VALUES ('公司新闻',0,getdate())",
                              @"INSERT INTO yy_Product_Type  VALUES ('公司产品',0,getdate())",
                              @"INSERT INTO yy_SiteSetting VALUES ('watermark','水印图片','/Images/logo.png')",

                              @"INSERT INTO yy_SiteSetting VALUES ('EnabelWatermark','是否开启水印功能','true')",
                             @"INSERT INTO yy_SiteSetting VALUES ('Biz_SiteAddress','网站域名','localhost')",
                              @"INSERT INTO yy_SiteSetting VALUES ('Biz_AdminEmail','站长邮箱','"+AdminMail.Text.Trim().ToLower().Replace("'", "''")+"')",
                              @"INSERT INTO yy_SiteSetting VALUES ('Master_NewsInfo','新闻详情模板','7')",
                              @"INSERT INTO yy_SiteSetting VALUES ('Master_NewsInfo_StartTime','生成新闻详情的开始时间','2013-09-01 00:00:00')",
                              @"INSERT INTO yy_SiteSetting VALUES ('Master_NewsInfo_EndTime','生成新闻详情的结束时间','2013-09-15 00:00:00')",
                              @"INSERT INTO yy_SiteSetting VALUES ('Master_ProductInfo','产品详情模板','4')",
                              @"INSERT INTO yy_SiteSetting VALUES ('Master_ProductInfo_StartTime','生成商品详情的开始时间','2013-09-01 00:00:00')",
                              @"INSERT INTO yy_SiteSetting VALUES ('Master_ProductInfo_EndTime','生成商品详情的结束时间','2013-09-15 00:00:00')",
                              @"INSERT INTO yy_SiteSetting VALUES ('MailUrl','邮件服务器','smtp.exmail.qq.com')",
                              @"INSERT INTO yy_SiteSetting VALUES ('MailPort','服务器端口','25')",
                              @"INSERT INTO yy_SiteSetting VALUES ('MailAccount','服务器账号','cmstest@mail.example')",
                              @"INSERT INTO yy_SiteSetting VALUES ('MailPassword','服务器密码','YOUR_MAIL_PASSWORD')",
                              @"INSERT INTO yy_SiteSetting VALUES ('MaxMemory','最大内存（MB）','2000')",
                              @"INSERT INTO yy_SiteSetting VALUES ('MaxDataBase','数据库大小（MB）','50000')",
                               @"INSERT INTO yy_SiteSetting VALUES ('MaxSite','网站大小（MB）','10000')",
                              @"INSERT INTO yy_SiteSetting VALUES ('TopLinks','后台顶部连接集合','[{ id: 1, pId: 0, name:""系统首页"",url:""#"",target:""_self""},{ id: 2, pId: 0, name:""企业邮箱"",url:""#"",target:""_self""},{ id: 3, pId: 0, name:""网站统计"",url:""#"",target:""_self""}]')",
                            "INSERT INTO yy_SinglePage VALUES('关于我们','',GETDATE())","INSERT INTO yy_SinglePage VALUES('联系我们','',GETDATE())"
                          };
        }

        /// <summary>
        /// Replaces all connection strings with three entries built from one SqlClient string: the
        /// Entity Framework string and the separate insert and select strings.
        /// </summary>
        private void ResetWebConfigDatabaseNode(string _ServerAddress, string _DBAccount, string _DBPWD, string _DBName)
        {
            string filePath = Server.MapPath("~/Web.config");
            XElement xe = XElement.Load(filePath);
            //清空连接字符串
            XElement cs = xe.Element("connectionStrings");

            string providerString = new SqlConnectionStringBuilder { DataSource = _ServerAddress, InitialCatalog = _DBName, UserID = _DBAccount, Password = _DBPWD }.ConnectionString;
            //实体类的连接字符
            XElement cyvaRaEntities = new XElement("add", new XAttribute("name", "cyvaRaEntities"), new XAttribute("connectionString", @"metadata=res://*/Data.cyvaRaModel.csdl|res://*/Data.cyvaRaModel.ssdl|res://*/Data.cyvaRaModel.msl;provider=System.Data.SqlClient;provider connection string=&quot;" + providerString + ";MultipleActiveResultSets=True;App=EntityFramework&quot;"), new XAttribute("providerName", "System.Data.EntityClient"));
            //读写分离时的写连接字符
            XElement DBInsert = new XElement("add", new XAttribute("name", "cyvaRa_Insert"), new XAttribute("connectionString", providerString), new XAttribute("providerName", "System.Data.SqlClient"));
            //读写分离时的读连接字符
            XElement DBSelect = new XElement("add", new XAttribute("name", "cyvaRa_Select"), new XAttribute("connectionString", providerString), new XAttribute("providerName", "System.Data.SqlClient"));

            // XElement.RemoveAll removes every child node and every attribute of connectionStrings
            // before the three new entries are added.
            cs.RemoveAll();
            cs.Add(cyvaRaEntities);
            cs.Add(DBInsert);
            cs.Add(DBSelect);
            xe.Save(filePath);

            string StrWebConfig = string.Empty;

            using (StreamReader sr = new StreamReader(filePath, Encoding.UTF8))
            {
                StrWebConfig = sr.ReadToEnd();
            }
            // Without this replacement, the configuration reader would see a literal "&quot;"
            // instead of a quote in the Entity Framework string.
            StrWebConfig = StrWebConfig.Replace("&amp;quot;", "&quot;");
            using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                sw.Write(StrWebConfig);
            }
        }
        #endregion



    }
}
