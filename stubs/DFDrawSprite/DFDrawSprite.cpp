// Stand-in for the maker's native engine DFDrawSprite and the iCloud service behind it, neither of which can
// be had here. It serves the COM interfaces that ICloudManager calls (src/ICloudInterfaces.cs, same order)
// over a cloud folder named by the environment variable ICLOUD_STUB_DIR, laid out as the README says:
// login, backup listing, download, classify and "decrypt" (a plain copy) all work on those folders.
#include <algorithm>
#include <atomic>
#include <chrono>
#include <codecvt>
#include <condition_variable>
#include <cstdlib>
#include <cstring>
#include <ctime>
#include <filesystem>
#include <fnmatch.h>
#include <fstream>
#include <locale>
#include <map>
#include <mutex>
#include <set>
#include <string>
#include <sys/stat.h>
#include <thread>
#include <unistd.h>
#include <vector>

namespace fs = std::filesystem;
typedef const char16_t* wstr;

enum { NO_BACK_UP_FILES = 1524, FOLDER_NO_RIGHT_TO_WRITE = 1527, URSER_STOP = 1529, USERID_OR_PSW_ERROR = 1530,
	ALL_FILE_DOWNLOAD_FAIL = 1532, PARTIAL_FILE_DOWNLOAD_FAIL = 1533, PROTECTED_WITH_TWO_STEP_VERIFICATION = 1534 };

static std::wstring_convert<std::codecvt_utf8_utf16<char16_t>, char16_t> utf8;
static std::string Text(wstr s) { return s ? utf8.to_bytes(s) : std::string(); }
// The engine is a Windows DLL: paths may come with backslashes.
static fs::path PathOf(wstr s) { std::string p = Text(s); std::replace(p.begin(), p.end(), '\\', '/'); return p; }
// A returned string is freed by the caller with free().
static char16_t* Return(const std::string& s)
{
	std::u16string u = utf8.from_bytes(s);
	char16_t* p = (char16_t*)malloc((u.size() + 1) * sizeof(char16_t));
	memcpy(p, u.c_str(), (u.size() + 1) * sizeof(char16_t));
	return p;
}
static std::string TimeText(time_t t)
{
	char buf[32];
	strftime(buf, sizeof buf, "%Y-%m-%d %H:%M:%S", localtime(&t));
	return buf;
}
static time_t ModifiedTime(const fs::path& p) { struct stat st = {}; stat(p.c_str(), &st); return st.st_mtime; }
static std::string FirstLine(const fs::path& p) { std::ifstream f(p); std::string line; std::getline(f, line); return line; }
static bool Matches(const std::vector<std::string>& patterns, const fs::path& file)
{
	for (const std::string& pattern : patterns)
		if (fnmatch(pattern.c_str(), file.filename().c_str(), FNM_CASEFOLD) == 0)
			return true;
	return false;
}
// Entries of a folder in name order: its folders or its files.
static std::vector<fs::path> Entries(const fs::path& dir, bool folders)
{
	std::vector<fs::path> entries;
	std::error_code ec;
	for (fs::directory_iterator it(dir, ec), end; !ec && it != end; it.increment(ec))
		if (folders ? it->is_directory() : it->is_regular_file())
			entries.push_back(it->path());
	std::sort(entries.begin(), entries.end());
	return entries;
}
static std::vector<fs::path> FilesUnder(const fs::path& dir)
{
	std::vector<fs::path> files;
	std::error_code ec;
	for (fs::recursive_directory_iterator it(dir, ec), end; !ec && it != end; it.increment(ec))
		if (it->is_regular_file())
			files.push_back(it->path());
	std::sort(files.begin(), files.end());
	return files;
}

static std::mutex logLock;
static fs::path logFile;
static void Log(const std::string& line)
{
	std::lock_guard<std::mutex> hold(logLock);
	std::ofstream(logFile, std::ios::app) << TimeText(time(nullptr)) << " " << line << "\n";
}

struct Unknown
{
	virtual int QueryInterface(const void*, void** ppv) { *ppv = this; return 0; }
	virtual unsigned AddRef() { return 1; }
	virtual unsigned Release() { return 1; }
};
// ILoginDelegate, IGetBackupInfoDelegate
struct FinishDelegate : Unknown { virtual void Finished(int errorCode) = 0; };
// IDownloadDelegate, ICompositeFileDelegate, IDecryptionFilsDelegate
struct TaskDelegate : Unknown
{
	virtual void Progress(int finishedCount, int totalCount) = 0;
	virtual void Finished(int errorCode) = 0;
};

// IDeviceBackupInfos, ISnapshotInfos
template <class T> struct Infos : Unknown
{
	std::vector<T*> items;
	virtual int GetCount() { return (int)items.size(); }
	virtual int GetItem(int index, void** ppv)
	{
		if (index < 0 || index >= (int)items.size())
			return 1;
		*ppv = items[index];
		return 0;
	}
};

struct SnapshotInfo : Unknown
{
	fs::path dir;
	std::map<std::string, std::string> device;
	long long size = 0;
	virtual int IsCompleteBackup() { return !fs::exists(dir / "incomplete"); }
	virtual char16_t* GetSnapshotID() { return Return(dir.filename()); }
	virtual long long GetSnapshotSize() { return size; }
	virtual char16_t* GetBackupTime() { return Return(TimeText(ModifiedTime(dir))); }
	virtual char16_t* GetDeviceName() { return Return(device["name"]); }
	virtual char16_t* GetSystemVersion() { return Return(device["version"]); }
};

struct DeviceBackupInfo : Unknown
{
	fs::path dir;
	std::map<std::string, std::string> device;
	Infos<SnapshotInfo> snapshots;
	time_t lastBackup = 0;
	long long totalSize = 0;
	virtual int GetISnapshotInfos(void** ppv) { *ppv = &snapshots; return 0; }
	virtual char16_t* GetColor() { return Return(device["color"]); }
	virtual char16_t* GetType() { return Return(device["type"]); }
	virtual char16_t* GetLastBackupTime() { return Return(TimeText(lastBackup)); }
	virtual char16_t* GetUDID() { return Return(dir.filename()); }
	virtual long long GetBackupTotalSize() { return totalSize; }
};

// The one worker loop of download, classify and decrypt: copies file after file, with pause, resume
// and stop acting between files, and reports progress and the result to the task's delegate.
struct Task : Unknown
{
	TaskDelegate* callback = nullptr;
	std::atomic<bool> running{false};
	std::mutex lock;
	std::condition_variable changed;
	bool paused = false, stopped = false;

	int Run(const char* name, const fs::path& target, std::vector<std::pair<fs::path, fs::path>> copies)
	{
		if (running.exchange(true))
			return 1;
		paused = stopped = false;
		Log(std::string(name) + " " + std::to_string(copies.size()) + " files to " + target.string());
		std::thread([=]() {
			std::error_code ec;
			fs::create_directories(target, ec);
			int failed = 0, finished = 0, total = (int)copies.size();
			int result = access(target.c_str(), W_OK) != 0 ? FOLDER_NO_RIGHT_TO_WRITE : 0;
			for (size_t i = 0; result == 0 && i < copies.size(); i++)
			{
				{
					// Each file stands in for a transfer that takes a moment.
					std::unique_lock<std::mutex> hold(lock);
					changed.wait_for(hold, std::chrono::milliseconds(200), [this] { return stopped; });
					changed.wait(hold, [this] { return !paused || stopped; });
					if (stopped)
					{
						result = URSER_STOP;
						break;
					}
				}
				fs::create_directories(copies[i].second.parent_path(), ec);
				if (!fs::copy_file(copies[i].first, copies[i].second, fs::copy_options::overwrite_existing, ec))
					failed++;
				if (callback)
					callback->Progress(++finished, total);
			}
			if (result == 0 && failed > 0)
				result = failed == total ? ALL_FILE_DOWNLOAD_FAIL : PARTIAL_FILE_DOWNLOAD_FAIL;
			Log(std::string(name) + " finished: " + std::to_string(result));
			running = false;
			if (callback)
				callback->Finished(result);
		}).detach();
		return 0;
	}
	int Set(bool& flag, bool value)
	{
		std::lock_guard<std::mutex> hold(lock);
		flag = value;
		changed.notify_all();
		return running ? 0 : 1;
	}
};

static struct Engine* engine;

struct LogInICloud : Unknown
{
	FinishDelegate* callback = nullptr;
	virtual int SetLoginDelegate(FinishDelegate* d) { callback = d; return 0; }
	virtual int LoginICloud(wstr userID, wstr pwd) { return LoginICloudWithCode(userID, pwd, nullptr); }
	virtual int LoginICloudWithCode(wstr userID, wstr pwd, wstr verifyCode);
};

struct GetBackupInfo : Unknown
{
	FinishDelegate* callback = nullptr;
	std::atomic<bool> cancelled{false};
	Infos<DeviceBackupInfo>* devices = new Infos<DeviceBackupInfo>();
	virtual int SetIGetBackupInfoDelegate(FinishDelegate* d) { callback = d; return 0; }
	virtual int StartGetBackupInfo();
	virtual int CancelGetBackupInfo() { cancelled = true; return 0; }
	virtual int GetIDeviceBackupInfo(void** ppv) { *ppv = devices; return 0; }
};

struct FilterDownloadFiles : Unknown
{
	std::vector<std::string> blackList, whiteList;
	std::set<int> categories;
	virtual int AddBlackListFile(wstr name) { blackList.push_back(Text(name)); return 0; }
	virtual int ClearAllBlackList() { blackList.clear(); return 0; }
	virtual int AddWhiteListFile(wstr name) { whiteList.push_back(Text(name)); return 0; }
	virtual int ClearAllWhiteList() { whiteList.clear(); return 0; }
	virtual int ClearFilterSetting() { categories.clear(); return 0; }
	virtual int AddFilterSetting(int category) { categories.insert(category); return 0; }
};

struct DownloadBackupFiles : Task
{
	FilterDownloadFiles filter;
	SnapshotInfo* chosen = nullptr;
	virtual int SetIDownloadDelegate(TaskDelegate* d) { callback = d; return 0; }
	virtual int GetIFilterDownloadFiles(void** ppv) { *ppv = &filter; return 0; }
	virtual int ChooseDownloadBackupData(int deviceIndex, int backupIndex);
	virtual int StartDownload();
	virtual int PauseDownload() { return Set(paused, true); }
	virtual int ResumeDownload() { return Set(paused, false); }
	virtual int StopDownload() { return Set(stopped, true); }
};

struct ClassifySetting : Unknown
{
	std::vector<std::pair<std::vector<std::string>, fs::path>> classifyFiles;
	virtual int AddClassifyFile(wstr classifyFilePath, wstr saveFolder)
	{
		std::ifstream f(PathOf(classifyFilePath));
		std::vector<std::string> patterns;
		for (std::string line; std::getline(f, line);)
			if (!line.empty())
				patterns.push_back(line);
		classifyFiles.push_back({patterns, PathOf(saveFolder)});
		return f.eof() ? 0 : 1;
	}
	virtual int ClearAllClassifyFiles() { classifyFiles.clear(); return 0; }
};

struct ClassifyCompositeFiles : Task
{
	ClassifySetting setting;
	fs::path taskFolder, saveFolder;
	std::string udid;
	virtual int SetICompositeFileDelegate(TaskDelegate* d) { callback = d; return 0; }
	virtual int GetIClassifySetting(void** ppv) { *ppv = &setting; return 0; }
	virtual int SetCompositeTaskFolderPath(wstr path) { taskFolder = PathOf(path); return 0; }
	virtual int SetCompositeDeviceUDID(wstr deviceUDID) { udid = Text(deviceUDID); return 0; }
	virtual int SetCompositeSaveFolderPath(wstr path) { saveFolder = PathOf(path); return 0; }
	virtual int StartCompositeFile()
	{
		std::vector<std::pair<fs::path, fs::path>> copies;
		for (const fs::path& file : FilesUnder(taskFolder / udid))
		{
			fs::path folder = saveFolder;
			for (auto& classifyFile : setting.classifyFiles)
				if (Matches(classifyFile.first, file))
				{
					folder = classifyFile.second;
					break;
				}
			copies.push_back({file, folder / file.filename()});
		}
		return Run("Classify", saveFolder, copies);
	}
	virtual int PauseCompositeFile() { return Set(paused, true); }
	virtual int ResumeCompositeFile() { return Set(paused, false); }
	virtual int StopCompositeFile() { return Set(stopped, true); }
};

// The engine's key-based decryption cannot be had: files are copied as they are.
struct DecryptionFils : Task
{
	fs::path sourceFolder, saveFolder;
	virtual int SetDecryptionFilsDelegate(TaskDelegate* d) { callback = d; return 0; }
	virtual int SetEncryptionFolder(wstr path) { sourceFolder = PathOf(path); return 0; }
	virtual int SetDecryptionSaveFolder(wstr path) { saveFolder = PathOf(path); return 0; }
	virtual int StartDecryptionFils()
	{
		std::vector<std::pair<fs::path, fs::path>> copies;
		for (const fs::path& file : FilesUnder(sourceFolder))
			copies.push_back({file, saveFolder / fs::relative(file, sourceFolder)});
		return Run("Decrypt", saveFolder, copies);
	}
	virtual int PauseDecryptionFils() { return Set(paused, true); }
	virtual int ResumeDecryptionFils() { return Set(paused, false); }
	virtual int StopDecryptionFils() { return Set(stopped, true); }
};

struct Engine : Unknown
{
	LogInICloud login;
	GetBackupInfo backupInfo;
	DownloadBackupFiles download;
	ClassifyCompositeFiles classify;
	DecryptionFils decrypt;
	fs::path account, systemFilesFolder, downloadFolder;
	virtual int SetLogFilePath(wstr path) { logFile = PathOf(path); Log("log started"); return 0; }
	virtual int GetILogInICloud(void** ppv) { *ppv = &login; return 0; }
	virtual int GetIGetBackupInfo(void** ppv) { *ppv = &backupInfo; return 0; }
	virtual int GetIDownloadBackupFiles(void** ppv) { *ppv = &download; return 0; }
	virtual int GetIClassifyCompositeFiles(void** ppv) { *ppv = &classify; return 0; }
	virtual int GetIDecryptionFils(void** ppv) { *ppv = &decrypt; return 0; }
	virtual int SetSystemFilesSaveFolderPath(wstr path) { systemFilesFolder = PathOf(path); return 0; }
	virtual int SetDownloadToFolderPath(wstr path) { downloadFolder = PathOf(path); return 0; }
};

// The account folder's password and, when two-step verification is on, its code decide the result,
// which reaches the delegate from the engine's own thread.
int LogInICloud::LoginICloudWithCode(wstr userID, wstr pwd, wstr verifyCode)
{
	const char* cloud = getenv("ICLOUD_STUB_DIR");
	std::string id = Text(userID), password = Text(pwd), code = Text(verifyCode);
	fs::path account = fs::path(cloud ? cloud : ".") / id;
	std::thread([=]() {
		int result = USERID_OR_PSW_ERROR;
		if (!id.empty() && fs::is_directory(account) && FirstLine(account / "password") == password)
		{
			if (!fs::exists(account / "code") || FirstLine(account / "code") == code)
				result = 0;
			else if (code.empty())
				result = PROTECTED_WITH_TWO_STEP_VERIFICATION;
		}
		engine->account = result == 0 ? account : fs::path();
		Log("Login " + account.filename().string() + ": " + std::to_string(result));
		if (callback)
			callback->Finished(result);
	}).detach();
	return 0;
}

// Lists the signed-in account's devices and their snapshots in name order, sized from their files.
int GetBackupInfo::StartGetBackupInfo()
{
	cancelled = false;
	std::thread([this]() {
		Infos<DeviceBackupInfo>* listed = new Infos<DeviceBackupInfo>();
		int backups = 0;
		for (const fs::path& dir : engine->account.empty() ? std::vector<fs::path>() : Entries(engine->account, true))
		{
			if (cancelled)
			{
				if (callback)
					callback->Finished(URSER_STOP);
				return;
			}
			DeviceBackupInfo* device = new DeviceBackupInfo();
			device->dir = dir;
			std::ifstream f(dir / "device");
			for (std::string line; std::getline(f, line);)
				if (line.find('=') != std::string::npos)
					device->device[line.substr(0, line.find('='))] = line.substr(line.find('=') + 1);
			for (const fs::path& snapshotDir : Entries(dir, true))
			{
				SnapshotInfo* snapshot = new SnapshotInfo();
				snapshot->dir = snapshotDir;
				snapshot->device = device->device;
				for (const fs::path& file : FilesUnder(snapshotDir))
					snapshot->size += fs::file_size(file);
				device->totalSize += snapshot->size;
				device->lastBackup = std::max(device->lastBackup, ModifiedTime(snapshotDir));
				device->snapshots.items.push_back(snapshot);
				backups++;
			}
			listed->items.push_back(device);
		}
		devices = listed;
		Log("Backup info: " + std::to_string(listed->items.size()) + " devices, " + std::to_string(backups) + " backups");
		if (callback)
			callback->Finished(backups == 0 ? NO_BACK_UP_FILES : 0);
	}).detach();
	return 0;
}

int DownloadBackupFiles::ChooseDownloadBackupData(int deviceIndex, int backupIndex)
{
	Infos<DeviceBackupInfo>* devices = engine->backupInfo.devices;
	void* snapshot = nullptr;
	if (deviceIndex < 0 || deviceIndex >= devices->GetCount() || devices->items[deviceIndex]->snapshots.GetItem(backupIndex, &snapshot) != 0)
		return 1;
	chosen = (SnapshotInfo*)snapshot;
	return 0;
}

// Files of the filtered categories into <download folder>/<UDID>/<SnapshotID>/<N>/, the snapshot's own
// files into the system-files folder.
int DownloadBackupFiles::StartDownload()
{
	if (!chosen)
		return 1;
	std::vector<std::pair<fs::path, fs::path>> copies;
	fs::path target = engine->downloadFolder / chosen->dir.parent_path().filename() / chosen->dir.filename();
	for (const fs::path& categoryDir : Entries(chosen->dir, true))
	{
		if (!filter.categories.empty() && !filter.categories.count(atoi(categoryDir.filename().c_str())))
			continue;
		for (const fs::path& file : FilesUnder(categoryDir))
			if (!Matches(filter.blackList, file) && (filter.whiteList.empty() || Matches(filter.whiteList, file)))
				copies.push_back({file, target / categoryDir.filename() / fs::relative(file, categoryDir)});
	}
	for (const fs::path& file : Entries(chosen->dir, false))
		if (file.filename() != "incomplete")
			copies.push_back({file, engine->systemFilesFolder / file.filename()});
	return Run("Download", engine->downloadFolder, copies);
}

extern "C" int CreateICloudRoot(void** ppv)
{
	if (!engine)
		engine = new Engine();
	*ppv = engine;
	return 0;
}
