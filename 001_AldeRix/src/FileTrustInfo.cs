/*
 * Keeps a list of trusted files in a SQLite database, with each entry pairing a path with a SHA-1
 * hash. The database is reached through one shared Entity Framework context and mirrored in an
 * in-memory list that lookups read. Init must run first so the table exists, and ReadFileTrustList
 * then reloads the in-memory list from the database. Add, remove, clean-up and import change the
 * database and the in-memory list under App.TrustListLock, then call UpdateAction so a window can
 * redraw. Export copies the database file as it is, and import reads another such file and adds
 * its rows one by one.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AldeRix.Models;

namespace AldeRix
{
    /// <inheritdoc />
    /// <summary>
    /// 文件信任列表信息结构
    /// </summary>
    public class FileTrustInfo
    {
        public FileTrustInfo(string FilePath, string FileSHA1)
        {
            this.FilePath = FilePath;
            this.FileSHA1 = FileSHA1;
        }

        public string FilePath { get; set; }

        public string FileSHA1 { get; set; }
    }

    /// <summary>
    /// Every member is static, so the context, the cached list and the callback are shared by all
    /// callers in the process.
    /// </summary>
    public static class TrustList
    {
        /// <summary>
        /// 文件信任列表数据库
        /// </summary>
        private static readonly TrustListDbContext trustList = new TrustListDbContext();

        /// <summary>
        /// 文件信任列表缓存对象
        /// </summary>
        public static List<FileTrustInfo> ObjFileTrustList = new List<FileTrustInfo>();

        /// <summary>
        /// 文件信任列表数据库路径
        /// </summary>
        public static string TrustListPath = App.ProgramPath + "TrustList.db";

        /// <summary>
        /// 用于回调刷新信任列表窗体界面
        /// </summary>
        public static Action UpdateAction = null;

        /// <summary>
        /// 初始化文件信任列表数据库 不存在则创建
        /// </summary>
        public static void Init()
        {
            // The table is only created when the database file is missing; an existing file is
            // used as it is, without checking its schema.
            if (!File.Exists(TrustListPath))
            {
                SQLiteConnection.CreateFile(TrustListPath);
                var sqlCreateTable = new StringBuilder();
                sqlCreateTable.Append("CREATE TABLE IF NOT EXISTS FileTrustTable (");
                // Path and hash together form the primary key, so one path may appear with several
                // hashes. A duplicate pair or a null column rolls the statement back, and that
                // error reaches AddFileTrustListItem as an exception, which it catches.
                sqlCreateTable.Append("FilePath nvarchar(1024) NOT NULL ON CONFLICT ROLLBACK,");
                sqlCreateTable.Append("FileSHA1 nvarchar(40) NOT NULL ON CONFLICT ROLLBACK,");
                sqlCreateTable.Append("PRIMARY KEY (");
                // Binary collation compares byte by byte, so paths or hashes that differ only in
                // letter case count as distinct rows.
                sqlCreateTable.Append("FilePath COLLATE BINARY,");
                sqlCreateTable.Append("FileSHA1 COLLATE BINARY)");
                sqlCreateTable.Append("ON CONFLICT ROLLBACK);");
                trustList.Database.ExecuteSqlCommand(sqlCreateTable.ToString());
            }
        }

        /// <summary>
        /// 获取所有文件信任列表记录
        /// </summary>
        /// <returns>返回记录数</returns>
        public static int GetAllFileTrustRecord()
        {
            try
            {
                // Each row takes and releases the write lock on its own, so readers may run
                // between rows and see a partly filled list.
                foreach (var item in trustList.FileTrustTables)
                {
                    using (new WriterGuard(App.TrustListLock))
                    {
                        ObjFileTrustList.Add(new FileTrustInfo(item.FilePath, item.FileSHA1));
                    }
                }

                // The count comes from a second query on the table, not from the rows just added.
                // An exception in either query returns -1 and leaves any rows already added in the
                // list.
                return trustList.FileTrustTables.Count();
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// 读取文件信任列表
        /// </summary>
        /// <returns>返回记录数</returns>
        public static int ReadFileTrustList()
        {
            // The cache is emptied first because GetAllFileTrustRecord only appends; without this,
            // a reload would duplicate every entry.
            using (new WriterGuard(App.TrustListLock))
            {
                ObjFileTrustList.Clear();
            }
            var result = GetAllFileTrustRecord();
            // The callback runs even when loading returned -1, so a window still refreshes against
            // whatever the list holds.
            UpdateAction?.Invoke();
            return result;
        }

        /// <summary>
        /// 添加文件信任列表项（如果没有提供文件的哈希值，则将自动计算获得哈希值）
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fileSHA1"></param>
        /// <returns>添加是否成功</returns>
        public static async Task<bool> AddFileTrustListItem(string filePath, string fileSHA1 = null)
        {
            // A null or empty hash means the file itself is hashed. If hashing fails, nothing is
            // stored and false is returned.
            if (string.IsNullOrEmpty(fileSHA1))
            {
                var sbFileSHA1 = new StringBuilder();
                if (FileUtil.GetSHA1HashFromFile(filePath, ref sbFileSHA1))
                {
                    fileSHA1 = sbFileSHA1.ToString();
                }
                else
                {
                    return false;
                }
            }
            // The row is built outside the try so that the failure path can detach this same
            // instance.
            var row = new FileTrustTable {FilePath = filePath, FileSHA1 = fileSHA1};
            try
            {
                using (new WriterGuard(App.TrustListLock))
                {
                    // The row is saved to the database before the cached entry is added, so a pair
                    // rejected by the primary key never reaches ObjFileTrustList.
                    trustList.FileTrustTables.Add(row);
                    await trustList.SaveChangesAsync();
                    ObjFileTrustList.Add(new FileTrustInfo(filePath, fileSHA1));
                }

                UpdateAction?.Invoke();
                return true;
            }
            catch
            {
                // The failed row leaves the shared context, so later saves do not try it again.
                using (new WriterGuard(App.TrustListLock))
                {
                    trustList.Entry(row).State = EntityState.Detached;
                }

                return false;
            }
        }

        /// <summary>
        /// 移除文件信任列表项
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fileSHA1"></param>
        /// <returns>移除是否成功</returns>
        public static async Task<bool> RemoveFileTrustListItem(string filePath, string fileSHA1)
        {
            try
            {
                // RemoveRange only marks matching rows in the context; the database changes at
                // SaveChangesAsync below. When no row matches, the method still returns true.
                trustList.FileTrustTables.RemoveRange(
                    trustList.FileTrustTables.Where(i =>
                        i.FilePath == filePath && i.FileSHA1 == fileSHA1));
                using (var upgradeable = new UpgradeableGuard(App.TrustListLock))
                {
                    // Iterating a copy lets matching entries be removed from the real list inside
                    // the loop. The lock is upgraded only for each removal, so readers keep
                    // running while the list is scanned.
                    foreach (var item in ObjFileTrustList.ToList())
                    {
                        if (item.FilePath == filePath && item.FileSHA1 == fileSHA1)
                        {
                            using (upgradeable.UpgradeToWriterLock())
                            {
                                ObjFileTrustList.Remove(item);
                            }
                        }
                    }

                    using (upgradeable.UpgradeToWriterLock())
                    {
                        await trustList.SaveChangesAsync();
                    }
                }

                UpdateAction?.Invoke();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 移除所有文件信任列表项
        /// </summary>
        /// <returns>移除是否成功</returns>
        public static async Task<bool> RemoveAllFileTrustListItem()
        {
            using (new WriterGuard(App.TrustListLock))
            {
                trustList.FileTrustTables.RemoveRange(trustList.FileTrustTables);
                ObjFileTrustList.Clear();
                await trustList.SaveChangesAsync();
            }

            UpdateAction?.Invoke();
            return true;
        }

        /// <summary>
        /// 检查文件信任列表项是否存在
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fileSHA1"></param>
        /// <returns>存在返回true</returns>
        public static bool CheckFileTrustListItem(string filePath, string fileSHA1)
        {
            using (new ReaderGuard(App.TrustListLock))
            {
                if (ObjFileTrustList.Any(i => i.FilePath == filePath && i.FileSHA1 == fileSHA1))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 删除无效的文件信任列表项
        /// </summary>
        /// <returns>返回删除的记录数</returns>
        public static async Task<int> RemoveInvalidFileTrustListItem()
        {
            try
            {
                var sbFileSHA1 = new StringBuilder();
                var removedCount = 0;
                using (var upgradeable = new UpgradeableGuard(App.TrustListLock))
                {
                    // AsEnumerable loads every row into memory so that File.Exists and hashing run
                    // in .NET. A row is marked for removal when its file is gone, or when the file
                    // hashes successfully and the result differs from the stored hash. A file that
                    // exists but cannot be hashed is kept.
                    var trusts = trustList.FileTrustTables.AsEnumerable().Where(i =>
                        !File.Exists(i.FilePath) || FileUtil.GetSHA1HashFromFile(i.FilePath, ref sbFileSHA1) &&
                        sbFileSHA1.ToString() != i.FileSHA1).ToList();
                    foreach (var item in trusts)
                    {
                        // FirstOrDefault gives null when the cache lacks the row; List.Remove then
                        // finds nothing to remove.
                        var listItem = ObjFileTrustList.FirstOrDefault(j =>
                            j.FilePath == item.FilePath && j.FileSHA1 == item.FileSHA1);
                        using (upgradeable.UpgradeToWriterLock())
                        {
                            ObjFileTrustList.Remove(listItem);
                        }
                    }

                    // For example, two deleted files plus one file whose content changed give 3.
                    removedCount = trusts.Count();
                    using (upgradeable.UpgradeToWriterLock())
                    {
                        trustList.FileTrustTables.RemoveRange(trusts);
                        await trustList.SaveChangesAsync();
                    }
                }

                UpdateAction?.Invoke();
                return removedCount;
            }
            catch
            {
                // Any exception returns 0, the same value as a run that found nothing to remove.
                return 0;
            }
        }

        /// <summary>
        /// 导入文件信任列表由记录和路径
        /// </summary>
        /// <param name="importfilepath"></param>
        /// <returns>返回导入的记录数，-1表示出错</returns>
        public static async Task<int> ImportTrustList(string importfilepath)
        {
            var ImportRecordCount = 0;
            var sqliteFileTrustlist = new List<FileTrustInfo>();
            // The imported file gets its own connection rather than the shared context, so reading
            // it does not touch the trust list database.
            var importsqliteConn = new SQLiteConnection("Data Source=" + importfilepath);
            var sqliteCmd = new SQLiteCommand
            {
                Connection = importsqliteConn,
                CommandText = "select * from FileTrustTable"
            };
            SQLiteDataReader sqliteDataReader = null;
            try
            {
                if (importsqliteConn.State == System.Data.ConnectionState.Closed) importsqliteConn.Open();
                sqliteDataReader = sqliteCmd.ExecuteReader();
                while (sqliteDataReader.Read())
                {
                    // Columns are read by position as path, then hash, matching the order Init
                    // creates them in. A null column reads as an empty string, which makes
                    // AddFileTrustListItem hash the file at that path instead.
                    var originalfilepath = sqliteDataReader[0].ToString();
                    var originalfilehash = sqliteDataReader[1].ToString();
                    sqliteFileTrustlist.Add(new FileTrustInfo(originalfilepath, originalfilehash));
                }
            }
            catch (Exception)
            {
                // A failure, such as a file without a FileTrustTable table, discards any rows
                // already read and makes the method return -1.
                ImportRecordCount = -1;
            }
            finally
            {
                // The imported file is released, whether or not it could be read.
                sqliteDataReader?.Close();
                sqliteCmd.Dispose();
                importsqliteConn.Dispose();
            }

            if (ImportRecordCount == -1) return ImportRecordCount;

            // Each row goes through AddFileTrustListItem, so pairs that are already trusted fail
            // on the primary key and are not counted. For example, importing three rows of which
            // one exists already returns 2.
            foreach (var item in sqliteFileTrustlist)
            {
                if (await AddFileTrustListItem(item.FilePath, item.FileSHA1)) ImportRecordCount++;
            }

            return ImportRecordCount;
        }


        /// <summary>
        /// 导出文件信任列表由记录和路径
        /// </summary>
        /// <param name="exportfilepath"></param>
        /// <returns></returns>
        public static bool ExportTrustList(string exportfilepath)
        {
            try
            {
                // The live database file is copied with overwrite enabled, so an existing target
                // is replaced. Any exception from the copy returns false.
                File.Copy(TrustListPath, exportfilepath, true);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
