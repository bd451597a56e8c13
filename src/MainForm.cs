/*
 * Wires a WinForms window to the ICloudManager singleton and chains its stages. The sign-in button
 * starts a login; a successful LoginFinished starts the backup listing; a successful
 * GetBackupInfoFinished fills the list view with rows tagged by device and backup index. The
 * Download, Classify and Decrypt buttons read the picked row, the checked content types and the
 * folder fields, configure the manager and start their job. The task field records which job is
 * running, so Pause, Resume and Stop reach the matching manager call. All five callback interfaces
 * go through BeginInvoke, so controls are only changed on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DraveBex.DraveBexPipe;

namespace DraveBex.iCloudProcess
{
	/// <summary>
	/// The main window: signs in, lists the account's devices and backups, and downloads, classifies and
	/// decrypts the chosen backup through ICloudManager. The engine calls back on its own threads, so each
	/// callback is handed to the UI thread.
	/// </summary>
	public class MainForm : Form, ILoginDelegate, IGetBackupInfoDelegate, IDownloadDelegate, ICompositeFileDelegate, IDecryptionFilsDelegate
	{
		/// <summary>
		/// This is the same shared instance the tests use, so any setting it holds carries over
		/// from one job to the next.
		/// </summary>
		private ICloudManager icloudMgr = ICloudManager.Instance;
		private TextBox appleID, password, verifyCode, folder, skipFiles, onlyFiles;
		private ListView backups;
		private CheckedListBox contentTypes;
		private ProgressBar progress;
		private Label status;
		/// <summary>
		/// The task Pause, Resume and Stop act on: "list", "download", "classify", "decrypt" or null.
		/// </summary>
		private string task;

		/// <summary>
		/// Lays out every control at fixed pixel positions through Add and hooks up the button
		/// handlers.
		/// </summary>
		public MainForm()
		{
			Text = "iCloudProcess";
			ClientSize = new System.Drawing.Size(900, 480);
			Add(new Label { Text = "Apple ID" }, 10, 12, 60, 20);
			appleID = Add(new TextBox(), 75, 10, 190, 20);
			Add(new Label { Text = "Password" }, 275, 12, 60, 20);
			password = Add(new TextBox { PasswordChar = '*' }, 340, 10, 130, 20);
			Add(new Label { Text = "Code" }, 480, 12, 40, 20);
			verifyCode = Add(new TextBox(), 525, 10, 90, 20);
			Add(new Button { Text = "Sign in" }, 625, 8, 90, 24).Click += SignIn;
			backups = Add(new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false }, 10, 45, 880, 200);
			// The eleven headers must match ListBackups: the first five are the device fields and
			// the last six are the backup fields, in the same order.
			foreach (string column in new string[] { "Device type", "Colour", "UDID", "Total size", "Last backup", "Backup ID", "Device name", "Version", "Time", "Size", "Complete" })
				backups.Columns.Add(column, 80);
			contentTypes = Add(new CheckedListBox { CheckOnClick = true }, 10, 255, 200, 215);
			// The items are boxed enum values. Download casts them back to flags, and Classify
			// uses their names, such as "PICTURE".
			contentTypes.Items.AddRange(Enum.GetValues(typeof(iCloudBackupContentTypes)).Cast<object>().ToArray());
			Add(new Label { Text = "Folder" }, 220, 258, 75, 20);
			// The default download folder is a subfolder of the user's Personal folder.
			folder = Add(new TextBox { Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "iCloudBackup") }, 300, 255, 500, 20);
			Add(new Label { Text = "Skip files" }, 220, 288, 75, 20);
			skipFiles = Add(new TextBox(), 300, 285, 500, 20);
			Add(new Label { Text = "Only files" }, 220, 318, 75, 20);
			onlyFiles = Add(new TextBox(), 300, 315, 500, 20);
			Add(new Button { Text = "Download" }, 220, 350, 90, 26).Click += Download;
			Add(new Button { Text = "Classify" }, 315, 350, 90, 26).Click += Classify;
			Add(new Button { Text = "Decrypt" }, 410, 350, 90, 26).Click += Decrypt;
			// Act chooses among the three manager calls according to task, so a click does nothing
			// while no job or only the listing is running.
			Add(new Button { Text = "Pause" }, 505, 350, 90, 26).Click += (s, e) => Act("paused", icloudMgr.PauseDownload, icloudMgr.PauseCompositeFile, icloudMgr.PauseDecryptionFils);
			Add(new Button { Text = "Resume" }, 600, 350, 90, 26).Click += (s, e) => Act("resumed", icloudMgr.ResumeDownload, icloudMgr.ResumeCompositeFile, icloudMgr.ResumeDecryptionFils);
			Add(new Button { Text = "Stop" }, 695, 350, 90, 26).Click += Stop;
			progress = Add(new ProgressBar(), 220, 390, 670, 20);
			status = Add(new Label(), 220, 420, 670, 40);
		}

		/// <summary>
		/// Returns the control with its own type so the constructor can keep a typed reference or
		/// chain an event onto it.
		/// </summary>
		private T Add<T>(T control, int x, int y, int width, int height) where T : Control
		{
			control.SetBounds(x, y, width, height);
			Controls.Add(control);
			return control;
		}

		/// <summary>
		/// Writes the text to the status label and also to Trace. It touches a control, so it must
		/// run on the UI thread.
		/// </summary>
		private void ShowStatus(string text)
		{
			status.Text = text;
			Trace.WriteLine("MainForm: " + text);
		}

		/// <summary>
		/// Maps the engine's finish codes to short texts. Any unknown code is shown as its number,
		/// for example "error 42".
		/// </summary>
		private static string Describe(int errorCode)
		{
			switch (errorCode)
			{
				case 0: return "done";
				case ICloudManager.NO_BACK_UP_FILES: return "no backup files";
				case ICloudManager.URL_REQUEST_TIME_OUT: return "the request timed out";
				case ICloudManager.URL_NETWORK_PROBLEM: return "network problem";
				case ICloudManager.FOLDER_NO_RIGHT_TO_WRITE: return "the folder cannot be written";
				case ICloudManager.FOLDER_PATH_TOO_DEEP: return "the folder path is too deep";
				case ICloudManager.URSER_STOP: return "stopped by the user";
				case ICloudManager.USERID_OR_PSW_ERROR: return "wrong Apple ID or password";
				case ICloudManager.DATA_NOT_COMPLETE: return "the data is not complete";
				case ICloudManager.ALL_FILE_DOWNLOAD_FAIL: return "all files failed";
				case ICloudManager.PARTIAL_FILE_DOWNLOAD_FAIL: return "some files failed";
				case ICloudManager.PROTECTED_WITH_TWO_STEP_VERIFICATION: return "two-step verification is on: enter the code";
				default: return "error " + errorCode;
			}
		}

		#region sign in and backup list
		/// <summary>
		/// The list is cleared here because ListBackups only appends. The bool result only says
		/// whether sign-in started; the outcome comes later in LoginFinished.
		/// </summary>
		private void SignIn(object sender, EventArgs e)
		{
			backups.Items.Clear();
			ShowStatus(icloudMgr.SetLoginDelegate(this, appleID.Text, password.Text, verifyCode.Text) ? "Signing in..." : "Sign in could not start");
		}

		public void LoginFinished(int errorCode)
		{
			// The engine calls this method on its own thread, so BeginInvoke queues the work onto
			// the UI thread without waiting for it.
			BeginInvoke(new Action(() =>
			{
				ShowStatus("Sign in: " + Describe(errorCode));
				// Thanks to && short-circuiting, task becomes "list" only when the delegate was
				// set and the listing really started, so Stop can cancel it.
				if (errorCode == 0 && icloudMgr.SetGetBackupInfoDelegate(this) && icloudMgr.StartGetBackupInfo())
					task = "list";
			}));
		}

		public void GetBackupInfoFinished(int errorCode)
		{
			BeginInvoke(new Action(() =>
			{
				// task is cleared for every code, because the listing is over whether it succeeded
				// or not.
				task = null;
				ShowStatus("Backup list: " + Describe(errorCode));
				// GetDeviceAndBackupInfos fills DeviceInfos and DeviceBackupInfos. The tests show
				// it returns false for an account without backups, so no rows are added.
				if (errorCode == 0 && icloudMgr.GetDeviceAndBackupInfos())
					ListBackups();
			}));
		}

		/// <summary>
		/// Builds one row per backup, tagged {device, backup}. For example, device 0 with two
		/// backups gives rows tagged {0,0} and {0,1}. A device with no backups gets one untagged
		/// five-column row, which ChosenBackup rejects.
		/// </summary>
		private void ListBackups()
		{
			for (int d = 0; d < icloudMgr.DeviceInfos.Count; d++)
			{
				ICloudBackupDeviceInfo device = icloudMgr.DeviceInfos[d];
				string[] deviceColumns = { device.deviceType, device.deviceColor, device.udid, device.totalSize.ToString(), device.lastBackupTime };
				// Guards against a backup list shorter than the device list by treating the
				// missing entry as empty.
				List<DeviceBackupInfo> deviceBackups = d < icloudMgr.DeviceBackupInfos.Count ? icloudMgr.DeviceBackupInfos[d] : new List<DeviceBackupInfo>();
				if (deviceBackups.Count == 0)
					backups.Items.Add(new ListViewItem(deviceColumns));
				for (int b = 0; b < deviceBackups.Count; b++)
				{
					DeviceBackupInfo backup = deviceBackups[b];
					ListViewItem item = new ListViewItem(deviceColumns.Concat(new string[] { backup.backupID, backup.deviceName, backup.systemVersion, backup.backupTime, backup.backupSize.ToString(), backup.backupComplete ? "yes" : "no" }).ToArray());
					item.Tag = new int[] { d, b };
					backups.Items.Add(item);
				}
			}
		}

		/// <summary>
		/// The device and backup indices of the picked backup, or null.
		/// </summary>
		private int[] ChosenBackup()
		{
			// Device-only rows have no Tag, so the as cast gives null for them as well as when
			// nothing is selected.
			int[] chosen = backups.SelectedItems.Count > 0 ? backups.SelectedItems[0].Tag as int[] : null;
			if (chosen == null)
				ShowStatus("Pick a backup first");
			return chosen;
		}
		#endregion

		#region download, classify, decrypt
		private void Download(object sender, EventArgs e)
		{
			int[] chosen = ChosenBackup();
			if (chosen == null)
				return;
			// ORs the checked flags together. PICTURE (1024) with AUDIO (32768) gives 33792, and
			// nothing checked gives 0, which the tests use to download every file.
			int types = 0;
			foreach (iCloudBackupContentTypes type in contentTypes.CheckedItems)
				types |= (int)type;
			icloudMgr.SetSystemFilesSaveFolderPath(Path.Combine(folder.Text, "SystemFiles"));
			icloudMgr.SetDownloadFolderToPath(folder.Text);
			icloudMgr.SetDownloadDelegate(this);
			icloudMgr.AddFilterSetting(types);
			// Each list is cleared before refilling so names from an earlier download do not carry
			// over.
			icloudMgr.ClearAllBlackList();
			// Names are separated by '|' and trimmed, so "a.jpg | b.png" adds "a.jpg" and "b.png";
			// blank text adds nothing.
			foreach (string name in skipFiles.Text.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
				icloudMgr.AddBlackListFile(name.Trim());
			icloudMgr.ClearAllWhiteList();
			foreach (string name in onlyFiles.Text.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
				icloudMgr.AddWhiteListFile(name.Trim());
			// && short-circuits, so StartDownload is not called when SelectBackupFile fails, and
			// Started then reports "could not start".
			Started("download", icloudMgr.SelectBackupFile(chosen[0], chosen[1]) && icloudMgr.StartDownload());
		}

		private void Classify(object sender, EventArgs e)
		{
			int[] chosen = ChosenBackup();
			if (chosen == null)
				return;
			string whiteFileListPath = Path.Combine(Application.StartupPath, "iCloudWhiteFileList");
			// Passes the checked type names joined with '|', for example "PICTURE|AUDIO", the same
			// form the tests use.
			icloudMgr.AddClassifyFileType(string.Join("|", contentTypes.CheckedItems.Cast<object>()), folder.Text, whiteFileListPath);
			// The UDID comes from the picked row's device index.
			icloudMgr.SetCompositeDeviceUDID(icloudMgr.DeviceInfos[chosen[0]].udid);
			icloudMgr.SetCompositeTaskFolderPath(folder.Text);
			icloudMgr.SetCompositeSaveFolderPath(Path.Combine(folder.Text, "FileTypeList"));
			icloudMgr.SetCompositeFileDelegate(this);
			Started("classify", icloudMgr.StartCompositeFile());
		}

		private void Decrypt(object sender, EventArgs e)
		{
			int[] chosen = ChosenBackup();
			if (chosen == null)
				return;
			icloudMgr.SetDecryptionFilsDelegate(this);
			// The source is the device's folder under the download folder, which the tests show
			// holds one subfolder per backup ID.
			Started("decrypt", icloudMgr.StartDecryptionFils(Path.Combine(folder.Text, icloudMgr.DeviceInfos[chosen[0]].udid), Path.Combine(folder.Text, "Decrypted")));
		}

		/// <summary>
		/// Sets or clears task and resets the progress bar, so a job that failed to start leaves
		/// nothing for Pause, Resume or Stop to act on.
		/// </summary>
		private void Started(string name, bool started)
		{
			task = started ? name : null;
			progress.Value = 0;
			ShowStatus(name + (started ? " started" : " could not start"));
		}

		private void Act(string done, Func<bool> download, Func<bool> classify, Func<bool> decrypt)
		{
			// When task is null or "list", action is null and the click is ignored.
			Func<bool> action = task == "download" ? download : task == "classify" ? classify : task == "decrypt" ? decrypt : null;
			if (action != null && action())
				ShowStatus(task + " " + done);
		}

		/// <summary>
		/// A listing is cancelled directly; task stays "list" until GetBackupInfoFinished clears
		/// it.
		/// </summary>
		private void Stop(object sender, EventArgs e)
		{
			if (task == "list")
				icloudMgr.CancelGetBackupInfo();
			else
				Act("stopping", icloudMgr.StopDownload, icloudMgr.StopCompositeFile, icloudMgr.StopDecryptionFils);
		}

		private void ShowProgress(string name, int finishedCount, int totalCount)
		{
			BeginInvoke(new Action(() =>
			{
				// Maximum is at least 1 and Value is clamped to it, because ProgressBar throws
				// when Value exceeds Maximum. For example, 5 of 0 gives Maximum 1 and Value 1.
				progress.Maximum = Math.Max(totalCount, 1);
				progress.Value = Math.Min(finishedCount, progress.Maximum);
				ShowStatus(string.Format("{0}: {1} of {2} files", name, finishedCount, totalCount));
			}));
		}

		private void ShowFinished(string name, int errorCode)
		{
			BeginInvoke(new Action(() =>
			{
				// task is cleared only when the finishing job is the current one, so a late finish
				// from an earlier job does not clear a newer job's task.
				if (task == name)
					task = null;
				ShowStatus(name + ": " + Describe(errorCode));
			}));
		}

		/// <summary>
		/// Each engine callback forwards to the shared helpers with its job name, which must match
		/// the strings stored in task.
		/// </summary>
		public void DownloadProgress(int finishedCount, int totalCount) { ShowProgress("download", finishedCount, totalCount); }
		public void DownloadFinished(int errorCode) { ShowFinished("download", errorCode); }
		public void CompositeFileProgress(int finishedCount, int totalCount) { ShowProgress("classify", finishedCount, totalCount); }
		public void CompositeFileFinished(int errorCode) { ShowFinished("classify", errorCode); }
		public void DecryptionFilsProgress(int finishedCount, int totalCount) { ShowProgress("decrypt", finishedCount, totalCount); }
		public void DecryptionFilsFinished(int errorCode) { ShowFinished("decrypt", errorCode); }
		#endregion
	}
}
