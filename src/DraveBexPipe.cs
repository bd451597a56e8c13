using System;

namespace DraveBex.DraveBexPipe
{
	/// <summary>
	/// One device of the signed-in iCloud account, as ICloudManager.GetDeviceAndBackupInfos fills it.
	/// </summary>
	public class ICloudBackupDeviceInfo
	{
		public int backupCnt;
		public string deviceColor;
		public string deviceType;
		public string lastBackupTime;
		public string udid;
		public long totalSize;
	}

	/// <summary>
	/// One backup (snapshot) of a device.
	/// </summary>
	public class DeviceBackupInfo
	{
		public bool backupComplete;
		public string backupID;
		public long backupSize;
		public string backupTime;
		public string deviceName;
		public string systemVersion;
	}

	/// <summary>
	/// Content types a download is filtered by; ICloudManager.AddFilterSetting maps each flag to the
	/// engine's category numbers.
	/// </summary>
	[Flags]
	public enum iCloudBackupContentTypes
	{
		SMS = 1 << 0,
		CONTACT = 1 << 1,
		CALL = 1 << 2,
		FACETIME = 1 << 3,
		CALENDAR = 1 << 4,
		REMINDERS = 1 << 5,
		NOTE = 1 << 6,
		SAFARI_HISTORY = 1 << 7,
		SAFARI_BOOKMARK = 1 << 8,
		WIFI = 1 << 9,
		PICTURE = 1 << 10,
		VIDEO = 1 << 11,
		DIARY = 1 << 12,
		APP_AND_DATA = 1 << 13,
		APP_ICON = 1 << 14,
		AUDIO = 1 << 15,
		BOOK = 1 << 16,
		DEVICE_SETTING = 1 << 17,
		HEALTH_DATA = 1 << 18,
		VOL_LIST = 1 << 19
	}
}
