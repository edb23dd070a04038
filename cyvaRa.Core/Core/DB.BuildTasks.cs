/*
 * Reads and writes the yy_Page_BuildTask table, which tracks page build jobs, and splits text into
 * keywords with PanGu. Reads run inside Common.DBAction on an entity context and return paged JSON
 * joined with page names. Writes send parameterised SQL through SqlHelper.ExecuteNonQuery to
 * Common.DB_Insert and return true when at least one row changed. A task starts with zero progress
 * and an empty history. Later calls change its status, add to its progress counters and put new
 * log text in front of its history.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using PanGu;
using cyvaRa.Core;

namespace cyvaRa.Core
{
    public partial class DB
    {
        /// <summary>
        /// 分页获取生产任务列表
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="showLength"></param>
        /// <returns></returns>
        public string BuildTask_Get(int pageIndex, int showLength)
        {
            string result = "";
            long _pageCount = 0;
            Common.DBAction((db) =>
            {
                // The total counts every task row, and it only sets the page count.
                int count = db.yy_Page_BuildTask.Select(a => 1).Count();
                // Ceiling division: 45 rows with showLength 20 gives 45 % 20 = 5, so 2 + 1 = 3
                // pages. showLength must be above zero, or the modulo throws.
                _pageCount = count % showLength == 0 ? count / showLength : count / showLength + 1;

                // The inner join keeps only tasks whose PageID matches a yy_Page row. pageIndex is
                // zero-based, so pageIndex 2 with showLength 20 skips 40 rows. Results are newest
                // ID first.
                var _list = db.yy_Page_BuildTask.Join(db.yy_Page, a => a.PageID, b => b.ID, (a, b) => new { a, b }).OrderByDescending(t => t.a.ID).Select(a => new { a.a.ID, a.a.PageID, a.b.PageName, a.a.TotalCount, a.a.BuildCount, a.a.Status, a.a.CreateDate, a.a.BuildHistory, a.a.LastUpdateTime }).Skip(pageIndex * showLength).Take(showLength);
                // Serialising here runs the still-deferred query inside the DBAction callback.
                result = JsonConvert.SerializeObject(new { pageCount = _pageCount, pageResult = _list });
            });
            return result;
        }
        /// <summary>
        /// 对文章内容分词，取排名靠前的20个关键词
        /// </summary>
        /// <param name="_InputContent"></param>
        /// <returns></returns>
        public string[] GetKeyWords(System.Web.HttpServerUtility _Server, string _InputContent)
        {
            // The dictionary config path comes from the server's MapPath, and the segmenter is set
            // up again on every call.
            PanGu.Segment.Init(_Server.MapPath("~/Bin/Segment.xml"));//远程服务器需修改路径 得到字典的路径
            PanGu.Segment segment = new PanGu.Segment();
            ICollection<WordInfo> words = segment.DoSegment(_InputContent);//分词后返回的结果

            // Words are ranked highest first and duplicates dropped before taking 20, so short
            // text returns fewer than 20.
            return words.OrderByDescending(a => a.Rank).Select(a => a.Word).Distinct().Take(20).ToArray();
        }
        /// <summary>
        /// 获取指定页面的生产日志
        /// </summary>
        /// <returns></returns>
        public string Page_Build_Log_Get(long PageID)
        {
            string result = "";
            Common.DBAction((db) =>
            {
            });
            return result;
        }

        /// <summary>
        /// 通过SQL增加新的页面生产任务
        /// </summary>
        /// <param name="_PageID"></param>
        /// <param name="_BuildEntity"></param>
        /// <returns></returns>
        public bool BuildTask_Add(long _PageID, string _BuildEntity, long _TotalCount)
        {
            string FiledList = "[PageID],[BuildEntity],[TotalCount],[BuildCount],[Status],[BuildHistory],[CreateDate],[LastUpdateTime]";
            // BuildCount and Status start at 0 and BuildHistory at an empty string. Both
            // timestamps get the same insert time.
            string ValueList = "@PageID,@BuildEntity,@TotalCount,0,0,'',@CreateDate,@LastUpdateTime";
            string Script = "INSERT INTO [yy_Page_BuildTask](" + FiledList + ") VALUES (" + ValueList + ")";
            // True only when the insert reports at least one affected row.
            bool result = SqlHelper.ExecuteNonQuery(Common.DB_Insert, CommandType.Text, Script,
                new SqlParameter("@PageID", _PageID),
                new SqlParameter("@BuildEntity", _BuildEntity),
                new SqlParameter("@TotalCount", _TotalCount),
                new SqlParameter("@CreateDate", DateTime.Now),
                new SqlParameter("@LastUpdateTime", DateTime.Now)
                ) > 0;
            return result;
        }
        /// <summary>
        /// 生产任务状状态变更
        /// </summary>
        /// <param name="_ID"></param>
        /// <param name="_Status"></param>
        /// <returns></returns>
        public bool BuildTask_ChangeStatus(long _ID, int _Status)
        {
            // Status is replaced outright, and the update time is refreshed with it.
            string Script = "UPDATE [yy_Page_BuildTask] SET Status=@Status,LastUpdateTime=@LastUpdateTime WHERE ID=@ID";
            bool result = SqlHelper.ExecuteNonQuery(Common.DB_Insert, CommandType.Text, Script,
                new SqlParameter("@ID", _ID),
                new SqlParameter("@Status", _Status),
                new SqlParameter("@LastUpdateTime", DateTime.Now)
                ) > 0;
            return result;
        }
        /// <summary>
        /// 生产任务进度变更
        /// </summary>
        /// <param name="_ID"></param>
        /// <param name="_ComplatedCount"></param>
        /// <returns></returns>
        public bool BuildTask_ChangeProcess(long _ID, int _ComplatedCount)
        {
            // The value is added to the stored count, not assigned. A BuildCount of 30 plus
            // _ComplatedCount 5 becomes 35, so callers pass only the newly finished amount.
            string Script = "UPDATE [yy_Page_BuildTask] SET BuildCount+=@BuildCount,LastUpdateTime=@LastUpdateTime WHERE ID=@ID";
            bool result = SqlHelper.ExecuteNonQuery(Common.DB_Insert, CommandType.Text, Script,
                new SqlParameter("@ID", _ID),
                new SqlParameter("@BuildCount", _ComplatedCount),
                new SqlParameter("@LastUpdateTime", DateTime.Now)
                ) > 0;
            return result;
        }
        /// <summary>
        /// 生产任务进度变更
        /// </summary>
        /// <param name="_ID"></param>
        /// <param name="_ComplatedCount"></param>
        /// <param name="_TotalCount"></param>
        /// <returns></returns>
        public bool BuildTask_ChangeProcess(long _ID, long _ComplatedCount, long _TotalCount)
        {
            // BuildCount is incremented as in the two-argument overload, while TotalCount is
            // overwritten with the new total.
            string Script = "UPDATE [yy_Page_BuildTask] SET BuildCount+=@BuildCount,TotalCount=@TotalCount,LastUpdateTime=@LastUpdateTime WHERE ID=@ID";
            bool result = SqlHelper.ExecuteNonQuery(Common.DB_Insert, CommandType.Text, Script,
                new SqlParameter("@ID", _ID),
                new SqlParameter("@BuildCount", _ComplatedCount),
                new SqlParameter("@TotalCount", _TotalCount),
                new SqlParameter("@LastUpdateTime", DateTime.Now)
                ) > 0;
            return result;
        }
        /// <summary>
        /// 增加日志
        /// </summary>
        /// <param name="_ID"></param>
        /// <param name="_ErrorMsg"></param>
        /// <returns></returns>
        public bool BuildTask_AddLog(long _ID, string _ErrorMsg)
        {
            // New text goes in front of the existing history, so the newest entry comes first.
            // BuildTask_Add stores an empty string rather than NULL, which keeps this
            // concatenation from yielding NULL.
            string Script = "UPDATE [yy_Page_BuildTask] SET BuildHistory=@BuildHistory+BuildHistory WHERE ID=@ID";
            bool result = SqlHelper.ExecuteNonQuery(Common.DB_Insert, CommandType.Text, Script,
                new SqlParameter("@ID", _ID),
                new SqlParameter("@BuildHistory", _ErrorMsg)
                ) > 0;
            return result;
        }
    }
}
