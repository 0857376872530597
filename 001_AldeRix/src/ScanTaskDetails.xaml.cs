/*
 * Shows the live details of one scan, picked from ScanTask.ScanLists by its GUID, and lets the
 * user act on the threats it found. A background thread started by SetMainPageDelegate polls the
 * shared scan entry every half second. Each poll copies the entry's fields into a local ScanInfo
 * that the labels bind to, and appends new threats to the list's collection. The buttons act on
 * the selected threats and set each one's ItemState: 1 for resolved, 2 for trusted, 3 for failed.
 * Pressing Back, or the scan leaving ScanLists, stops the thread and calls the main page delegate.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.SharpZipLib.Zip;

namespace AldeRix
{
	public partial class ScanTaskDetails
	{
		private Action _mainPageDelegate;
		/// <summary>
		/// Local copy of the shared scan entry that the labels bind to; UpdateInfo refreshes it on
		/// each poll.
		/// </summary>
		private readonly ScanInfo _thisScan;
		private readonly string _thisScanGuid;
		/// <summary>
		/// Threats shown in ThreatLst; it only grows, by appending the scan's ThreatList entries
		/// beyond those already copied.
		/// </summary>
		readonly ObservableCollection<ItemScanInfo> _threatSource = new ObservableCollection<ItemScanInfo>();
		private readonly Thread UpdateThread;

		public ScanTaskDetails(string ScanGuid)
		{
			// A null GUID or a null lookup returns before InitializeComponent, so no controls are
			// set up and no update thread is created.
			if (ScanGuid == null)
			{
				return;
			}

			var find = ScanTask.ScanLists[ScanGuid];
			if (find == null)
			{
				return;
			}

			_thisScanGuid = ScanGuid;
			_thisScan = new ScanInfo();
			InitializeComponent();
			ScanTypeImg.Source = find.ScanTypeImage;
			ScanType.DataContext = _thisScan;
			LbState.DataContext = _thisScan;
			ThreatLst.ItemsSource = _threatSource;
			ScanProgress.DataContext = _thisScan;
			LbProgress.DataContext = _thisScan;
			LbCurrentScan.DataContext = _thisScan;
			LbFileCount.DataContext = _thisScan;

			// Created here but not started; SetMainPageDelegate starts it.
			UpdateThread = new Thread(UpdateInfo);
		}

		public void SetMainPageDelegate(Action t)
		{
			_mainPageDelegate = t;
			// Because the thread starts here, call this once per instance; calling Start a second
			// time on the same Thread throws.
			UpdateThread.Start();
		}

		private void BtnBack_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Any exception from Abort is swallowed, so the page still navigates back.
				UpdateThread.Abort();
			}
			catch { }
			_mainPageDelegate?.Invoke();
		}

		/// <summary>
		/// Polling loop run on UpdateThread. Each round does its work inside Dispatcher.Invoke
		/// because it touches controls and the bound collection, then sleeps for 500 ms. last
		/// counts the threats already copied, so only new ones are appended.
		/// </summary>
		private void UpdateInfo()
		{
			var cnt = 0;
			var last = 0;
			// how many rounds a refresh will happen, 
			// refresh means reset item status for UI elements
			var refreshCount = 0;

			// noinspection InfiniteLoopStatement
			while (true)
			{
				Dispatcher.Invoke(() =>
				{
					//get map and find thisInfo
					if (!ScanTask.ScanLists.ContainsKey(_thisScanGuid))
					{
						// remove this scan, then stop update
						try
						{
							UpdateThread.Abort();
						}
						catch { }
						_mainPageDelegate?.Invoke();
						return;
					}
					var info = ScanTask.ScanLists[_thisScanGuid];
					if (info == null)
					{
						// remove this scan, then stop update
						try
						{
							UpdateThread.Abort();
						}
						catch { }
						_mainPageDelegate?.Invoke();
						return;
					}

					//update ThisScanInfo
					_thisScan.ScanGuid = _thisScanGuid;
					_thisScan.ScanProgressState = info.ScanProgressState;
					_thisScan.ScanSummary = info.ScanSummary;
					_thisScan.Type = info.Type;
					_thisScan.CurrentFile = info.CurrentFile;
					_thisScan.Progress = info.Progress;
					_thisScan.FileCount = info.FileCount;

					cnt = info.ThreatList.Count;

					// While ScanProgressState is 1, the end time is moved to now, so the elapsed
					// time keeps growing; in other states the stored end time is kept.
					if (info.ScanProgressState == 1)
					{
						info.EndTime = DateTime.Now;
					}

					var span = info.EndTime - info.StartTime;
					if (span < new TimeSpan(0))
					{
						span = new TimeSpan(0);
					}

					// Hours come from TotalHours so they don't wrap at a day: 26 h 5 min 3 s shows
					// as 26:05:03.
					LbTimeCost.Content = $"{(int)span.TotalHours:D2}:{span.Minutes:D2}:{span.Seconds:D2}";
					LbThreatFound.Content = cnt;
					// States 1 and 2 (resolved or trusted) count as solved; failed items in state
					// 3 do not.
					LbThreatSolved.Content = info.ThreatList.Count(
						i => i.ItemState >= 1 && i.ItemState <= 2);
					// Every tenth round, about every 5 seconds, the list is redrawn so changed
					// ItemState values become visible.
					if (refreshCount % 10 == 0)
					{
						ThreatLst.Items.Refresh();
					}

					// refresh dynamic list, which by default, is an ObservableCollection
					for (var i = last; i < cnt; i++)
					{
						// Example: with last at 3 and cnt at 5, indices 3 and 4 are appended and
						// last becomes 5.
						_threatSource.Add(info.ThreatList[i]);
					}
					last = cnt;
				});
				refreshCount += 1;

				Thread.Sleep(500);
			}
			// ReSharper disable once FunctionNeverReturns
		}

		private void BtnRemove_Click(object sender, RoutedEventArgs e)
		{
			// Only removes the scan from the shared list; the polling thread then finds the GUID
			// missing and returns to the main page.
			ScanTask.RemoveScan(_thisScanGuid);
		}

		private void BtnSolve_Click(object sender, RoutedEventArgs e)
		{
			// now only file item can be quarantined
			if (!ScanTask.ScanLists.ContainsKey(_thisScanGuid))
			{
				return;
			}

			// process every one selected
			foreach (var item in ThreatLst.SelectedItems)
			{
				if (!(item is ItemScanInfo info))
				{
					continue;
				}

				if (info.ItemState >= 1 && info.ItemState <= 3) // already been resolved
				{
					continue;
				}

				// Only file items are handled; items of other types are left unchanged.
				switch (info.ItemType)
				{
					case ITEMTYPE.ITEM_FILE:
						// When the scan's backup flag is 1, the file is quarantined into
						// Quarantine.QuarantineDir; otherwise it is deleted. Success gives state 1
						// and failure state 3, and a log event is queued when logging is 1.
						if (ScanTask.ScanLists[_thisScanGuid].Scan_BackupBeforeResolve == 1)
						{
							info.ItemState = Quarantine.Isolate(info.ItemPath, info.ScanResult, Quarantine.QuarantineDir)
								? 1
								: 3;
							if (ScanTask.ScanLists[_thisScanGuid].Scan_Log == 1)
							{
								LogsHelper.EnqueueNewEventDetailsTask(DateTime.Now, _thisScanGuid, LogEventDetailType.Scan_Solve_Quarantine, info);
							}
						}
						else
						{
							info.ItemState = FileUtil.DeleteFile(info.ItemPath) ? 1 : 3;
							if (ScanTask.ScanLists[_thisScanGuid].Scan_Log == 1)
							{
								LogsHelper.EnqueueNewEventDetailsTask(DateTime.Now, _thisScanGuid, LogEventDetailType.Scan_Solve_Delete, info);
							}
						}
						break;
				}
			}
		}

		private async void BtnTrust_Click(object sender, RoutedEventArgs e)
		{
			if (!ScanTask.ScanLists.ContainsKey(_thisScanGuid))
			{
				return;
			}


			// process every one selected
			foreach (var item in ThreatLst.SelectedItems)
			{
				if (!(item is ItemScanInfo info))
				{
					continue;
				}

				if (info.ItemState >= 1 && info.ItemState <= 3) // already been resolved
				{
					continue;
				}

				// Selected items are awaited one at a time; adding the path to the trust list
				// gives state 2, and failure gives state 3.
				info.ItemState = await TrustList.AddFileTrustListItem(info.ItemPath, null)
					? 2
					: 3;
			}
		}

		private void Btn_LocateFile_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!(sender is Image btn))
			{
				return;
			}

			// The clicked image's Tag holds the item Id, which is matched against the displayed
			// threats.
			var info = (from i in _threatSource where i.Id == btn.Tag.ToString() select i).FirstOrDefault();

			if (info == null)
			{
				return;
			}

			switch (info.ItemType)
			{
				case ITEMTYPE.ITEM_FILE:
					try
					{
						Process.Start("explorer.exe", "/select,\"" + info.ItemPath + "\"");
					}
					catch (Exception)
					{
						// ignored
					}
					break;
			}
		}

		private void BtnPack_Click(object sender, RoutedEventArgs e)
		{
			if (!ScanTask.ScanLists.ContainsKey(_thisScanGuid))
			{
				return;
			}
			var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
			// The archive goes on the desktop and is named from the current time, to the second.
			var filePath = desktop + $"\\PackedFiles_{DateTime.Now:yyyyMMddHHmmss}.zip";
			var failedFiles = new List<string>();
			using (var fs = ZipFile.Create(filePath))
			{
				fs.BeginUpdate();
				foreach (var item in ThreatLst.SelectedItems)
				{
					if (!(item is ItemScanInfo info))
					{
						continue;
					}

					switch (info.ItemType)
					{
						case ITEMTYPE.ITEM_FILE:
							try
							{
								// true stores entry names as Unicode text. Add only queues the file
								// and CommitUpdate reads it, so it is opened here first: a file that
								// is missing or locked is listed and skipped rather than ending the
								// archive.
								File.OpenRead(info.ItemPath).Dispose();
								fs.Add(info.ItemPath, CompressionMethod.Deflated, true);
							}
							catch
							{
								failedFiles.Add(info.ItemPath);
							}
							break;
					}
				}

				// Writes every queued entry into the archive; only files that opened above were
				// queued.
				fs.CommitUpdate();
			}

			// Failed paths are joined one per line. The check also keeps Aggregate away from an
			// empty list, where it would throw.
			if (failedFiles.Any())
			{
				MessageBox.Show(
					App.GetString("ScanTaskDetailsPackFailed") + "\n" + failedFiles.Aggregate((acum, next) => (acum + "\n" + next)),
					App.GetString("Notice"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
			}

			// Explorer opens with the new archive selected, whether or not some files failed.
			Process.Start("explorer.exe", $"/select,\"{filePath}\"");
		}
	}
}
