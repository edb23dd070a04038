/*
 * Holds application-wide state and runs a background page-generation worker. Settings loads the
 * yy_SiteSetting table once into a cached key/value map. Application_Start reads the site address
 * from that map, keeps the HttpServerUtility for use on threads with no request, and starts a
 * timer that calls AutoBuilder every ten seconds. AutoBuilder returns at once while TaskIsRunning
 * is set; otherwise it sets the flag and starts a thread that takes pending build tasks, builds
 * each listed entity through PageBuilder, and records status, progress and error logs through DB.
 * On shutdown, Application_End requests the site address if unfinished tasks remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using cyvaRa.Core;
using System.Data.SqlClient;
using System.Data;
using System.Web.Hosting;
using System.Threading;
using System.Timers;
using System.Net;


namespace cyvaRa
{
    public class Global : System.Web.HttpApplication
    {

        /// <summary>
        /// Null until Settings is first read, and again after the setter assigns null, which makes
        /// the next read reload from the database.
        /// </summary>
        private static Dictionary<string, string> _Settings;

        /// <summary>
        /// Captured in Application_Start because HttpContext.Current is null on the timer and
        /// worker threads, and PageBuilder is given this instance instead.
        /// </summary>
        public static HttpServerUtility _Server = null;

        private static Random _Random = null;
        public static Random Random
        {
            get
            {
                if (_Random == null)
                {
                    _Random = new Random();
                }
                return _Random;
            }
        }

        /// <summary>
        /// Keyed by task ID; a value of 3 makes the worker stop that task both between entities and
        /// inside the page callback.
        /// </summary>
        public static Dictionary<long, int> TasksStatus = new Dictionary<long, int>();

        /// <summary>
        /// The URL that Application_End downloads; it comes from the Biz_SiteAddress setting and
        /// stays empty if that key is missing.
        /// </summary>
        public static string TaskProtect = string.Empty;

        /// <summary>
        /// Set by AutoBuilder before it starts the thread and cleared by the thread when it finds
        /// no tasks or finishes them all, so timer ticks that arrive during a run return at once.
        /// </summary>
        public static bool TaskIsRunning = false;

        public static Dictionary<string, string> Settings
        {
            get
            {

                if (_Settings == null)
                {
                    _Settings = new Dictionary<string, string>();
                    Common.DBAction(delegate(cyvaRaEntities db)
                    {
                        List<yy_SiteSetting> settings = db.yy_SiteSetting.Select(a => a).ToList();
                        foreach (var b in settings)
                        {
                            // The indexer is used instead of Add, so if ConfigKey values repeat,
                            // the row read last wins and no exception is thrown.
                            _Settings[b.ConfigKey] = b.Value;
                        }


                    });
                }

                return _Settings;
            }
            set
            {
                _Settings = value;
            }
        }

        /// <summary>
        /// 自动生成任务系统.
        /// <para>读取状态为0的任务，如果没有任务就将任务进程标识设为false.</para>
        /// <para>逐个将任务状态设为1，接着循环生成网页，完成后将任务状态设为2，出错时设为3.</para>
        /// </summary>
        public static void AutoBuilder()
        {
            if (TaskIsRunning)
            {
                return;
            }
            TaskIsRunning = true;

            Thread thread = new Thread(delegate()
            {
                //读取所有任务
                List<yy_Page_BuildTask> Tasks = new List<yy_Page_BuildTask>();
                try
                {
                    Common.DBAction(delegate(cyvaRaEntities db)
                    {
                        // Only status 0 (pending) tasks are taken; a query failure is treated the
                        // same as finding none.
                        Tasks = db.yy_Page_BuildTask.Where(a => a.Status == 0).ToList();
                    });
                }
                catch { Tasks = null; }
                if (Tasks == null || Tasks.Count < 1)
                {
                    TaskIsRunning = false;
                    return;
                }
                PageBuilder builder = new PageBuilder(_Server);
                DB _DB = new DB();


                foreach (var task in Tasks)
                {

                    try
                    {
                        // Status 1 is written before any building so the task is not picked up
                        // again by the next run.
                        _DB.BuildTask_ChangeStatus(task.ID, 1);

                        // BuildEntity holds a JSON array of entity IDs, and each ID is built in
                        // turn for the task's PageID.
                        long[] ids = Common.DeSerialize_Json<long[]>(task.BuildEntity);

                        bool IsStopByUser = false;
                        bool HasError = false;
                        // BuildCount is the resume position. An out-of-range value is clamped so
                        // the last entity is rebuilt: with 5 IDs and BuildCount 7, t starts at 4
                        // and only ids[4] is built. With BuildCount 0, the loop starts at the
                        // first ID.
                        if (task.BuildCount > 0 && task.BuildCount >= ids.Length)
                        {
                            task.BuildCount = ids.Length - 1;
                        }
                        for (long t = task.BuildCount; t < ids.Length; t++)
                        {
                            try
                            {
                                if (TasksStatus.ContainsKey(task.ID) && TasksStatus[task.ID] == 3)
                                {
                                    IsStopByUser = true;
                                    break;
                                }
                                // The callback receives a page index and page count, writes
                                // progress with the count, and returns false once the task has
                                // been flagged 3.
                                builder.Build(task.PageID, ids[t], delegate(long _PageIndex, long _PageCount)
                                {

                                    _DB.BuildTask_ChangeProcess(task.ID, 1, _PageCount);
                                    if (TasksStatus.ContainsKey(task.ID) && TasksStatus[task.ID] == 3)
                                    {
                                        IsStopByUser = true;
                                        return false;
                                    }
                                    return true;
                                });
                                if (IsStopByUser)
                                {
                                    break;
                                }

                                // Reached only when the entity built with no exception and no stop
                                // request.
                                _DB.BuildTask_ChangeProcess(task.ID, 1);

                            }
                            catch (Exception ex)
                            {
                                // Each failure is logged as one JSON object followed by a comma.
                                // The status becomes 3, but the loop goes on to the next entity.
                                _DB.BuildTask_AddLog(task.ID, Common.Serialize_Json(new
                                {
                                    PageID = task.PageID,
                                    EntityID = ids[t],
                                    Message = ex.Message,
                                    Time = DateTime.Now.ToString()
                                }) + ",");
                                _DB.BuildTask_ChangeStatus(task.ID, 3);
                                _DB.BuildTask_ChangeProcess(task.ID, 1);
                                HasError = true;

                            }

                            // Yields the thread briefly between entities.
                            Thread.Sleep(1);
                        }

                        // Status 2 (done) is written only when every entity ran without a stop or
                        // an error; otherwise the task keeps status 3 or whatever a stop request
                        // left.
                        if (!IsStopByUser && !HasError)
                        {
                            _DB.BuildTask_ChangeStatus(task.ID, 2);
                        }
                    }
                    catch (Exception ex)
                    {

                        // Catches failures outside the per-entity loop, such as a status write or
                        // JSON parse failing. These are logged with EntityID 0.
                        _DB.BuildTask_AddLog(task.ID, Common.Serialize_Json(new
                        {
                            PageID = task.PageID,
                            EntityID = 0,
                            Message = ex.Message,
                            Time = DateTime.Now.ToString()
                        }) + ",");
                        _DB.BuildTask_ChangeStatus(task.ID, 3);
                        _DB.BuildTask_ChangeProcess(task.ID, 1);
                    }

                }
                TaskIsRunning = false;
            });
            thread.Start();

        }

        protected void Application_Start(object sender, EventArgs e)
        {
            //读取配置的任务域名用于被调用的服务器地址,如果没有配置就调用生成任务的服务器地址
            try
            {
                // The Dictionary indexer throws on a missing key, and that exception is swallowed
                // here, leaving TaskProtect empty.
                TaskProtect = Settings["Biz_SiteAddress"];
            }
            catch { }

            _Server = HttpContext.Current.Server;
            //自动任务生成系统
            System.Timers.Timer aTimer = new System.Timers.Timer(60 * 1000);
            // Timer has AutoReset on by default, so the event repeats. With the interval below,
            // AutoBuilder is called every ten seconds on thread-pool threads.
            aTimer.Elapsed += new ElapsedEventHandler((a, b) => AutoBuilder());

            //设置定时间隔(毫秒为单位)
            aTimer.Interval = 10 * 1000;

            aTimer.Enabled = true;
            //开始定时
            aTimer.Start();
        }

        protected void Application_End(object sender, EventArgs e)
        {
            // an exception here stops the restart of the application on Mono: the site would hang
            try
            {
                //查询数据库是否有没有完成的任务
                long i = long.Parse((SqlHelper.ExecuteScalar(Common.DB_Insert, CommandType.Text, "SELECT COUNT(1) FROM yy_Page_BuildTask WITH(NOLOCK) WHERE Status<2")).ToString());
                // A count above zero means tasks are still pending (0) or running (1). A request
                // to the site address can start the application again, and Application_Start then
                // restarts the timer.
                if (i > 0)
                {
                    // Falls back to reading the setting again if TaskProtect was not loaded at
                    // start-up.
                    if (string.IsNullOrEmpty(TaskProtect)) { try { TaskProtect = Settings["Biz_SiteAddress"]; } catch { } }
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadString(TaskProtect);
                    }
                }
            }
            catch { }
        }

        protected void Application_Error(object sender, EventArgs e)
        {

        }

        protected void Session_Start(object sender, EventArgs e)
        {

        }

        protected void Session_End(object sender, EventArgs e)
        {
        }
    }
}
