using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AldeRix.Models;

namespace AldeRix
{
    /// <summary>
    /// One cached scan result, keyed by the file's SHA-1.
    /// </summary>
    public class FileCacheInfo
    {
        public FileCacheInfo(string FileSHA1, string Result)
        {
            this.FileSHA1 = FileSHA1;
            this.Result = Result;
        }

        public string FileSHA1
        {
            get;
            set;
        }

        public string Result
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Keeps ObjFileCacheList in step with FileCacheTable through one shared context. Access to the
    /// list goes through App.FileCacheLock.
    /// </summary>
    public static class FileCache
    {
        /// <summary>
        /// In-memory file cache list.
        /// </summary>
        public static List < FileCacheInfo > ObjFileCacheList = new List<FileCacheInfo>();

        /// <summary>
        /// Path of file cache database.
        /// </summary>
        public static string FileCachePath = App.ProgramPath + "FileCache.db";

        /// <summary>
        /// Entities of database.
        /// </summary>
        private static readonly FileCacheDbContext fileCache = new FileCacheDbContext();

        /// <summary>
        /// Create new file cache database and table if they were not exist.
        /// </summary>
        public static void Init()
        {
            //  数据库文件不存在时创建新文件
            if (!System.IO.File.Exists(FileCachePath))
            {
                SQLiteConnection.CreateFile(FileCachePath);//创建数据库
                //  创建数据表
                StringBuilder sql = new StringBuilder();
                sql.Append("CREATE TABLE IF NOT EXISTS FileCacheTable (");
                // A SHA-1 in hex is 40 characters. As primary key, the hash holds one result per
                // file, and a duplicate or null rolls back the statement.
                sql.Append("FileSHA1 nvarchar(40) PRIMARY KEY NOT NULL ON CONFLICT ROLLBACK,");
                sql.Append("Result nvarchar(64) NOT NULL ON CONFLICT ROLLBACK);");
                fileCache.Database.ExecuteSqlCommand(sql.ToString());
            }
        }

        /// <summary>
        /// Read all data from database to memory cache.
        /// </summary>
        /// <returns></returns>
        public static int GetAllFileCacheRecord()
        {
            // The writer lock is taken per row, not for the whole loop. On failure, -1 is returned
            // and the list may hold part of the rows.
            try
            {
                //  遍历读取所有缓存记录
                foreach (FileCacheTable msg in fileCache.FileCacheTables)
                    using (var _ = new WriterGuard(App.FileCacheLock))
                        ObjFileCacheList.Add(new FileCacheInfo(msg.FileSHA1, msg.Result));
            }
            catch
            {
                //  操作失败
                return -1;
            }
            //  返回记录条数
            return fileCache.FileCacheTables.Count();
        }
        
        /// <summary>
        /// Between the Clear and the reload, readers see an empty list.
        /// </summary>
        public static int ReadFileCacheList()
        {
            using (var _ = new WriterGuard(App.FileCacheLock))
                ObjFileCacheList.Clear();//清空缓存内容
            return GetAllFileCacheRecord();
        }

        /// <summary>
        /// Add new file cache list item.
        /// </summary>
        /// <param name="fileSHA1"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static async Task<bool> AddFileCacheListItem(string fileSHA1, string result)
        {
            var row = new FileCacheTable() { FileSHA1 = fileSHA1, Result = result };
            try
            {
                using (var _ = new WriterGuard(App.FileCacheLock))
                {
                    fileCache.FileCacheTables.Add(row);
                    // The list gains the entry only after the save succeeds, so a hash already
                    // stored leaves it unchanged and returns false.
                    await fileCache.SaveChangesAsync();
                    ObjFileCacheList.Add(new FileCacheInfo(fileSHA1, result));//更新缓存
                }
            }
            catch
            {
                // The failed row leaves the shared context, so later saves do not try it again.
                using (var _ = new WriterGuard(App.FileCacheLock))
                    fileCache.Entry(row).State = EntityState.Detached;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Remove file cache list item.
        /// </summary>
        /// <param name="fileSHA1"></param>
        /// <returns></returns>
        public static async Task<bool> RemoveFileCacheListItem(string fileSHA1)
        {
            try
            {
                // The upgradeable lock is held for the whole removal, and writer access is taken
                // only around each change.
                using (var upgradeable = new UpgradeableGuard(App.FileCacheLock))
                {
                    using (upgradeable.UpgradeToWriterLock())
                        fileCache.FileCacheTables.RemoveRange(fileCache.FileCacheTables.Where(i => i.FileSHA1 == fileSHA1));
                    foreach (FileCacheInfo info in ObjFileCacheList)
                    {
                        if (info.FileSHA1 == fileSHA1)
                        {
                            using (upgradeable.UpgradeToWriterLock())
                                ObjFileCacheList.Remove(info);
                            // Stops right after Remove, because continuing the foreach over a
                            // modified list would throw. The hash is a primary key, so at most one
                            // entry matches.
                            break;
                        }
                    }
                    using (upgradeable.UpgradeToWriterLock())
                        await fileCache.SaveChangesAsync();
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Remove all file cache list items.
        /// </summary>
        /// <returns></returns>
        public static async Task<bool> RemoveAllFileCacheListItem()
        {
            // Has no catch, so it either returns true or throws.
            using (var _ = new WriterGuard(App.FileCacheLock))
            {
                //  清空
                fileCache.FileCacheTables.RemoveRange(fileCache.FileCacheTables);
                ObjFileCacheList.Clear();
                await fileCache.SaveChangesAsync();
            }
            return true;
        }

        /// <summary>
        /// Get the cached result of a file, or null if it is not cached.
        /// </summary>
        /// <param name="fileSHA1"></param>
        /// <returns></returns>
        public static string CheckFileCacheListItem(string fileSHA1)
        {
            // A reader lock lets lookups run side by side. Returns null when the hash is not
            // cached.
            using (var _ = new ReaderGuard(App.FileCacheLock))
            {
                var info = ObjFileCacheList.Find(i => i.FileSHA1 == fileSHA1);
                if (info != null) return info.Result;//result match
            }
            return null;//没找到
        }
    }
}
