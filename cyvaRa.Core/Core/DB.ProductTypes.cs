/*
 * Lists, renames, deletes and adds product categories in yy_Product_Type through Common.DBAction
 * callbacks. The list returns JSON with a page count. The other methods return "1" on success, or
 * otherwise a message meant for display. Names are kept unique by a lookup before add and rename.
 * A delete is refused while any product row still lists the category in its TypeIDs text.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace cyvaRa.Core
{
    /// <summary>
    /// 产品类型
    /// </summary>
    public partial class DB
    {
        /// <summary>
        /// 分页获取类型
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="showLength"></param>
        /// <returns></returns>
        public string Product_Type_Get(int pageIndex, int showLength)
        {
            string result = "";
            long _pageCount = 0;
            Common.DBAction((db) =>
            {
                int count = db.yy_Product_Type.Select(a => 1).Count();
                // Ceiling division: 25 types at 10 per page gives 2 + 1 = 3 pages. showLength must
                // be above zero.
                _pageCount = count % showLength == 0 ? count / showLength : count / showLength + 1;
                // Newest ID first with a zero-based pageIndex, and the results are loaded before
                // the callback returns.
                var _list = db.yy_Product_Type.OrderByDescending(a => a.ID).Select(a => new { ID = a.ID, PID = a.PID, Name = a.Name }).Skip(pageIndex * showLength).Take(showLength).ToList();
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
        public string Product_Type_Update(int typeID, string newName)
        {
            // Null or empty names are rejected before any lookup.
            if (string.IsNullOrEmpty(newName)) return "新名称不得为空！";
            string result = "1";
            Common.DBAction((db) =>
            {
                // The check also matches the category being renamed, so keeping its current name
                // reports a duplicate.
                if (db.yy_Product_Type.FirstOrDefault(a => a.Name == newName) != null) { result = "已存有这个分类名称了！"; return; }
                var entity = db.yy_Product_Type.FirstOrDefault(a => a.ID == typeID);
                // An unknown ID returns the not-found message and saves nothing.
                if (entity == null)
                {
                    result = "未找到指定的分类数据！";
                    return;
                }
                entity.Name = newName;
                db.SaveChanges();
            });
            return result;
        }
        /// <summary>
        /// 删除指定类型下面不能有商品
        /// </summary>
        /// <param name="typeID"></param>
        /// <returns></returns>
        public string Product_Type_Delete(int typeID)
        {
            string result = "1";
            Common.DBAction((db) =>
            {
                var entity = db.yy_Product_Type.FirstOrDefault(a => a.ID == typeID);
                if (entity != null)
                {
                    // Comma-wrapping the ID means 3 matches ",3," but not ",13," or ",31,".
                    string _typeID = "," + typeID + ",";
                    // One referencing product is enough to keep the category.
                    if (db.yy_Product.Where(a => a.TypeIDs.Contains(_typeID) == true).Select(a => 1).Count() > 0) { result = "该分类下含有商品，不能删除！"; return; }
                    db.DeleteObject(entity);
                    db.SaveChanges();
                }
                else
                {
                    result = "未找到该分类，无法删除！";
                }
            });
            return result;
        }
        /// <summary>
        /// 增加类型
        /// </summary>
        /// <param name="pid"></param>
        /// <param name="newName"></param>
        /// <returns></returns>
        public string Product_Type_Add(long pid, string newName)
        {
            if (string.IsNullOrEmpty(newName)) return "新名称不得为空！";
            string result = "1";
            Common.DBAction((db) =>
            {
                // Same unique-name rule as the rename.
                if (db.yy_Product_Type.FirstOrDefault(a => a.Name == newName) != null) { result = "已存有这个分类名称了！"; return; }
                // PID is stored as given, and CreateDate is stamped at insert.
                yy_Product_Type entity = new yy_Product_Type()
                {
                    Name = newName,
                    PID = pid,
                    CreateDate = DateTime.Now
                };
                db.AddToyy_Product_Type(entity);
                db.SaveChanges();
            });
            return result;
        }
    }
}
