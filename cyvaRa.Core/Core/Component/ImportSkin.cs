/*
 * Extracts an uploaded skin archive held in memory into a folder mapped from a virtual root,
 * keeping the archive's folder layout. Import maps the root through the page's server and turns
 * any exception into its message, so callers get an empty string on success and a reason
 * otherwise. Unzip works in two passes. It first resolves and checks the target path of every
 * entry, and only then writes anything. An archive with even one entry outside the folder
 * therefore writes no files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace cyvaRa.Core.Component
{
    /// <summary>
    /// 导入皮肤: 将上传的 .zip 解压到皮肤目录, 保留其中的文件夹结构.
    /// </summary>
    public class ImportSkin
    {
        /// <summary>
        /// Used only for its Server.MapPath in Import, which turns _Root into a physical folder.
        /// </summary>
        private System.Web.UI.Page _Page;
        private string _Root;

        public ImportSkin(System.Web.UI.Page page, string root)
        {
            _Page = page;
            _Root = root;
        }

        /// <summary>
        /// 解压皮肤包, 成功返回空字符串, 否则返回原因.
        /// </summary>
        public string Import(byte[] zip)
        {
            try
            {
                return Unzip(zip, _Page.Server.MapPath(_Root));
            }
            catch (Exception ex)
            {
                // Exceptions from mapping the path, reading a malformed archive or writing files
                // come back as message text, not as thrown errors.
                return ex.Message;
            }
        }

        private static string Unzip(byte[] zip, string folder)
        {
            if (zip == null || zip.Length == 0)
            {
                return "文件为空。";
            }
            // Normalised and forced to end in exactly one separator, so the prefix test below
            // can't accept a sibling folder whose name merely starts with the same text.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (ZipArchive archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
            {
                // 先检查全部条目, 有越出皮肤目录的就整个拒绝
                List<KeyValuePair<ZipArchiveEntry, string>> items = new List<KeyValuePair<ZipArchiveEntry, string>>();
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string name = entry.FullName.Replace('\\', '/');
                    // Backslashes become forward slashes and then the platform separator, so
                    // entries written on either system resolve the same way. GetFullPath collapses
                    // any .. segments before the check.
                    string target = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
                    // An entry passes when its resolved path lies under root, or when it is the
                    // folder itself, which resolves to root without its trailing separator.
                    if (!target.StartsWith(root, StringComparison.Ordinal) && target + Path.DirectorySeparatorChar != root)
                    {
                        return "压缩包中的路径不合法：" + entry.FullName;
                    }
                    items.Add(new KeyValuePair<ZipArchiveEntry, string>(entry, target));
                }
                // Reached only after every entry has passed the check, so a rejected archive
                // leaves the disk untouched.
                Directory.CreateDirectory(root);
                foreach (var item in items)
                {
                    // Entries whose names end in a slash are directory entries with no data, so
                    // they only produce an empty folder.
                    if (item.Key.FullName.EndsWith("/") || item.Key.FullName.EndsWith("\\"))
                    {
                        Directory.CreateDirectory(item.Value);
                        continue;
                    }
                    // Parent folders are created for each file because an archive need not contain
                    // separate directory entries.
                    Directory.CreateDirectory(Path.GetDirectoryName(item.Value));
                    // The target is opened with FileMode.Create, which replaces any existing file
                    // at that path, so re-importing a skin overwrites its files.
                    using (Stream source = item.Key.Open())
                    using (FileStream target = new FileStream(item.Value, FileMode.Create))
                    {
                        source.CopyTo(target);
                    }
                }
            }
            return string.Empty;
        }
    }
}
