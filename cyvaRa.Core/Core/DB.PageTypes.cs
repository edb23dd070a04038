/*
 * Manages page style types in yy_Page_Type through Common.DBAction callbacks. The list returns
 * JSON with a page count and the number of pages per type. Rename and add return "1" on success,
 * or otherwise a display message. Both keep type names unique by looking the name up first. A
 * delete is refused while any yy_Page row still uses the type.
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
    /// 页面风格类型操作
    /// </summary>
    public partial class DB
    {
        /// <summary>
        /// 分页获取类型列表
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="showLength"></param>
        /// <returns></returns>
        public string Page_Type_Get(int pageIndex, int showLength)
        {
            string result = "";
            long _pageCount = 0;
            Common.DBAction((db) =>
            {
                int count = db.yy_Page_Type.Select(a => 1).Count();
                // Ceiling division over all type rows: 20 rows at 20 per page is exactly 1 page.
                // showLength must be above zero.
                _pageCount = count % showLength == 0 ? count / showLength : count / showLength + 1;

                // MasterCount is a subquery that counts the yy_Page rows whose TypeID equals this
                // type's ID. It is computed for each type on the current page only.
                var _list = db.yy_Page_Type.OrderByDescending(a => a.ID).Select(a => new { ID = a.ID, Version = a.Version, Name = a.Name, MasterCount = db.yy_Page.Where(b => a.ID == b.TypeID).Select(b => 1).Count(), CreateDate = a.CreateDate }).Skip(pageIndex * showLength).Take(showLength).ToList();
                result = JsonConvert.SerializeObject(new { pageCount = _pageCount, pageResult = _list });
            });
            return result;
        }
        /// <summary>
        /// 编辑类型信息
        /// </summary>
        /// <param name="typeID"></param>
        /// <param name="newName"></param>
        /// <returns></returns>
        public string Page_Type_Update(int typeID, string newName)
        {
            // Null or empty names return an error before any database work.
            if (string.IsNullOrEmpty(newName)) return "风格名称不得为空！";
            string result = "1";
            Common.DBAction((db) =>
            {
                // The lookup includes the type being renamed, so its own unchanged name counts as
                // a duplicate.
                if (db.yy_Page_Type.FirstOrDefault(a => a.Name == newName) != null) { result = "已存有这个风格名称了！"; return; }
                var entity = db.yy_Page_Type.FirstOrDefault(a => a.ID == typeID);
                // An unknown ID returns the not-found message and saves nothing.
                if (entity == null)
                {
                    result = "未找到指定的风格数据！";
                    return;
                }
                entity.Name = newName;
                db.SaveChanges();
            });
            return result;
        }
        /// <summary>
        /// 删除指定模板的类型下面不能有模板
        /// </summary>
        /// <param name="typeID"></param>
        /// <returns></returns>
        public string Page_Type_Delete(int typeID)
        {
            string result = "1";
            Common.DBAction((db) =>
            {
                var entity = db.yy_Page_Type.FirstOrDefault(a => a.ID == typeID);
                if (entity != null)
                {
                    // Any page still assigned to this type blocks the delete. Those pages have to
                    // be removed first.
                    if (db.yy_Page.Where(a => a.TypeID == typeID).Select(a => 1).Count() > 0) { result = "该风格下含有模板，请先删除模板！"; return; }
                    db.DeleteObject(entity);
                    db.SaveChanges();
                }
                else
                {
                    result = "未找到该风格，无法删除！";
                }
            });
            return result;
        }
        /// <summary>
        /// 增加页面类型
        /// </summary>
        /// <param name="_Version"></param>
        /// <param name="_Name"></param>
        /// <returns></returns>
        public string Page_Type_Add(long _Version, string _Name)
        {
            if (string.IsNullOrEmpty(_Name)) return "新风格名称不得为空！";
            string result = "1";
            Common.DBAction((db) =>
            {
                // Same unique-name rule as the rename. Version is stored as passed.
                if (db.yy_Page_Type.FirstOrDefault(a => a.Name == _Name) != null) { result = "已存有这个风格名称了！"; return; }
                yy_Page_Type entity = new yy_Page_Type()
                {
                    Name = _Name,
                    Version = _Version,
                    CreateDate = DateTime.Now
                };
                db.AddToyy_Page_Type(entity);
                db.SaveChanges();
            });
            return result;
        }
    }
}
