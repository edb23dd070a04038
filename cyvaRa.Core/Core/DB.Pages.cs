/*
 * Lists, deletes, adds and edits page templates in yy_Page through Common.DBAction callbacks. Text
 * arrives URL-encoded and is decoded before it is saved. The list returns JSON with a page count
 * and can be filtered by type. The other methods return "1", or the exception message when a save
 * fails.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using cyvaRa.Core;

namespace cyvaRa.Core
{
    /// <summary>
    /// 模板类型处理相关数据库处理
    /// </summary>
    public partial class DB
    {
        /// <summary>
        /// 分页获取页面列表
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="showLength"></param>
        /// <returns></returns>
        public string Page_Get(int pageIndex, int showLength, int typeID)
        {
            string result = "";
            long _pageCount = 0;
            Common.DBAction((db) =>
            {
                // typeID 0 turns off the type filter. The same filter is used for the count and
                // the list, so the page count matches the rows shown.
                int count = db.yy_Page.Where(a => typeID == 0 || a.TypeID == typeID).Select(a => 1).Count();
                // Ceiling division, e.g. 7 pages at 5 per page gives 1 + 1 = 2 pages. showLength
                // must be above zero.
                _pageCount = count % showLength == 0 ? count / showLength : count / showLength + 1;

                // The query stays deferred and runs when it is serialised on the next line, inside
                // the callback.
                var _list = db.yy_Page.Where(a => typeID == 0 || a.TypeID == typeID).OrderByDescending(a => a.ID).Select(a => new { a.ID, a.TypeID, a.PageName, a.Summary, a.PageKind, a.CanBuild, a.CreateDate }).Skip(pageIndex * showLength).Take(showLength);
                result = JsonConvert.SerializeObject(new { pageCount = _pageCount, pageResult = _list });
            });
            return result;
        }
        /// <summary>
        /// 删除指定页面
        /// </summary>
        /// <param name="pageID"></param>
        /// <returns></returns>
        public string Page_Delete(int pageID)
        {
            // The result stays "1" whether or not a matching page was found.
            string result = "1";
            Common.DBAction((db) =>
            {
                var entity = db.yy_Page.FirstOrDefault(a => a.ID == pageID);
                if (entity != null)
                {
                    db.DeleteObject(entity);
                    db.SaveChanges();
                }
            });
            return result;
        }
        /// <summary>
        /// 添加页面
        /// </summary>
        /// <param name="_TypeID"></param>
        /// <param name="_PageKind"></param>
        /// <param name="_PageName"></param>
        /// <param name="_PageCode"></param>
        /// <param name="_Summary"></param>
        /// <param name="_SavePath"></param>
        /// <param name="_CanBuild"></param>
        /// <param name="_ExtensionName"></param>
        /// <returns></returns>
        public string Page_Add(long _TypeID, int _PageKind, string _PageName, string _PageCode, string _Summary, string _SavePath, int _CanBuild, string _ExtensionName)
        {
            yy_Page _data = new yy_Page();
            _data.TypeID = _TypeID;
            // Name, code and summary are URL-decoded and then trimmed. HttpUtility.UrlDecode also
            // turns '+' into a space, so callers need to encode these values.
            _data.PageName = HttpUtility.UrlDecode(_PageName).Trim();
            _data.PageCode = HttpUtility.UrlDecode(_PageCode).Trim();
            _data.Summary = HttpUtility.UrlDecode(_Summary).Trim();
            _data.CreateDate = DateTime.Now;
            _data.PageKind = _PageKind;
            // SavePath and ExtensionName are decoded but not trimmed.
            _data.SavePath = HttpUtility.UrlDecode(_SavePath);
            _data.ExtensionName = HttpUtility.UrlDecode(_ExtensionName);
            _data.LastUpdateTime = DateTime.Now;
            // Any value other than 1 is stored as 0.
            _data.CanBuild = (_CanBuild == 1 ? 1 : 0);

            string result = "1";
            Common.DBAction((db) =>
            {
                try
                {
                    // A failed save is caught, and its message becomes the return value instead of
                    // "1".
                    db.AddToyy_Page(_data);
                    db.SaveChanges();
                }
                catch (Exception et)
                {
                    result = et.Message;
                }
            });
            return result;
        }
        /// <summary>
        /// 编辑页面
        /// </summary>
        /// <param name="_PageID"></param>
        /// <param name="_TypeID"></param>
        /// <param name="_PageKind"></param>
        /// <param name="_PageName"></param>
        /// <param name="_PageCode"></param>
        /// <param name="_Summary"></param>
        /// <param name="_SavePath"></param>
        /// <param name="_CanBuild"></param>
        /// <param name="_ExtensionName"></param>
        /// <returns></returns>
        public string Page_Update(int _PageID, long _TypeID, int _PageKind, string _PageName, string _PageCode, string _Summary, string _SavePath, int _CanBuild, string _ExtensionName)
        {
            // None of the decoded values are trimmed here, unlike in Page_Add.
            string result = "1";
            //替换html中的特殊符合
            _PageName = HttpUtility.UrlDecode(_PageName);
            _PageCode = HttpUtility.UrlDecode(_PageCode);
            _Summary = HttpUtility.UrlDecode(_Summary);
            _SavePath = HttpUtility.UrlDecode(_SavePath);
            _ExtensionName = HttpUtility.UrlDecode(_ExtensionName);

            Common.DBAction((db) =>
            {
                try
                {
                    // An unknown page ID saves nothing and still returns "1".
                    var entity = db.yy_Page.FirstOrDefault(a => a.ID == _PageID);
                    if (entity != null)
                    {
                        entity.TypeID = _TypeID;
                        entity.PageName = _PageName;
                        entity.PageCode = _PageCode;
                        entity.Summary = _Summary;
                        entity.PageKind = _PageKind;
                        entity.SavePath = _SavePath;
                        entity.CanBuild = (_CanBuild == 1 ? 1 : 0);
                        entity.ExtensionName = _ExtensionName;
                        // Only LastUpdateTime is refreshed, and CreateDate stays as it was.
                        entity.LastUpdateTime = DateTime.Now;
                        db.SaveChanges();
                    }
                }
                catch (Exception et)
                {
                    // Exceptions from the lookup or the save are returned as their message text.
                    result = et.Message;
                }
            });
            return result;
        }
    }
}
