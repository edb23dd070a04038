/*
 * Turns a stored page template plus database rows into static HTML files under the site. Build
 * loads the yy_Page row and then acts on PageKind. It either writes the template unchanged, fills
 * it from one news or product row, or pages through the visible news or products ten at a time,
 * writing one file per page. Template filling is plain text substitution: FillList handles page
 * numbers and loop blocks, and FillFields resolves {$Name} by reflection. Save maps the combined
 * path to disk through the request's server, or through the hosting environment when that fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;

namespace cyvaRa.Core
{
    /// <summary>
    /// 用页面模板和数据生成静态网页.
    /// <para>PageKind: 0 单页, 1 新闻列表, 2 产品列表, 3 新闻详情, 4 产品详情.</para>
    /// <para>模板标记: {$字段名} 为数据的属性; 列表页中 {loop}…{/loop} 按每条数据重复, {$PageIndex} {$PageCount} 为页码.</para>
    /// </summary>
    public class PageBuilder
    {
        /// <summary>
        /// Rows per list page; also the divisor for the page count and the step for the skip
        /// offset.
        /// </summary>
        private const int PageSize = 10;

        private static readonly Regex FieldRegex = new Regex(@"\{\$(\w+)\}", RegexOptions.Compiled);
        /// <summary>
        /// Lazy and singleline, so each {loop} pairs with the nearest following {/loop}, even
        /// across lines.
        /// </summary>
        private static readonly Regex LoopRegex = new Regex(@"\{loop\}(.*?)\{/loop\}", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);

        private HttpServerUtility _Server;

        public PageBuilder(HttpServerUtility server)
        {
            _Server = server;
        }

        /// <summary>
        /// 生成网页. 列表页每生成第2页及以后的一页就调用 onPage(页码, 总页数), 返回 false 时停止.
        /// </summary>
        public void Build(long pageId, long dataId, Func<long, long, bool> onPage)
        {
            yy_Page page = null;
            // The row is passed out of the lambda through a captured local.
            Common.DBAction(db => { page = db.yy_Page.FirstOrDefault(a => a.ID == pageId); });
            if (page == null)
            {
                throw new Exception("页面模板不存在 (PageID=" + pageId + ")");
            }

            switch (page.PageKind)
            {
                case 1:
                    // The query is passed as a factory, so each page's fetch builds a fresh query
                    // against the db handed in by DBAction.
                    BuildList(page, dataId, db => db.yy_News.Where(a => a.IsShow == 1).OrderByDescending(a => a.ID), onPage);
                    break;
                case 2:
                    BuildList(page, dataId, db => db.yy_Product.Where(a => a.OnSale == 1).OrderByDescending(a => a.ID), onPage);
                    break;
                case 3:
                    BuildDetail(page, dataId, db => db.yy_News.FirstOrDefault(a => a.ID == dataId), "新闻");
                    break;
                case 4:
                    BuildDetail(page, dataId, db => db.yy_Product.FirstOrDefault(a => a.ID == dataId), "产品");
                    break;
                default:
                    // Any PageKind other than 1 to 4, including 0, is written as the raw template
                    // with no field substitution.
                    Save(page, dataId, 1, page.PageCode ?? string.Empty);
                    break;
            }
        }

        /// <summary>
        /// Throws when find returns null, so a missing row stops the build before any file is
        /// written.
        /// </summary>
        private void BuildDetail<T>(yy_Page page, long dataId, Func<cyvaRaEntities, T> find, string what) where T : class
        {
            T row = null;
            Common.DBAction(db => { row = find(db); });
            if (row == null)
            {
                throw new Exception(what + "不存在 (ID=" + dataId + ")");
            }
            Save(page, dataId, 1, FillFields(page.PageCode ?? string.Empty, row));
        }

        private void BuildList<T>(yy_Page page, long dataId, Func<cyvaRaEntities, IOrderedQueryable<T>> query, Func<long, long, bool> onPage)
        {
            int total = 0;
            Common.DBAction(db => { total = query(db).Count(); });
            // Ceiling division with a floor of one page: 0 rows give 1 page, 10 give 1, 11 give 2.
            // With no rows, one list file is still written, and its loop blocks come out empty.
            long pageCount = total == 0 ? 1 : (total + PageSize - 1) / PageSize;

            for (long p = 1; p <= pageCount; p++)
            {
                List<T> items = null;
                // Page p skips (p-1)*10 rows; for p = 3 that is 20.
                int skip = (int)((p - 1) * PageSize);
                Common.DBAction(db => { items = query(db).Skip(skip).Take(PageSize).ToList(); });
                Save(page, dataId, p, FillList(page.PageCode ?? string.Empty, items.Cast<object>(), p, pageCount));

                // The callback runs only after pages 2 and up have been saved. If it returns false
                // on page 2, pages 1 and 2 are on disk and the build stops there.
                if (p > 1 && onPage != null && !onPage(p, pageCount))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// 列表模板: 先替换页码, 再将每个 {loop}…{/loop} 按数据重复.
        /// </summary>
        private static string FillList(string template, IEnumerable<object> items, long pageIndex, long pageCount)
        {
            // Page numbers are replaced first, so a {$PageIndex} inside a loop block already holds
            // the number before rows are filled in.
            string code = template.Replace("{$PageIndex}", pageIndex.ToString()).Replace("{$PageCount}", pageCount.ToString());
            List<object> list = items.ToList();
            // Each loop block is replaced by its inner text repeated once per row; with no rows
            // the block becomes empty.
            return LoopRegex.Replace(code, m =>
            {
                StringBuilder sb = new StringBuilder();
                foreach (object item in list)
                {
                    sb.Append(FillFields(m.Groups[1].Value, item));
                }
                return sb.ToString();
            });
        }

        /// <summary>
        /// 将 {$字段名} 替换为 row 同名属性的值 (不区分大小写), 未知字段保持原样.
        /// </summary>
        private static string FillFields(string template, object row)
        {
            return FieldRegex.Replace(template, m =>
            {
                // The lookup ignores case, so {$title} and {$Title} both read Title.
                PropertyInfo prop = row.GetType().GetProperty(m.Groups[1].Value, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop == null)
                {
                    // Names with no matching property are left in the output exactly as written.
                    return m.Value;
                }
                object value = prop.GetValue(row, null);
                if (value == null)
                {
                    return string.Empty;
                }
                if (value is DateTime)
                {
                    return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
                }
                // Other values use their default ToString, so numbers and decimals are formatted
                // by the current thread culture.
                return value.ToString();
            });
        }

        private void Save(yy_Page page, long dataId, long pageIndex, string html)
        {
            // A dataId of 0 or below adds nothing, and page 1 gets no suffix. A list with SavePath
            // /news/list and .html therefore writes ~/news/list.html, then ~/news/list_2.html, and
            // so on.
            string path = "~" + (page.SavePath ?? string.Empty).Replace('\\', '/')
                + (dataId > 0 ? dataId.ToString() : "")
                + (pageIndex > 1 ? "_" + pageIndex : "")
                + (page.ExtensionName ?? string.Empty);
            string file = MapPath(path);
            string dir = Path.GetDirectoryName(file);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Written as UTF-8 without a byte order mark, overwriting any earlier build of the
            // same page.
            File.WriteAllText(file, html, new UTF8Encoding(false));
        }

        /// <summary>
        /// When _Server is null or its MapPath throws, HostingEnvironment.MapPath maps the path
        /// instead.
        /// </summary>
        private string MapPath(string path)
        {
            if (_Server != null)
            {
                try
                {
                    return _Server.MapPath(path);
                }
                catch
                {
                    // 后台线程中请求已结束时改用 HostingEnvironment
                }
            }
            return HostingEnvironment.MapPath(path);
        }
    }
}
