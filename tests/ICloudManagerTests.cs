/*
 * Drives ICloudManager end to end over the sample cloud folder. Each test signs in and lists, then
 * downloads, classifies or decrypts, and waits on the engine's finish codes through
 * Callbacks.Result. Callbacks queues every finish code and ignores progress, so each Result call
 * takes exactly one code in arrival order. The tests share the ICloudManager singleton, but each
 * test gets its own temp folder named by a new GUID. The constructor points the engine at the
 * sample data through an environment variable before any test body runs.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DraveBex.DraveBexPipe;
using Xunit;

namespace DraveBex.iCloudProcess.Tests
{
	/// <summary>
	/// Takes the engine's callbacks; Result waits for the next finish code.
	/// </summary>
	public class Callbacks : ILoginDelegate, IGetBackupInfoDelegate, IDownloadDelegate, ICompositeFileDelegate, IDecryptionFilsDelegate
	{
		/// <summary>
		/// BlockingCollection is thread-safe, so codes can be added from engine threads while the
		/// test thread waits.
		/// </summary>
		private BlockingCollection<int> results = new BlockingCollection<int>();
		public void LoginFinished(int errorCode) { results.Add(errorCode); }
		public void GetBackupInfoFinished(int errorCode) { results.Add(errorCode); }
		public void DownloadProgress(int finishedCount, int totalCount) { }
		public void DownloadFinished(int errorCode) { results.Add(errorCode); }
		public void CompositeFileProgress(int finishedCount, int totalCount) { }
		public void CompositeFileFinished(int errorCode) { results.Add(errorCode); }
		public void DecryptionFilsProgress(int finishedCount, int totalCount) { }
		public void DecryptionFilsFinished(int errorCode) { results.Add(errorCode); }

		/// <summary>
		/// Waits up to 10000 ms for the next code and fails the test if none arrives.
		/// </summary>
		public int Result()
		{
			int errorCode;
			Assert.True(results.TryTake(out errorCode, 10000), "the engine did not call back");
			return errorCode;
		}
	}

	/// <summary>
	/// The jobs through ICloudManager and the stand-in engine, over the sample cloud in stubs/cloud.
	/// </summary>
	public class ICloudManagerTests
	{
		/// <summary>
		/// The UDID of the first device in the sample account, which the download folders are named
		/// after.
		/// </summary>
		private const string PhoneUDID = "3f2a9c01d4e5b6a7c8d9e0f1a2b3c4d5e6f7a8b9";
		private ICloudManager icloudMgr = ICloudManager.Instance;
		private Callbacks callbacks = new Callbacks();
		/// <summary>
		/// xUnit builds a new class instance for each test, so each test writes into a fresh, not
		/// yet existing folder.
		/// </summary>
		private string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public ICloudManagerTests()
		{
			// The sample folder is found four levels above the test output directory.
			Environment.SetEnvironmentVariable("ICLOUD_STUB_DIR", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/cloud"));
		}

		/// <summary>
		/// Returns paths relative to dir by cutting off dir and the separator after it, sorted
		/// ordinally so the expected arrays have a fixed order.
		/// </summary>
		private static string[] Files(string dir)
		{
			return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
		}

		private int SignIn(string userID, string pwd, string verifyCode)
		{
			// Passing null or "" as the code decides whether the two-step check applies, as
			// SignInChecksPasswordAndTwoStepCode shows.
			Assert.True(icloudMgr.SetLoginDelegate(callbacks, userID, pwd, verifyCode));
			return callbacks.Result();
		}

		private int List()
		{
			Assert.True(icloudMgr.SetGetBackupInfoDelegate(callbacks) && icloudMgr.StartGetBackupInfo());
			return callbacks.Result();
		}

		/// <summary>
		/// Always signs in and lists first, ignoring those codes, then downloads device 0, backup
		/// 0. skip is always added, while only is added only when it is not null.
		/// </summary>
		private void StartDownload(iCloudBackupContentTypes types, string skip, string only)
		{
			SignIn("anna@example.com", "secret", null);
			List();
			icloudMgr.SetSystemFilesSaveFolderPath(Path.Combine(folder, "SystemFiles"));
			icloudMgr.SetDownloadFolderToPath(folder);
			Assert.True(icloudMgr.SetDownloadDelegate(callbacks));
			icloudMgr.AddFilterSetting((int)types);
			icloudMgr.ClearAllBlackList();
			icloudMgr.AddBlackListFile(skip);
			icloudMgr.ClearAllWhiteList();
			if (only != null)
				icloudMgr.AddWhiteListFile(only);
			Assert.True(icloudMgr.SelectBackupFile(0, 0) && icloudMgr.StartDownload());
		}

		[Fact]
		public void StartLogsWithTimeAndObtainsEveryInterface()
		{
			// Calls the private static Program.InitialLog through reflection, then closes Trace so
			// the line is flushed to the log file before it is read.
			typeof(Program).GetMethod("InitialLog", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			Trace.WriteLine("start " + folder);
			Trace.Close();
			string line = File.ReadAllLines(Path.Combine(icloudMgr.AppDataFolder, "iCloudProcess.log")).Last();
			Assert.EndsWith(" start " + folder, line);
			// Subtracting 7, the length of " start ", leaves only the line's prefix, which must
			// parse as a DateTime.
			DateTime.Parse(line.Substring(0, line.Length - folder.Length - 7));
			// Every private interface-typed field of the manager must be set after start, except
			// iFilterDownloadFiles.
			foreach (FieldInfo field in typeof(ICloudManager).GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
				if (field.FieldType.IsInterface && field.Name != "iFilterDownloadFiles")
					Assert.NotNull(field.GetValue(icloudMgr));
			Assert.True(File.Exists(Path.Combine(icloudMgr.AppDataFolder, "icloud.log")));
		}

		private class CountedDispose : DisposableObject
		{
			public int Count;
			public bool IsDisposed { get { return Disposed; } }
			/// <summary>
			/// Counts each call that reaches Dispose(bool), so the test can see whether a second
			/// Dispose repeats the cleanup.
			/// </summary>
			internal override void Dispose(bool disposing) { Count++; }
		}

		[Fact]
		public void DisposeCleansUpOnceAndIsThenDisposed()
		{
			CountedDispose counted = new CountedDispose();
			counted.Dispose();
			counted.Dispose();
			Assert.Equal(1, counted.Count);
			Assert.True(counted.IsDisposed);
		}

		[Fact]
		public void SignInChecksPasswordAndTwoStepCode()
		{
			Assert.Equal(0, SignIn("anna@example.com", "secret", null));
			Assert.Equal(ICloudManager.USERID_OR_PSW_ERROR, SignIn("anna@example.com", "wrong", null));
			// An empty code for a two-step account gives PROTECTED_WITH_TWO_STEP_VERIFICATION, and
			// the same account with a code then succeeds.
			Assert.Equal(ICloudManager.PROTECTED_WITH_TWO_STEP_VERIFICATION, SignIn("ben@example.com", "hunter2", ""));
			Assert.Equal(0, SignIn("ben@example.com", "hunter2", "123456"));
		}

		[Fact]
		public void ListingGivesEveryDeviceWithItsBackupsSizedFromTheFiles()
		{
			SignIn("anna@example.com", "secret", null);
			Assert.Equal(0, List());
			Assert.True(icloudMgr.GetDeviceAndBackupInfos());
			Assert.Equal(new[] { PhoneUDID, "9b8a7f6e5d4c3b2a1f0e9d8c7b6a5f4e3d2c1b0a" }, icloudMgr.DeviceInfos.Select(d => d.udid));
			ICloudBackupDeviceInfo phone = icloudMgr.DeviceInfos[0];
			Assert.Equal("iPhone 8", phone.deviceType);
			Assert.Equal(1, phone.backupCnt);
			// The device's total of 71 equals its single backup's size, which comes from the
			// sample files.
			Assert.Equal(71, phone.totalSize);
			DeviceBackupInfo backup = icloudMgr.DeviceBackupInfos[0][0];
			Assert.Equal("2019-12-01", backup.backupID);
			Assert.Equal(71, backup.backupSize);
			Assert.True(backup.backupComplete);
			Assert.False(icloudMgr.DeviceBackupInfos[1][0].backupComplete);
		}

		[Fact]
		public void ListingAnAccountWithoutBackupsGivesNoBackUpFiles()
		{
			SignIn("ben@example.com", "hunter2", "123456");
			Assert.Equal(ICloudManager.NO_BACK_UP_FILES, List());
			Assert.False(icloudMgr.GetDeviceAndBackupInfos());
		}

		[Fact]
		public void DownloadCopiesTheCheckedTypesAndNamesAndTheSystemFiles()
		{
			StartDownload(iCloudBackupContentTypes.PICTURE | iCloudBackupContentTypes.AUDIO, "IMG_0002.png", null);
			Assert.Equal(0, callbacks.Result());
			Assert.Equal(new[] { "1/IMG_0001.jpg", "17/song.m4a" }, Files(Path.Combine(folder, PhoneUDID, "2019-12-01")));
			Assert.Equal(new[] { "Manifest.plist" }, Files(Path.Combine(folder, "SystemFiles")));

			// A fresh folder is used so the first download's files do not count; with types 0, the
			// white list alone keeps only the .mov file.
			folder += "-only";
			StartDownload(0, "", "*.mov");
			Assert.Equal(0, callbacks.Result());
			Assert.Equal(new[] { "2/MOV_0001.mov" }, Files(Path.Combine(folder, PhoneUDID, "2019-12-01")));
		}

		[Fact]
		public void DownloadPausesResumesStopsAndReportsAnUnwritableFolder()
		{
			StartDownload(0, "", null);
			Assert.True(icloudMgr.PauseDownload());
			Thread.Sleep(300);
			// While paused, the file count must stay the same and be below the full 6; after
			// Resume it must reach 6.
			int pausedAt = Files(folder).Length;
			Thread.Sleep(500);
			Assert.Equal(pausedAt, Files(folder).Length);
			Assert.True(pausedAt < 6);
			Assert.True(icloudMgr.ResumeDownload());
			Assert.Equal(0, callbacks.Result());
			Assert.Equal(6, Files(folder).Length);

			StartDownload(0, "", null);
			Assert.True(icloudMgr.StopDownload());
			Assert.Equal(ICloudManager.URSER_STOP, callbacks.Result());

			// The path sits under a file made by GetTempFileName, so the engine cannot create the
			// folder and reports FOLDER_NO_RIGHT_TO_WRITE.
			folder = Path.Combine(Path.GetTempFileName(), "backup");
			StartDownload(0, "", null);
			Assert.Equal(ICloudManager.FOLDER_NO_RIGHT_TO_WRITE, callbacks.Result());
		}

		[Fact]
		public void ClassifySortsTheDownloadedFilesByTheirPatterns()
		{
			StartDownload(0, "", null);
			callbacks.Result();
			icloudMgr.AddClassifyFileType("PICTURE|AUDIO", folder, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iCloudWhiteFileList"));
			icloudMgr.SetCompositeDeviceUDID(PhoneUDID);
			icloudMgr.SetCompositeTaskFolderPath(folder);
			icloudMgr.SetCompositeSaveFolderPath(Path.Combine(folder, "FileTypeList"));
			Assert.True(icloudMgr.SetCompositeFileDelegate(callbacks) && icloudMgr.StartCompositeFile());
			Assert.Equal(0, callbacks.Result());
			// Files of the requested types go into type subfolders, and the assertion expects the
			// other downloaded files at the top level.
			Assert.Equal(new[] { "AUDIO/song.m4a", "MOV_0001.mov", "PICTURE/IMG_0001.jpg", "PICTURE/IMG_0002.png", "sms.db" }, Files(Path.Combine(folder, "FileTypeList")));
		}

		[Fact]
		public void DecryptWritesTheSourceFilesIntoTheSaveFolder()
		{
			StartDownload(0, "", null);
			callbacks.Result();
			Assert.True(icloudMgr.SetDecryptionFilsDelegate(callbacks) && icloudMgr.StartDecryptionFils(Path.Combine(folder, PhoneUDID), Path.Combine(folder, "Decrypted")));
			Assert.Equal(0, callbacks.Result());
			// The decrypted tree must have exactly the same relative file list as the downloaded
			// device folder.
			Assert.Equal(Files(Path.Combine(folder, PhoneUDID)), Files(Path.Combine(folder, "Decrypted")));
		}
	}
}
