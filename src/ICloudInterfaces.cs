/*
 * Declares the COM interfaces the managed code uses to drive the native backup engine, and the
 * callback interfaces the engine calls back into. ICloudParseAndDownload is the entry point: its
 * Get methods hand out raw pointers to the login, backup-info, download, classify and decrypt
 * interfaces, and some of those hand out further ones, such as the device list and the filter
 * settings. Each Set...Delegate method takes a raw pointer to an object that implements one of the
 * delegate interfaces below. The engine reports each stage's progress counts and finish code
 * through that object.
 */
using System;
using System.Runtime.InteropServices;

namespace DraveBex.iCloudProcess
{
	// The native engine's COM interfaces, as ICloudManager calls them; the method order is the vtable
	// order. Result codes are 0 for success, else non-zero.

	[ComImport, Guid("FC482112-7225-415C-9B8C-1C4AB045F4D7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ICloudParseAndDownload
	{
		/// <summary>
		/// With PreserveSig the int result comes back as is instead of being turned into an
		/// exception, so every caller has to check it for non-zero.
		/// </summary>
		[PreserveSig] int SetLogFilePath([MarshalAs(UnmanagedType.LPWStr)] string logFilePath);
		/// <summary>
		/// The engine writes a raw interface pointer into ppv, which is why it is passed by ref.
		/// The caller has to turn it into the matching interface before calling anything on it.
		/// </summary>
		[PreserveSig] int GetILogInICloud(ref IntPtr ppv);
		[PreserveSig] int GetIGetBackupInfo(ref IntPtr ppv);
		[PreserveSig] int GetIDownloadBackupFiles(ref IntPtr ppv);
		[PreserveSig] int GetIClassifyCompositeFiles(ref IntPtr ppv);
		[PreserveSig] int GetIDecryptionFils(ref IntPtr ppv);
		[PreserveSig] int SetSystemFilesSaveFolderPath([MarshalAs(UnmanagedType.LPWStr)] string folderPath);
		[PreserveSig] int SetDownloadToFolderPath([MarshalAs(UnmanagedType.LPWStr)] string folderPath);
	}

	[ComImport, Guid("7B8CF9AF-25B6-475F-97BA-88DDA6C5F2E4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ILogInICloud
	{
		[PreserveSig] int SetLoginDelegate(IntPtr pILoginDelegate);
		/// <summary>
		/// In a COM interface each overload takes its own vtable slot in declaration order, so this
		/// two-argument form must stay before the three-argument form that carries the two-step
		/// code.
		/// </summary>
		[PreserveSig] int LoginICloud([MarshalAs(UnmanagedType.LPWStr)] string userID, [MarshalAs(UnmanagedType.LPWStr)] string pwd);
		[PreserveSig] int LoginICloud([MarshalAs(UnmanagedType.LPWStr)] string userID, [MarshalAs(UnmanagedType.LPWStr)] string pwd, [MarshalAs(UnmanagedType.LPWStr)] string verifyCode);
	}

	[ComImport, Guid("B31FB428-0013-4372-8E7E-E04C384C6F62"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IGetBackupInfo
	{
		[PreserveSig] int SetIGetBackupInfoDelegate(IntPtr pIGetBackupInfoDelegate);
		/// <summary>
		/// This only starts the listing. The result arrives later through the delegate set by
		/// SetIGetBackupInfoDelegate, which callers set first.
		/// </summary>
		[PreserveSig] int StartGetBackupInfo();
		[PreserveSig] int CancelGetBackupInfo();
		/// <summary>
		/// Gives the device list that the finished listing produced. Read it only after
		/// GetBackupInfoFinished reported 0.
		/// </summary>
		[PreserveSig] int GetIDeviceBackupInfo(ref IntPtr ppv);
	}

	[ComImport, Guid("B85D4AF3-97C8-4FB1-97CE-F04FF4A01ED2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IDeviceBackupInfos
	{
		[PreserveSig] int GetCount();
		/// <summary>
		/// Valid indices run from 0 to GetCount() minus 1, and the item comes back as a raw pointer
		/// like the other getters.
		/// </summary>
		[PreserveSig] int GetItem(int index, ref IntPtr ppv);
	}

	[ComImport, Guid("65452252-A7A1-4696-B89B-2F2236FCB2BD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IDeviceBackupInfo
	{
		[PreserveSig] int GetISnapshotInfos(ref IntPtr ppv);
		/// <summary>
		/// For an LPWStr return value the marshaller copies the native wide string into a managed
		/// string and frees the native buffer with CoTaskMemFree.
		/// </summary>
		[PreserveSig] [return: MarshalAs(UnmanagedType.LPWStr)] string GetColor();
		/// <summary>
		/// This hides object.GetType, so a call through an IDeviceBackupInfo reference reaches the
		/// engine rather than the runtime type.
		/// </summary>
		[PreserveSig] [return: MarshalAs(UnmanagedType.LPWStr)] string GetType();
		[PreserveSig] [return: MarshalAs(UnmanagedType.LPWStr)] string GetLastBackupTime();
		[PreserveSig] [return: MarshalAs(UnmanagedType.LPWStr)] string GetUDID();
		[PreserveSig] long GetBackupTotalSize();
	}

	[ComImport, Guid("71AE003B-FC13-49CB-BC54-03BCF5763E3D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ISnapshotInfos
	{
		[PreserveSig] int GetCount();
		[PreserveSig] int GetItem(int index, ref IntPtr ppv);
	}

	[ComImport, Guid("5E76A9E5-1DFF-4154-B787-F5C1D46337F8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ISnapshotInfo
	{
		/// <summary>
		/// Under default marshalling this bool is a 4-byte Win32 BOOL, so any non-zero value reads
		/// as true.
		/// </summary>
		[PreserveSig] bool IsCompleteBackup();
		[PreserveSig] [return: MarshalAs(UnmanagedType.LPWStr)] string GetSnapshotID();
		[PreserveSig] long GetSnapshotSize();
		[PreserveSig] [return: MarshalAs(UnmanagedType.LPWStr)] string GetBackupTime();
		[PreserveSig] [return: MarshalAs(UnmanagedType.LPWStr)] string GetDeviceName();
		[PreserveSig] [return: MarshalAs(UnmanagedType.LPWStr)] string GetSystemVersion();
	}

	[ComImport, Guid("C562A057-F62A-4742-B04C-424EB17AC18B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IDownloadBackupFiles
	{
		[PreserveSig] int SetIDownloadDelegate(IntPtr pIDownloadDelegate);
		[PreserveSig] int GetIFilterDownloadFiles(ref IntPtr ppv);
		/// <summary>
		/// The indices follow the order of the device list and of each device's snapshot list.
		/// </summary>
		[PreserveSig] int ChooseDownloadBackupData(int deviceIndex, int backupIndex);
		[PreserveSig] int StartDownload();
		[PreserveSig] int PauseDownload();
		[PreserveSig] int ResumeDownload();
		/// <summary>
		/// Ends the running download early; the tests expect the finish callback to report
		/// URSER_STOP.
		/// </summary>
		[PreserveSig] int StopDownload();
	}

	[ComImport, Guid("CB1BBCBC-34A8-4611-BD65-EAEDF8F5EEB9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IFilterDownloadFiles
	{
		/// <summary>
		/// Black-listed names are skipped. Once a white list is set, only matching names are
		/// fetched; the tests use "*.mov" as a white-list pattern.
		/// </summary>
		[PreserveSig] int AddBlackListFile([MarshalAs(UnmanagedType.LPWStr)] string blackList);
		[PreserveSig] int ClearAllBlackList();
		[PreserveSig] int AddWhiteListFile([MarshalAs(UnmanagedType.LPWStr)] string whiteList);
		[PreserveSig] int ClearAllWhiteList();
		[PreserveSig] int ClearFilterSetting();
		/// <summary>
		/// Takes one engine category number per call and builds on earlier calls until
		/// ClearFilterSetting.
		/// </summary>
		[PreserveSig] int AddFilterSetting(int dataType);
	}

	[ComImport, Guid("E9D90AA7-2F37-46BD-9896-0D0EA0597ADC"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IClassifyCompositeFiles
	{
		[PreserveSig] int SetICompositeFileDelegate(IntPtr pICompositeFileDelegate);
		[PreserveSig] int GetIClassifySetting(ref IntPtr ppv);
		[PreserveSig] int SetCompositeTaskFolderPath([MarshalAs(UnmanagedType.LPWStr)] string folderPath);
		[PreserveSig] int SetCompositeDeviceUDID([MarshalAs(UnmanagedType.LPWStr)] string deviceUDID);
		[PreserveSig] int SetCompositeSaveFolderPath([MarshalAs(UnmanagedType.LPWStr)] string folderPath);
		[PreserveSig] int StartCompositeFile();
		[PreserveSig] int PauseCompositeFile();
		[PreserveSig] int ResumeCompositeFile();
		[PreserveSig] int StopCompositeFile();
	}

	[ComImport, Guid("EB7DDA05-C8A4-4349-9887-D9331CE5F3E8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IClassifySetting
	{
		/// <summary>
		/// Pairs a pattern file with the folder that classified output is written to.
		/// </summary>
		[PreserveSig] int AddClassifyFile([MarshalAs(UnmanagedType.LPWStr)] string classifyFilePath, [MarshalAs(UnmanagedType.LPWStr)] string saveFolder);
		[PreserveSig] int ClearAllClassifyFiles();
	}

	[ComImport, Guid("4F43D74F-175E-44D5-911F-B1BF9F1B7884"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IDecryptionFils
	{
		[PreserveSig] int SetDecryptionFilsDelegate(IntPtr pIDecryptionFilsDelegate);
		/// <summary>
		/// The source is a downloaded device folder, and the output keeps the same relative paths
		/// as the source.
		/// </summary>
		[PreserveSig] int SetEncryptionFolder([MarshalAs(UnmanagedType.LPWStr)] string sourceFolder);
		[PreserveSig] int SetDecryptionSaveFolder([MarshalAs(UnmanagedType.LPWStr)] string saveFolder);
		[PreserveSig] int StartDecryptionFils();
		[PreserveSig] int PauseDecryptionFils();
		[PreserveSig] int ResumeDecryptionFils();
		[PreserveSig] int StopDecryptionFils();
	}

	// Callbacks the engine makes on its own threads; errorCode is 0 or one of ICloudManager's codes.

	[ComVisible(true), Guid("64EE8674-E436-4B72-8A6A-9C0CD8F9B034"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ILoginDelegate
	{
		/// <summary>
		/// These callbacks arrive on engine threads, so an implementer must not touch UI objects
		/// directly.
		/// </summary>
		[PreserveSig] void LoginFinished(int errorCode);
	}

	[ComVisible(true), Guid("9DE7BAF6-50AF-4F34-A9E7-61A23A21E956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IGetBackupInfoDelegate
	{
		[PreserveSig] void GetBackupInfoFinished(int errorCode);
	}

	[ComVisible(true), Guid("9C41920A-B274-4D61-94ED-337F9AE6253B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IDownloadDelegate
	{
		/// <summary>
		/// totalCount can be 0, so readers must not divide by it or use it as a range bound without
		/// a guard.
		/// </summary>
		[PreserveSig] void DownloadProgress(int finishedCount, int totalCount);
		[PreserveSig] void DownloadFinished(int errorCode);
	}

	[ComVisible(true), Guid("EC9A9CBA-46DC-46B2-96E4-9754CEC0ADA5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ICompositeFileDelegate
	{
		[PreserveSig] void CompositeFileProgress(int finishedCount, int totalCount);
		[PreserveSig] void CompositeFileFinished(int errorCode);
	}

	[ComVisible(true), Guid("92BC79BE-0953-4C7E-A98E-E385BFF248FB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IDecryptionFilsDelegate
	{
		[PreserveSig] void DecryptionFilsProgress(int finishedCount, int totalCount);
		[PreserveSig] void DecryptionFilsFinished(int errorCode);
	}
}
