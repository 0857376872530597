using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace ElleRia
{
    /// <summary>
    /// Runs the update as soon as it is created and lists each step as a row.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by App for -silent, before this window is created.
        /// </summary>
        public static bool IsHidden;

        private static readonly string ProgramPath = AppDomain.CurrentDomain.BaseDirectory.EndsWith(@"\") ? AppDomain.CurrentDomain.BaseDirectory : AppDomain.CurrentDomain.BaseDirectory + @"\";

        /// <summary>
        /// Cmd mishandles labels in a script with bare LF line ends, so the lines are joined with CRLF.
        /// </summary>
        private static readonly string UpdateScript = string.Join("\r\n", new[]
        {
            "@echo off",
            "cd /d \"%~dp0\"",
            ":wait",
            "tasklist /FI \"IMAGENAME eq AldeRix.exe\" /NH | find /I \"AldeRix.exe\" >nul",
            "if errorlevel 1 goto apply",
            "timeout /t 1 /nobreak >nul",
            "goto wait",
            ":apply",
            "xcopy Update . /E /Y /I /Q >nul",
            "rmdir /S /Q Update",
            "type nul > update.mark",
            "start \"\" AldeRix.exe",
            ""
        });

        private readonly ObservableCollection<UpdateItemInfo> Items = new ObservableCollection<UpdateItemInfo>();

        public MainWindow()
        {
            InitializeComponent();
            UpdateList.ItemsSource = Items;
            // WPF shows a StartupUri window only when its Visibility is not set locally, so setting
            // it here keeps the window hidden; for the same reason the work starts here, not in Loaded.
            if (IsHidden) Visibility = Visibility.Hidden;
            Task.Run(async () =>
            {
                bool succeeded = await UpdateProcess();
                // A shown window stays open after a failure so the failed rows can be read.
                if (IsHidden || succeeded) Dispatcher.Invoke(() => Application.Current.Shutdown());
            });
        }

        /// <summary>
        /// Returns false when any step failed. Every exception is caught per step, so the task never
        /// faults and the window always gets closed or left showing the error.
        /// </summary>
        private async Task<bool> UpdateProcess()
        {
            var serverRow = AddRow(OperationType.GetServer, null);
            int server = WindowsNativeMethods.GetPrivateProfileInt("Update", "Server", 0, ProgramPath + "config.ini");
            StringBuilder address = new StringBuilder(256);
            WindowsNativeMethods.GetPrivateProfileString("Server", server.ToString(), null, address, 255, ProgramPath + "ElleRia.ini");
            if (!Uri.TryCreate(address.ToString(), UriKind.Absolute, out Uri baseUri))
            {
                SetRow(serverRow, OperationStatus.Error, $"No address for server {server} in ElleRia.ini");
                return false;
            }
            SetRow(serverRow, OperationStatus.Finished, baseUri.ToString());

            using (HttpClient httpClient = new HttpClient())
            {
                var listRow = AddRow(OperationType.GetFileList, null);
                List<(string Hash, string RelativePath)> outdated;
                try
                {
                    // One line a file: "<sha1> <relative path>", the path with / separators.
                    var lines = (await httpClient.GetStringAsync(new Uri(baseUri, "filelist")))
                        .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    outdated = lines
                        .Select(line => (Hash: line.Substring(0, line.IndexOf(' ')), RelativePath: line.Substring(line.IndexOf(' ') + 1)))
                        .Where(file => LocalSha1(ProgramPath + file.RelativePath.Replace('/', '\\')) != file.Hash)
                        .ToList();
                    SetRow(listRow, OperationStatus.Finished, $"{lines.Length} files, {outdated.Count} to update");
                }
                catch (Exception ex)
                {
                    SetRow(listRow, OperationStatus.Error, ex.GetBaseException().Message);
                    return false;
                }

                bool succeeded = true;
                bool staged = false;
                foreach (var file in outdated)
                {
                    var row = AddRow(OperationType.DownloadFile, file.RelativePath);
                    try
                    {
                        var url = new Uri(baseUri, string.Join("/", file.RelativePath.Split('/').Select(Uri.EscapeDataString)));
                        byte[] data = await httpClient.GetByteArrayAsync(url);
                        if (Sha1(data) != file.Hash)
                            throw new InvalidDataException($"{file.RelativePath}: SHA-1 mismatch");

                        string relativePath = file.RelativePath.Replace('/', '\\');
                        try
                        {
                            WriteFile(ProgramPath + relativePath, data);
                            SetRow(row, OperationStatus.Finished, file.RelativePath);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            // In use (a running program or its DLLs): UpdateScript.bat copies it in
                            // place once AldeRix has ended.
                            WriteFile(ProgramPath + @"Update\" + relativePath, data);
                            staged = true;
                            SetRow(row, OperationStatus.Finished, $"{file.RelativePath} (in use, applied at next start)");
                        }
                    }
                    catch (Exception ex)
                    {
                        SetRow(row, OperationStatus.Error, ex.GetBaseException().Message);
                        succeeded = false;
                    }
                }

                if (staged)
                {
                    var scriptRow = AddRow(OperationType.WriteScript, "UpdateScript.bat");
                    try
                    {
                        File.WriteAllText(ProgramPath + "UpdateScript.bat", UpdateScript);
                        SetRow(scriptRow, OperationStatus.Finished, "UpdateScript.bat");
                    }
                    catch (Exception ex)
                    {
                        SetRow(scriptRow, OperationStatus.Error, ex.GetBaseException().Message);
                        succeeded = false;
                    }
                }
                return succeeded;
            }
        }

        private static void WriteFile(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        /// <summary>
        /// Null for a missing file. Shared read lets it hash files the running programs hold open.
        /// </summary>
        private static string LocalSha1(string path)
        {
            if (!File.Exists(path)) return null;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sha1 = SHA1.Create())
            {
                return ToHex(sha1.ComputeHash(stream));
            }
        }

        private static string Sha1(byte[] data)
        {
            using (var sha1 = SHA1.Create())
            {
                return ToHex(sha1.ComputeHash(data));
            }
        }

        private static string ToHex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        private UpdateItemInfo AddRow(OperationType type, string details)
        {
            var row = new UpdateItemInfo { Type = type, Status = OperationStatus.Processing, Details = details };
            Dispatcher.Invoke(() => Items.Add(row));
            return row;
        }

        private void SetRow(UpdateItemInfo row, OperationStatus status, string details)
        {
            Dispatcher.Invoke(() =>
            {
                row.Details = details;
                row.Status = status;
            });
        }
    }
}
