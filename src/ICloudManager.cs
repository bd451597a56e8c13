using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using DraveBex.DraveBexPipe;

namespace DraveBex.iCloudProcess
{
	/// <summary>
	/// Wraps the native backup engine created through CreateICloudRoot; every sub-interface below
	/// is obtained from it in the constructor, and each public call first checks that its interface
	/// was obtained.
	/// </summary>
	internal class ICloudManager : DisposableObject
	{
		#region Cloud Backup error code
		/// <summary>
		/// Result codes in the 1524 to 1534 range reported by the native engine for backup listing,
		/// download and login failures.
		/// </summary>
		public const int NO_BACK_UP_FILES = 1524;						//没有备份文件
		public const int URL_REQUEST_TIME_OUT = 1525;					//url请求超時
		public const int URL_NETWORK_PROBLEM = 1526;					//url网络问题
		public const int FOLDER_NO_RIGHT_TO_WRITE = 1527;				//文件夹没有写权限
		public const int FOLDER_PATH_TOO_DEEP = 1528;					//路径太深
		public const int URSER_STOP = 1529;								//s用户终止
		public const int USERID_OR_PSW_ERROR = 1530;					//用户ID或密码错误
		public const int DATA_NOT_COMPLETE = 1531;						//数据不完全
		public const int ALL_FILE_DOWNLOAD_FAIL = 1532;					//所有文件下载失败
		public const int PARTIAL_FILE_DOWNLOAD_FAIL = 1533;				//部分文件下载失败
		public const int PROTECTED_WITH_TWO_STEP_VERIFICATION = 1534;	//由两步验证保护
		#endregion

		#region C++ DLL
		 
		private const string DllName = "DFDrawSprite";
		private const int WM_USER = 0x0400;

		private ICloudParseAndDownload iCloudParseAndDownload;

		private ILogInICloud iLogInICloud;

		private IGetBackupInfo iGetBackupInfo;

		private IDownloadBackupFiles iDownloadBackupFiles;

		private IFilterDownloadFiles iFilterDownloadFiles;

		private IClassifyCompositeFiles iClassifyCompositeFiles;

		private IClassifySetting iClassifySetting;

		private IDecryptionFils iDecryptionFils;
		/// <summary>
		/// The out parameter receives the root COM object; the int result is not checked by the
		/// constructor, only whether the call throws or leaves the object null.
		/// </summary>
		[DllImport(DllName, ExactSpelling = true)]
		public static extern int CreateICloudRoot([MarshalAs(UnmanagedType.Interface)] out ICloudParseAndDownload ppv);

		private static readonly Guid CLSID_ICloudParseAndDownload = new Guid("{EAC8B783-C379-4342-A6E2-11D931C93BD5}");
		private static readonly Guid IID_ICloudParseAndDownload = new Guid("{FC482112-7225-415C-9B8C-1C4AB045F4D7}");
		#endregion

		#region CPU 数量
		/// <summary>
		/// Field layout follows the Win32 SYSTEM_INFO sequence, but the address and mask fields are
		/// declared as 32-bit uint, so the layout matches only in a 32-bit process.
		/// </summary>
		public struct CPUINFO //must be unmanaged memory
		{
			public uint dwOemId;
			public uint dwPageSize;
			public uint lpMinimumApplicationAddress;
			public uint lpMaximumApplicationAddress;
			public uint dwActiveProcessorMask;
			public uint dwNumberOfProcessors;
			public uint dwProcessorType;
			public uint dwAllocationGranularity;
			public uint dwProcessorLevel;
			public uint dwProcessorRevision;
		}
		[DllImport("kernel32")]
		public static extern void GetSystemInfo(ref CPUINFO cpuinfo);
		#endregion

		#region variables
		private List<ICloudBackupDeviceInfo> deviceInfos;
		/// <summary>
		/// 连接当前ＩＣｌｏｕｄ的所有设备的信息列表
		/// </summary>
		public List<ICloudBackupDeviceInfo> DeviceInfos
		{
			get { return deviceInfos; }
		}

		private List<List<DeviceBackupInfo>> deviceBackupInfos;

		/// <summary>
		/// 这些设备备份的信息
		/// </summary>
		public List<List<DeviceBackupInfo>> DeviceBackupInfos
		{
			get { return deviceBackupInfos; }
		}

		/// <summary>
		/// Lazily created singleton with no locking, so it should first be reached from one thread.
		/// </summary>
		private static ICloudManager icloudMgr = null;
		/// <summary>
		/// 单例实例
		/// </summary>
		public static ICloudManager Instance
		{
			get
			{
				if (icloudMgr == null)
				{
					icloudMgr = new ICloudManager();
				}
				return icloudMgr;
			}
		}

		/// <summary>
		/// app使用的数据文件夹
		/// </summary>
		public string AppDataFolder
		{
			get
			{
				// Resolves to CommonApplicationData\<CompanyName>\dr.fone\log\Recovery; a failed
				// create is swallowed and the path is still returned.
				string Folder = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				Folder = System.IO.Path.Combine(Folder, Application.CompanyName);
				Folder = System.IO.Path.Combine(Folder, @"dr.fone\log\Recovery");
				if (!Directory.Exists(Folder))
				{
					try
					{
						Directory.CreateDirectory(Folder);
					}
					catch { }
				}
				return Folder;
			}
		}
		/// <summary>
		/// cpu的核数
		/// </summary>
		private int GetProcessorCount
		{
			get
			{
				CPUINFO info = new CPUINFO();
				GetSystemInfo(ref info);
				return ((int)info.dwNumberOfProcessors);
			}
		}
		#endregion

		#region ICloudManagerMethods
		/// <summary>
		/// ICLoudManager构造函数
		/// </summary>
		private ICloudManager()
		{
			Trace.WriteLine("ICloudManager Init");
			// If the native root cannot be created, or comes back null, the constructor returns
			// early, leaving every interface and both lists null; later calls then fail their null
			// checks and return false.
			try
			{
				CreateICloudRoot(out iCloudParseAndDownload);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("ICloudManager ctr:" + ex.Message);
				return;
			}
			if (iCloudParseAndDownload == null)
				return;
			deviceInfos = new List<ICloudBackupDeviceInfo>();
			deviceBackupInfos = new List<List<DeviceBackupInfo>>();

			// Native logging is pointed at icloud.log in the shared data folder before any
			// sub-interface is requested.
			string strLogFile = System.IO.Path.Combine(this.AppDataFolder, "icloud.log");
			iCloudParseAndDownload.SetLogFilePath(strLogFile);

			//获得登录ICloud的interface
			IntPtr pUnkLogin = IntPtr.Zero;
			// Each Get* call fills a raw IUnknown pointer; a zero pointer leaves the matching
			// field null instead of throwing.
			iCloudParseAndDownload.GetILogInICloud(ref pUnkLogin);
			if (pUnkLogin != IntPtr.Zero)
				this.iLogInICloud = (ILogInICloud)Marshal.GetObjectForIUnknown(pUnkLogin);

			//获得得到备份信息的interface
			IntPtr pGetBackupInfo = IntPtr.Zero;
			iCloudParseAndDownload.GetIGetBackupInfo(ref pGetBackupInfo);
			if (pGetBackupInfo != IntPtr.Zero)
				this.iGetBackupInfo = (IGetBackupInfo)Marshal.GetObjectForIUnknown(pGetBackupInfo);

			//获得下载文件的interface
			IntPtr pDownloadBackupFiles = IntPtr.Zero;
			iCloudParseAndDownload.GetIDownloadBackupFiles(ref pDownloadBackupFiles);
			if (pDownloadBackupFiles != IntPtr.Zero)
				this.iDownloadBackupFiles = (IDownloadBackupFiles)Marshal.GetObjectForIUnknown(pDownloadBackupFiles);

			
			//获得组合文件类型的interface
			IntPtr pClassifyCompositeFiles = IntPtr.Zero;
			iCloudParseAndDownload.GetIClassifyCompositeFiles(ref pClassifyCompositeFiles);
			if (pClassifyCompositeFiles != IntPtr.Zero)
				this.iClassifyCompositeFiles = (IClassifyCompositeFiles)Marshal.GetObjectForIUnknown(pClassifyCompositeFiles);

			//获得组合文件类型的设置接口
			IntPtr pClassifySetting = IntPtr.Zero;
			// This uses iClassifyCompositeFiles, so it must come after that interface is fetched
			// above; if that fetch returned zero it is skipped.
			if (iClassifyCompositeFiles != null)
				iClassifyCompositeFiles.GetIClassifySetting(ref pClassifySetting);
			if (pClassifySetting != IntPtr.Zero)
				this.iClassifySetting = (IClassifySetting)Marshal.GetObjectForIUnknown(pClassifySetting);

			//获得文件解密的接口
			IntPtr pDecryptionFils = IntPtr.Zero;
			iCloudParseAndDownload.GetIDecryptionFils(ref pDecryptionFils);
			if (pDecryptionFils != IntPtr.Zero)
				this.iDecryptionFils = (IDecryptionFils)Marshal.GetObjectForIUnknown(pDecryptionFils);
		}
		~ICloudManager()
		{
		}
		/// <summary>
		/// 设置 系统文件保存路径
		/// </summary>
		/// <param name="strPath"></param>
		/// <returns></returns>
		public bool SetSystemFilesSaveFolderPath(string strPath)
		{
			if (iCloudParseAndDownload == null)
				return false;
			if (iCloudParseAndDownload.SetSystemFilesSaveFolderPath(strPath) == 0)
				return true;
			return false;
		}

		#region iLogInICloud
		/// <summary>
		/// 设置登录委托类
		/// </summary>
		/// <Parameter>iLoginDelegate=委托类; userID=用户ID; pwd=密码; verifyCode=验证码 </Parameter>
		/// <returns>成功返回true;失败返回false</returns>
		public bool SetLoginDelegate(ILoginDelegate iLoginDelegate, String userID, String pwd, String verifyCode)
		{
			try
			{
				//转换委托类
				IntPtr pILoginDelegate = Marshal.GetComInterfaceForObject(iLoginDelegate, typeof(ILoginDelegate));
				if (pILoginDelegate != IntPtr.Zero)
				{
					if (iLogInICloud.SetLoginDelegate(pILoginDelegate) == 0)
					{
						// An empty or null verifyCode selects the two-argument login; any other
						// value uses the overload that also sends the code.
						if (string.IsNullOrEmpty(verifyCode))
						{
							Trace.WriteLine("1");
							if (iLogInICloud.LoginICloud(userID, pwd) == 0)
								return true;
						}
						else
						{
							Trace.WriteLine("2");
							if (iLogInICloud.LoginICloud(userID, pwd, verifyCode) == 0)
								return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine("SetLoginDelegate:" + ex.Message);
			}
			return false;
		}
		#endregion

		#region iGetBackupInfo
		/// <summary>
		/// 设置获取备份信息代理
		/// </summary>
		/// <param name="iGetBackupInfoDelegate"></param>
		/// <returns></returns>
		public bool SetGetBackupInfoDelegate(IGetBackupInfoDelegate iGetBackupInfoDelegate)
		{
			// The managed delegate is exposed as a COM pointer so native code can call back into
			// it; no try block here, so a null delegate or missing iGetBackupInfo throws to the
			// caller.
			IntPtr pIGetBackupInfoDelegate = Marshal.GetComInterfaceForObject(iGetBackupInfoDelegate, typeof(IGetBackupInfoDelegate));
			if ((pIGetBackupInfoDelegate != IntPtr.Zero) && (iGetBackupInfo.SetIGetBackupInfoDelegate(pIGetBackupInfoDelegate) == 0))
				return true;
			return false;
		}

		private bool CheckGetBackupInfo()
		{
			return (iGetBackupInfo != null);
		}
		/// <summary>
		/// 开始拉取设备备份列表信息
		/// </summary>
		/// <returns></returns>
		public bool StartGetBackupInfo()
		{
			Trace.WriteLine("ICloudManager StartGetBackupInfo inc Start");
			bool res = CheckGetBackupInfo() && (iGetBackupInfo.StartGetBackupInfo() == 0);
			Trace.WriteLine("ICloudManager StartGetBackupInfo inc End");
			return res;
		}
		/// <summary>
		/// 取消拉取备份列表信息
		/// </summary>
		/// <returns></returns>
		public bool CancelGetBackupInfo()
		{
			Trace.WriteLine("ICloudManager CancelGetBackupInfo inc Start");
			bool res = CheckGetBackupInfo() && (iGetBackupInfo.CancelGetBackupInfo() == 0);
			Trace.WriteLine("ICloudManager CancelGetBackupInfo inc End");
			return res;
		}
		/// <summary>
		/// 获得设备列表和备份列表信息
		/// </summary>
		/// <returns>成功返回true；失败返回false</returns>
		public bool GetDeviceAndBackupInfos()
		{
			// Both lists are emptied before refilling, so a failed or empty fetch leaves them
			// cleared rather than holding stale data.
			if (iGetBackupInfo == null)
				return false;
			deviceInfos.Clear();
			for (int i = 0; i < deviceBackupInfos.Count; i++)
			{
				deviceBackupInfos[i].Clear();
			}
			deviceBackupInfos.Clear();
			IntPtr ppv = IntPtr.Zero;
			iGetBackupInfo.GetIDeviceBackupInfo(ref ppv);
			if (ppv == IntPtr.Zero)
				return false;
			IDeviceBackupInfos iDeviceBackupInfos = (IDeviceBackupInfos)Marshal.GetObjectForIUnknown(ppv);
			Marshal.Release(ppv);
			if (iDeviceBackupInfos == null)
				return false;
			int count = iDeviceBackupInfos.GetCount();
			// Zero devices is reported as failure, not as an empty success.
			if (count == 0)
				return false;
			IntPtr ppvCurIcloudDeviceBakInfo = IntPtr.Zero;
			for (int i = 0; i < count; i++)
			{
				ppvCurIcloudDeviceBakInfo = IntPtr.Zero;
				if (iDeviceBackupInfos.GetItem(i, ref ppvCurIcloudDeviceBakInfo) == 0)
				{
					IDeviceBackupInfo iDeviceBackupInfo = (IDeviceBackupInfo)Marshal.GetObjectForIUnknown(ppvCurIcloudDeviceBakInfo);
					Marshal.Release(ppvCurIcloudDeviceBakInfo);
					if (iDeviceBackupInfo != null)
					{
						ICloudBackupDeviceInfo deviceInfo = new ICloudBackupDeviceInfo();
						ISnapshotInfos iSnapshotInfos = null;
						IntPtr ppvBackupInfos = IntPtr.Zero;
						iDeviceBackupInfo.GetISnapshotInfos(ref ppvBackupInfos);
						// A device with no snapshot interface is still added to deviceInfos but
						// gets no entry in deviceBackupInfos, so the two lists can differ in
						// length and their indices need not line up.
						if (ppvBackupInfos != IntPtr.Zero)
						{
							iSnapshotInfos = (ISnapshotInfos)Marshal.GetObjectForIUnknown(ppvBackupInfos);
							Marshal.Release(ppvBackupInfos);
							deviceInfo.backupCnt = iSnapshotInfos.GetCount();

						}
						deviceInfo.deviceColor = iDeviceBackupInfo.GetColor();
						deviceInfo.deviceType = iDeviceBackupInfo.GetType();
						deviceInfo.lastBackupTime = iDeviceBackupInfo.GetLastBackupTime();
						deviceInfo.udid = iDeviceBackupInfo.GetUDID();
						deviceInfo.totalSize = iDeviceBackupInfo.GetBackupTotalSize();

						deviceInfos.Add(deviceInfo);
						if (iSnapshotInfos != null)
						{
							List<DeviceBackupInfo> backupInfoList = new List<DeviceBackupInfo>();
							deviceBackupInfos.Add(backupInfoList);
							for (int j = 0; j < deviceInfo.backupCnt; j++)
							{
								IntPtr ppvSnapShotInfos = IntPtr.Zero;
								// Snapshots whose GetItem fails are skipped, so a device's backup
								// list can be shorter than its backupCnt.
								if (iSnapshotInfos.GetItem(j, ref ppvSnapShotInfos) == 0)
								{
									ISnapshotInfo iSnapshotInfo = (ISnapshotInfo)Marshal.GetObjectForIUnknown(ppvSnapShotInfos);
									Marshal.Release(ppvSnapShotInfos);
									DeviceBackupInfo item = new DeviceBackupInfo();
									item.backupComplete = iSnapshotInfo.IsCompleteBackup();
									item.backupID = iSnapshotInfo.GetSnapshotID();
									item.backupSize = iSnapshotInfo.GetSnapshotSize();
									item.backupTime = iSnapshotInfo.GetBackupTime();
									item.deviceName = iSnapshotInfo.GetDeviceName();
									item.systemVersion = iSnapshotInfo.GetSystemVersion();
									backupInfoList.Add(item);
								}
							}
						}
					}
				}
			}
			return true;
		}
		#endregion

		#region iDownloadBackupFiles
		private bool CheckDownloadBackupFiles()
		{
			return (iDownloadBackupFiles != null);
		}
		/// <summary>
		/// 设置下载代理
		/// </summary>
		/// <param name="iDownloadDelegate"></param>
		/// <returns></returns>
		public bool SetDownloadDelegate(IDownloadDelegate iDownloadDelegate)
		{
			try
			{
				// The filter interface is refreshed here because it comes from
				// iDownloadBackupFiles and is required before any filter or list call.
				GetIFilterDownloadFiles();
				IntPtr pIDownloadDelegate = Marshal.GetComInterfaceForObject(iDownloadDelegate, typeof(IDownloadDelegate));
				if ((pIDownloadDelegate != IntPtr.Zero) && (iDownloadBackupFiles.SetIDownloadDelegate(pIDownloadDelegate) == 0))
					return true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("SetDownloadDelegate:" + ex.Message);
			}
			return false;
		}
		/// <summary>
		///　文件过滤接口
		/// </summary>
		public void GetIFilterDownloadFiles()
		{
			Trace.WriteLine("GetIFilterDownloadFiles inc Start");
			IntPtr pFilterDownloadFiles = IntPtr.Zero;
			iDownloadBackupFiles.GetIFilterDownloadFiles(ref pFilterDownloadFiles);
			if (pFilterDownloadFiles != IntPtr.Zero)
			{
				iFilterDownloadFiles = (IFilterDownloadFiles)Marshal.GetObjectForIUnknown(pFilterDownloadFiles);
				Trace.WriteLine("GetIFilterDownloadFiles inc Success");
			}
			Trace.WriteLine("GetIFilterDownloadFiles inc End");
		}

		private bool CheckiFilterDownloadFiles()
		{
			if (iFilterDownloadFiles == null)
			{
				Trace.WriteLine("CheckiFilterDownloadFiles Error");
				return false;
			}
			return true;
		}
		/// <summary>
		/// 增加黑名单
		/// </summary>
		/// <param name="blackList"></param>
		/// <returns></returns>
		public bool AddBlackListFile(string blackList)
		{
			return (CheckiFilterDownloadFiles() && (iFilterDownloadFiles.AddBlackListFile(blackList) == 0));
		}
		/// <summary>
		/// 清除所有黑名单
		/// </summary>
		/// <returns></returns>
		public bool ClearAllBlackList()
		{
			return (CheckiFilterDownloadFiles() && (iFilterDownloadFiles.ClearAllBlackList() == 0));
		}
		/// <summary>
		/// 增加白名单
		/// </summary>
		/// <param name="whiteList"></param>
		/// <returns></returns>
		public bool AddWhiteListFile(string whiteList)
		{
			return (CheckiFilterDownloadFiles() && (iFilterDownloadFiles.AddWhiteListFile(whiteList) == 0));
		}
		/// <summary>
		/// 清除所有白名单
		/// </summary>
		/// <returns></returns>
		public bool ClearAllWhiteList()
		{
			return (CheckiFilterDownloadFiles() && (iFilterDownloadFiles.ClearAllWhiteList() == 0));
		}
		/// <summary>
		/// 增加过滤下载项
		/// </summary>
		/// <param name="dataType"></param>
		/// <returns></returns>
		public bool AddFilterSetting(int dataType)
		{
			// The filter interface is fetched again and its settings cleared, so each call
			// replaces the previous filter rather than adding to it.
			if (!CheckDownloadBackupFiles())
				return false;
			GetIFilterDownloadFiles();
			if (CheckiFilterDownloadFiles())
			{
				iFilterDownloadFiles.ClearFilterSetting();
				// dataType is a bit set of content types; each set flag adds one or more native
				// category numbers. Several flags share a number, such as CALL and FACETIME both
				// adding 3, so a category can be added more than once.
				iCloudBackupContentTypes ctTypes = (iCloudBackupContentTypes)dataType;
				if ((ctTypes & iCloudBackupContentTypes.SMS) == iCloudBackupContentTypes.SMS)
				{
					iFilterDownloadFiles.AddFilterSetting(6);
				}
				if ((ctTypes & iCloudBackupContentTypes.CONTACT) == iCloudBackupContentTypes.CONTACT)
				{
					iFilterDownloadFiles.AddFilterSetting(7);
					iFilterDownloadFiles.AddFilterSetting(8);
				}
				if (((ctTypes & iCloudBackupContentTypes.CALL) == iCloudBackupContentTypes.CALL) || ((ctTypes & iCloudBackupContentTypes.FACETIME) == iCloudBackupContentTypes.FACETIME))
				{
					iFilterDownloadFiles.AddFilterSetting(3);
				}
				if ((ctTypes & iCloudBackupContentTypes.CALENDAR) == iCloudBackupContentTypes.CALENDAR)
				{
					iFilterDownloadFiles.AddFilterSetting(4);
				}
				if ((ctTypes & iCloudBackupContentTypes.REMINDERS) == iCloudBackupContentTypes.REMINDERS)
				{
					iFilterDownloadFiles.AddFilterSetting(5);
				}
				if ((ctTypes & iCloudBackupContentTypes.NOTE) == iCloudBackupContentTypes.NOTE)
				{
					iFilterDownloadFiles.AddFilterSetting(12);
				}
				if (((ctTypes & iCloudBackupContentTypes.SAFARI_HISTORY) == iCloudBackupContentTypes.SAFARI_HISTORY) || ((ctTypes & iCloudBackupContentTypes.SAFARI_BOOKMARK) == iCloudBackupContentTypes.SAFARI_BOOKMARK))
				{
					iFilterDownloadFiles.AddFilterSetting(11);
				}
				if ((ctTypes & iCloudBackupContentTypes.WIFI) == iCloudBackupContentTypes.WIFI)
				{
					iFilterDownloadFiles.AddFilterSetting(9);
				}
				if ((ctTypes & iCloudBackupContentTypes.PICTURE) == iCloudBackupContentTypes.PICTURE)
				{
					iFilterDownloadFiles.AddFilterSetting(1);
					iFilterDownloadFiles.AddFilterSetting(5);
				}
				if ((ctTypes & iCloudBackupContentTypes.VIDEO) == iCloudBackupContentTypes.VIDEO)
				{
					iFilterDownloadFiles.AddFilterSetting(2);
					iFilterDownloadFiles.AddFilterSetting(5);
				}
				if ((ctTypes & iCloudBackupContentTypes.DIARY) == iCloudBackupContentTypes.DIARY)
				{
					iFilterDownloadFiles.AddFilterSetting(0);
				}
				if ((ctTypes & iCloudBackupContentTypes.APP_AND_DATA) == iCloudBackupContentTypes.APP_AND_DATA)
				{
					iFilterDownloadFiles.AddFilterSetting(14);
					iFilterDownloadFiles.AddFilterSetting(15);
				}
				if ((ctTypes & iCloudBackupContentTypes.APP_ICON) == iCloudBackupContentTypes.APP_ICON)
				{
					iFilterDownloadFiles.AddFilterSetting(16);
				}
				if ((ctTypes & iCloudBackupContentTypes.AUDIO) == iCloudBackupContentTypes.AUDIO)
				{
					iFilterDownloadFiles.AddFilterSetting(17);
				}
				if ((ctTypes & iCloudBackupContentTypes.BOOK) == iCloudBackupContentTypes.BOOK)
				{
					iFilterDownloadFiles.AddFilterSetting(24);
				}
				if ((ctTypes & iCloudBackupContentTypes.DEVICE_SETTING) == iCloudBackupContentTypes.DEVICE_SETTING)
				{
					iFilterDownloadFiles.AddFilterSetting(20);
				}
				if ((ctTypes & iCloudBackupContentTypes.HEALTH_DATA) == iCloudBackupContentTypes.HEALTH_DATA)
				{
					iFilterDownloadFiles.AddFilterSetting(21);
				}
				if ((ctTypes & iCloudBackupContentTypes.VOL_LIST) == iCloudBackupContentTypes.VOL_LIST)
				{
					iFilterDownloadFiles.AddFilterSetting(13);
				}
			}

			// Returns true once the download interface is there, even when the filter interface is
			// missing and nothing was set.
			return true;
		}
		/// <summary>
		/// 释放文件过滤接口
		/// </summary>
		public void ReleaseIFilterDownloadFiles()
		{
		}
		/// <summary>
		/// 设置下载文件夹路径
		/// </summary>
		/// <param name="downloadFolderPath"></param>
		/// <returns></returns>
		public bool SetDownloadFolderToPath(string downloadFolderPath)
		{
			Trace.WriteLine("ICloudManager SetDownloadFolderPath inc Start");
			Trace.WriteLine("SetDownloadFolderPath:" + downloadFolderPath);
			bool res = ((iCloudParseAndDownload != null) && (iCloudParseAndDownload.SetDownloadToFolderPath(downloadFolderPath) == 0));
			Trace.WriteLine("ICloudManager SetDownloadFolderPath inc End");
			return res;
		}
		/// <summary>
		/// 选择备份文件
		/// </summary>
		/// <param name="deviceIndex"></param>
		/// <param name="backupIndex"></param>
		/// <returns></returns>
		public bool SelectBackupFile(int deviceIndex, int backupIndex)
		{
			Trace.WriteLine("ICloudManager SelectBackupFile inc Start");
			Trace.WriteLine(string.Format("SelectBackupFile:{0}, {1}", deviceIndex, backupIndex));
			// Indices are passed through unchecked and refer to the device and backup order the
			// native engine reported.
			bool res = (CheckDownloadBackupFiles() && (iDownloadBackupFiles.ChooseDownloadBackupData(deviceIndex, backupIndex) == 0));
			Trace.WriteLine("ICloudManager SelectBackupFile inc End");
			return res;
		}
		/// <summary>
		/// 开始下载
		/// </summary>
		/// <returns></returns>
		public bool StartDownload()
		{
			Trace.WriteLine("ICloudManager StartDownload inc Start");
			bool res = (CheckDownloadBackupFiles() && (iDownloadBackupFiles.StartDownload() == 0));
			Trace.WriteLine("ICloudManager StartDownload inc End");
			return res;
		}
		/// <summary>
		/// 暂停下载
		/// </summary>
		/// <returns></returns>
		public bool PauseDownload()
		{
			Trace.WriteLine("ICloudManager PauseDownload inc Start");
			bool res = (CheckDownloadBackupFiles() && (iDownloadBackupFiles.PauseDownload() == 0));
			Trace.WriteLine("ICloudManager PauseDownload inc End");
			return res;
		}
		/// <summary>
		/// 接着下载
		/// </summary>
		/// <returns></returns>
		public bool ResumeDownload()
		{

			Trace.WriteLine("ICloudManager ResumeDownload inc Start");
			bool res = (CheckDownloadBackupFiles() && (iDownloadBackupFiles.ResumeDownload() == 0));
			Trace.WriteLine("ICloudManager ResumeDownload inc End");
			return res;
		}
		/// <summary>
		/// 停止下载
		/// </summary>
		/// <returns></returns>
		public bool StopDownload()
		{
			Trace.WriteLine("ICloudManager StopDownload inc Start");
			bool res = (CheckDownloadBackupFiles() && (iDownloadBackupFiles.StopDownload() == 0));
			Trace.WriteLine("ICloudManager StopDownload inc End");
			return res;
		}
		#endregion

		#region iClassifyCompositeFiels
		private bool CheckCompositeFile()
		{
			return iClassifyCompositeFiles != null;
		}
		/// <summary>
		/// 设置组合文件的代理
		/// </summary>
		/// <param name="iCompositeFileDelegate"></param>
		/// <returns></returns>
		public bool SetCompositeFileDelegate(ICompositeFileDelegate iCompositeFileDelegate)
		{
			try
			{
				IntPtr pICompositeFileDelegate = Marshal.GetComInterfaceForObject(iCompositeFileDelegate, typeof(ICompositeFileDelegate));
				if ((pICompositeFileDelegate != IntPtr.Zero) && (iClassifyCompositeFiles.SetICompositeFileDelegate(pICompositeFileDelegate) == 0))
					return true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("SetCompositeFileDelegate:" + ex.Message);
			}
			return false;
		}
		/// <summary>
		/// 设置任务文件夹路径
		/// </summary>
		/// <param name="downloadFolder"></param>
		/// <returns></returns>
		public bool SetCompositeTaskFolderPath(string downloadFolder)
		{
			Trace.WriteLine("ICloudManager SetCompositeTaskFolderPath inc Start");
			Trace.WriteLine("SetCompositeTaskFolderPath:" + downloadFolder);
			bool res = (CheckCompositeFile() && (iClassifyCompositeFiles.SetCompositeTaskFolderPath(downloadFolder) == 0));
			Trace.WriteLine("ICloudManager SetCompositeTaskFolderPath inc End");
			return res;
		}
		/// <summary>
		/// 设置组合设备udid路径
		/// </summary>
		/// <param name="deviceUDID"></param>
		/// <returns></returns>
		public bool SetCompositeDeviceUDID(string deviceUDID)
		{
			Trace.WriteLine("ICloudManager SetCompositeDeviceUDID inc Start");
			Trace.WriteLine("SetCompositeDeviceUDID:" + deviceUDID);
			bool res = (CheckCompositeFile() && (iClassifyCompositeFiles.SetCompositeDeviceUDID(deviceUDID) == 0));
			Trace.WriteLine("ICloudManager SetCompositeDeviceUDID inc End");
			return res;
		}
		/// <summary>
		/// 设置组合文件保存路径
		/// </summary>
		/// <param name="saveFolder"></param>
		/// <returns></returns>
		public bool SetCompositeSaveFolderPath(string saveFolder)
		{
			Trace.WriteLine("ICloudManager SetCompositeSaveFolderPath inc Start");
			Trace.WriteLine("SetCompositeSaveFolderPath:" + saveFolder);
			bool res = (CheckCompositeFile() && (iClassifyCompositeFiles.SetCompositeSaveFolderPath(saveFolder) == 0));
			Trace.WriteLine("ICloudManager SetCompositeSaveFolderPath inc End");
			return res;
		}
		/// <summary>
		/// 开始组合文件
		/// </summary>
		/// <returns></returns>
		public bool StartCompositeFile()
		{
			Trace.WriteLine("ICloudManager StartCompositeFile inc Start");
			if (CheckCompositeFile())
			{
				iClassifyCompositeFiles.StartCompositeFile();
				Trace.WriteLine("ICloudManager StartCompositeFile inc End");
			}
			// Always returns true; the native start result is ignored and a missing interface is
			// not reported.
			return true;
		}
		/// <summary>
		/// 暂停组合文件
		/// </summary>
		/// <returns></returns>
		public bool PauseCompositeFile()
		{
			Trace.WriteLine("ICloudManager PauseCompositeFile inc Start");
			bool res = (CheckCompositeFile() && (iClassifyCompositeFiles.PauseCompositeFile() == 0));
			Trace.WriteLine("ICloudManager PauseCompositeFile inc End");
			return res;
		}
		/// <summary>
		/// 继续组合文件
		/// </summary>
		/// <returns></returns>
		public bool ResumeCompositeFile()
		{
			Trace.WriteLine("ICloudManager ResumeCompositeFile inc Start");
			bool res = (CheckCompositeFile() && (iClassifyCompositeFiles.ResumeCompositeFile() == 0));
			Trace.WriteLine("ICloudManager ResumeCompositeFile inc End");
			return res;
		}
		/// <summary>
		/// 停止组合文件
		/// </summary>
		/// <returns></returns>
		public bool StopCompositeFile()
		{
			Trace.WriteLine("ICloudManager StopCompositeFile inc Start");
			bool res = (CheckCompositeFile() && (iClassifyCompositeFiles.StopCompositeFile() == 0));
			Trace.WriteLine("ICloudManager StopCompositeFile inc End");
			return res;
		}
		#endregion

		#region iClassifySetting
		public bool CheckClassifySetting()
		{
			return iClassifySetting != null;
		}
		/// <summary>
		/// 增加组合文件
		/// </summary>
		/// <param name="selectType"></param>
		/// <param name="localPath"></param>
		/// <param name="iCloudWhiteFileListPath"></param>
		public void AddClassifyFileType(string selectType, string localPath, string iCloudWhiteFileListPath)
		{
			// selectType is a '|'-separated list of names; each name must exist as a file under
			// iCloudWhiteFileListPath, and its output goes to localPath\FileTypeList\<name>. For
			// example "a|b" gives two folders. Previous classify files are cleared only when the
			// list is non-empty.
			if (!string.IsNullOrEmpty(selectType))
			{
				ClearAllClassifyFiles();
				string strFileTypeListFolder = System.IO.Path.Combine(localPath, "FileTypeList");
				string[] arrayselectTypes = selectType.Split(new char[]{'|'});
				foreach (string str in arrayselectTypes)
				{
					// A failure on one name is logged and the remaining names are still processed.
					try
					{
						string strWhiteFile = System.IO.Path.Combine(iCloudWhiteFileListPath, str);
						if (System.IO.File.Exists(strWhiteFile))
						{
							string strSaveFolder = System.IO.Path.Combine(strFileTypeListFolder, str);
							if (!Directory.Exists(strSaveFolder))
							{
								Directory.CreateDirectory(strSaveFolder);
							}
							AddClassifyFile(strWhiteFile, strSaveFolder);
						}
					}
					catch (System.Exception ex)
					{
						Trace.WriteLine("AddClassifyFileType_foreach" + ex.Message);
					}
				}
			}
		}
		/// <summary>
		/// 增加分类文件
		/// </summary>
		/// <param name="classifyFilePath"></param>
		/// <param name="saveFolder"></param>
		/// <returns></returns>
		private bool AddClassifyFile(string classifyFilePath, string saveFolder)
		{
			Trace.WriteLine("ICloudManager AddClassifyFile inc Start");
			Trace.WriteLine("ICloudManager AddClassifyFile inc:" + classifyFilePath);
			bool res = CheckClassifySetting() && (iClassifySetting.AddClassifyFile(classifyFilePath, saveFolder) == 0);
			Trace.WriteLine("ICloudManager AddClassifyFile inc End");
			return res;
		}
		/// <summary>
		/// 清空分类文件
		/// </summary>
		/// <returns></returns>
		public bool ClearAllClassifyFiles()
		{
			Trace.WriteLine("ICloudManager ClearAllClassifyFiles inc Start");
			bool res = CheckClassifySetting() && (iClassifySetting.ClearAllClassifyFiles() == 0);
			Trace.WriteLine("ICloudManager ClearAllClassifyFiles inc End");
			return res;
		}
		#endregion
		#region iDecryptionFils
		/// <summary>
		/// 设置文件解密过程中的委托
		/// </summary>
		/// <param name="iDecryptionFilsDelegate"></param>
		/// <returns></returns>
		public bool SetDecryptionFilsDelegate(IDecryptionFilsDelegate iDecryptionFilsDelegate)
		{
			try
			{
				IntPtr pIDecryptionFilsDelegate = Marshal.GetComInterfaceForObject(iDecryptionFilsDelegate, typeof(IDecryptionFilsDelegate));
				if ((pIDecryptionFilsDelegate != IntPtr.Zero) && (iDecryptionFils.SetDecryptionFilsDelegate(pIDecryptionFilsDelegate) == 0))
					return true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("SetDecryptionFilsDelegate:" + ex.Message);
			}
			return false;
		}
		/// <summary>
		/// 检查文件解密是否可用
		/// </summary>
		/// <returns></returns>
		public bool CheckiDecryptionFils()
		{
			return iDecryptionFils != null;
		}
		/// <summary>
		/// 设置文件解密源文件保存路径
		/// </summary>
		/// <param name="sourceFolder"></param>
		/// <returns></returns>
		private bool SetEncryptionFolder(string sourceFolder)
		{
			Trace.WriteLine("ICloudManager SetEncryptionFolder inc Start");
			bool res = CheckiDecryptionFils() && (iDecryptionFils.SetEncryptionFolder(sourceFolder) == 0);
			Trace.WriteLine("ICloudManager SetEncryptionFolder inc End");
			return res;
		}
		/// <summary>
		/// 设置文件解密成功后保存路径
		/// </summary>
		/// <param name="saveFolder"></param>
		/// <returns></returns>
		private bool SetDecryptionSaveFolder(string saveFolder)
		{
			Trace.WriteLine("ICloudManager SetDecryptionSaveFolder inc Start");
			bool res = CheckiDecryptionFils() && (iDecryptionFils.SetDecryptionSaveFolder(saveFolder) == 0);
			Trace.WriteLine("ICloudManager SetDecryptionSaveFolder inc End");
			return res;
		}
		/// <summary>
		/// 开始文件解密
		/// </summary>
		/// <param name="sourceFolder"></param>
		/// <param name="saveFolder"></param>
		/// <returns></returns>
		public bool StartDecryptionFils(string sourceFolder, string saveFolder)
		{
			Trace.WriteLine("ICloudManager StartDecryptionFils inc Start");
			if (CheckiDecryptionFils())
			{
				// Source and save folders are set directly on the native interface before
				// starting, and their results are ignored; the method always returns true.
				iDecryptionFils.SetEncryptionFolder(sourceFolder);
				iDecryptionFils.SetDecryptionSaveFolder(saveFolder);
				iDecryptionFils.StartDecryptionFils();
				Trace.WriteLine("ICloudManager StartDecryptionFils inc Success");
			}
			Trace.WriteLine("ICloudManager StartDecryptionFils inc End");
			return true;
		}
		/// <summary>
		/// 暂停文件解密
		/// </summary>
		/// <returns></returns>
		public bool PauseDecryptionFils()
		{
			Trace.WriteLine("ICloudManager PauseDecryptionFils inc Start");
			bool res = CheckiDecryptionFils() && (iDecryptionFils.PauseDecryptionFils() == 0);
			Trace.WriteLine("ICloudManager PauseDecryptionFils inc End");
			return res;
		}
		/// <summary>
		/// 继续文件解密
		/// </summary>
		/// <returns></returns>
		public bool ResumeDecryptionFils()
		{
			Trace.WriteLine("ICloudManager ResumeDecryptionFils inc Start");
			bool res = CheckiDecryptionFils() && (iDecryptionFils.ResumeDecryptionFils() == 0);
			Trace.WriteLine("ICloudManager ResumeDecryptionFils inc End");
			return res;
		}
		/// <summary>
		/// 停止文件解密
		/// </summary>
		/// <returns></returns>
		public bool StopDecryptionFils()
		{
			Trace.WriteLine("ICloudManager StopDecryptionFils inc Start");
			bool res = CheckiDecryptionFils() && (iDecryptionFils.StopDecryptionFils() == 0);
			Trace.WriteLine("ICloudManager StopDecryptionFils inc End");
			return res;
		}
		#endregion
		#endregion
	}
}
