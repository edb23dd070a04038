/*
 * Manages partner platform records in yy_Platforms through Common.DBAction callbacks. The list
 * returns JSON with a page count. Update, delete and add return "1" on success, or otherwise a
 * display message. Incoming text fields are URL-decoded before they are stored. Adding is refused
 * when a record with the same name and link already exists.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using cyvaRa.Core;

namespace cyvaRa.Core
{
    public partial class DB
    {
        /// <summary>
        /// 后台获取合作平台列表
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="showLength"></param>
        /// <returns></returns>
        public string Platform_Get(int pageIndex, int showLength)
        {
            string result = "";
            long _pageCount = 0;
            Common.DBAction((db) =>
            {
                int count = db.yy_Platforms.Select(a => 1).Count();
                // Ceiling division over all platform rows. showLength must be above zero.
                _pageCount = count % showLength == 0 ? count / showLength : count / showLength + 1;
                // Ascending by ID, unlike the other lists. The Image column is sent as "Img".
                var _list = db.yy_Platforms.OrderBy(a => a.ID).Select(a => new { ID = a.ID, Img = a.Image, Name = a.Name, Link = a.Link, JSSDK = a.JSSDK, Remark = a.Remark }).Skip(pageIndex * showLength).Take(showLength).ToList();
                result = JsonConvert.SerializeObject(new { pageCount = _pageCount, pageResult = _list });
            });
            return result;
        }
        /// <summary>
        /// 更新合作平台数据
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public string Platform_Update(yy_Platforms entity)
        {
            // Rejects a null entity or one with an ID below 1 before any lookup.
            if (entity == null || entity.ID < 1) return "传入的数据实体错误！";
            string result = "1";
            Common.DBAction((db) =>
            {
                var _entity = db.yy_Platforms.FirstOrDefault(a => a.ID == entity.ID);
                if (_entity == null)
                {
                    result = "未找到指定的合作平台信息！";
                    return;
                }
                // All five text fields are decoded and overwritten, so a field left empty in the
                // input clears the stored value. CreateDate stays as it was.
                _entity.Name = HttpUtility.UrlDecode(entity.Name);
                _entity.Image = HttpUtility.UrlDecode(entity.Image);
                _entity.Link = HttpUtility.UrlDecode(entity.Link);
                _entity.Remark = HttpUtility.UrlDecode(entity.Remark);
                _entity.JSSDK = HttpUtility.UrlDecode(entity.JSSDK);
                db.SaveChanges();
            });
            return result;
        }
        /// <summary>
        /// 删除合作平台
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public string Platform_Delete(int ID)
        {
            // Returns "1" even when no platform has the given ID.
            string result = "1";
            Common.DBAction((db) =>
            {
                var entity = db.yy_Platforms.FirstOrDefault(a => a.ID == ID);
                if (entity != null)
                {
                    db.DeleteObject(entity);
                    db.SaveChanges();
                }
            });
            return result;
        }
        /// <summary>
        /// 增加合作平台
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public string Platform_Add(yy_Platforms entity)
        {
            // The checks run on the raw, still-encoded values, before they are decoded below.
            if (string.IsNullOrEmpty(entity.Name)) return "名称不得为空！";
            if (string.IsNullOrEmpty(entity.Link)) return "连接地址不得为空！";
            string result = "1";
            entity.Image = HttpUtility.UrlDecode(entity.Image);
            entity.JSSDK = HttpUtility.UrlDecode(entity.JSSDK);
            entity.Link = HttpUtility.UrlDecode(entity.Link);
            entity.Name = HttpUtility.UrlDecode(entity.Name);
            entity.Remark = HttpUtility.UrlDecode(entity.Remark);
            Common.DBAction((db) =>
            {
                // A duplicate is a row with both the same decoded Name and the same Link. The same
                // name with a different link is allowed.
                if (db.yy_Platforms.FirstOrDefault(a => a.Name == entity.Name && a.Link == entity.Link) != null) { result = "已存有这个合作平台了！"; return; }
                // CreateDate is set only when adding, never by Platform_Update.
                entity.CreateDate = DateTime.Now;
                db.AddToyy_Platforms(entity);
                db.SaveChanges();
            });
            return result;
        }
    }
}
