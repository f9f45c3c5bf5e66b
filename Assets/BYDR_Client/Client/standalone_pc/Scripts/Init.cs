using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;
using ALVELIA;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class Init : MonoBehaviour
{
    [HideInInspector]
    public string mDestPath = "E:/HLSRPG_PC_Installer/ALVELIA_Installer/ServerData/bin/installer_standalone_debug.bin/";
    [HideInInspector]
    public string mGameName = "standalone_pc_debug";
    public List<StandalonePkgInfo> mUpdateInfoList = new List<StandalonePkgInfo>();
    [HideInInspector]
    public TConfigList<StandalonePkgInfo> mPkgInfoList;
    [HideInInspector]
    public Slider mSlider;

    [HideInInspector]
    public string errorMsg;
    [HideInInspector]
    public int mMaxDownloadingCount = 30;

    public InstallerWindow installerWindow;
    public UICommonAlertWindow commonAlertWindow;
    private bool _isDownloading;
    private string _installPath;
    private const string InstallRootDirName = "bydr";

    protected string GameName
    {
        get { return mGameName + ".exe"; }
    }

    // Start is called before the first frame update
    public void Start()
    {
        DontDestroyOnLoad(this);

#if !UNITY_EDITOR
                SetResolutionForPC();
#endif

        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        Application.targetFrameRate = 25;
        Resources.UnloadUnusedAssets();
        GC.Collect();

        gameObject.RegisterSingleton<VersionMgr>();
        
        installerWindow.btnClose.onClick.AddListener(() =>
        {
            commonAlertWindow.ShowSingleConfirm("确认", "确认退出游戏", () =>
            {
                Application.Quit();
            }, "退出");
        });
        StartAsync().Forget();
       
    }

    private void OnDestroy()
    {
        AppSetting.Clear();
    }

    public bool HasError()
    {
        return !string.IsNullOrEmpty(errorMsg);
    }
    
    private async UniTask StartAsync()
    {
        try
        {
            Debug.Log("version checking begin");
            await SingletonObject<VersionMgr>.Get().CheckClientVersion();
            installerWindow.txtVersion.text = SingletonObject<VersionMgr>.Get().netVersion;

            await ET.YooAssetHelper.YooAssetInitializeAsync();
            
            await AppSetting.LoadClientSettingList();
        }
        catch (Exception e)
        {
            Debug.LogError(e.StackTrace);
            commonAlertWindow.ShowSingleConfirm("检查更新失败", "检查更新失败,请重试", () => { StartAsync().Forget(); }, "重试");
            return;
        }

        TryUpdate().Forget();
    }

    private async UniTask TryUpdate()
    {
        errorMsg = "";
        if (SingletonObject<VersionMgr>.Get().updateType != VersionMgr.EUpdateType.None)
        {
            var url = SingletonObject<VersionMgr>.Get().GetApkDownloadUrl() + Util.TimeStamp();
            Debug.Log("webupdate " + url);
            commonAlertWindow.ShowSingleConfirm("更新提示", "发现新版本，请前往更新", () =>
            {
                Application.OpenURL(url);
            }, "开始更新", false);

            SetProgressInfo("游戏安装发生错误");
            return;
        }

        installerWindow.btnStart.interactable = false;


        await LoadGameName();
        if (SearchGame())
        {
            Debug.Log("found game:" + _installPath);
        }
        else
        {
            string driverName = FindAvailableDriver();
            _installPath = driverName + ":/" + InstallRootDirName + "/";
            Debug.Log("found a new driver:" + _installPath);
        }

        SetProperty(_installPath, installerWindow.slider);

        //游戏包已经拷贝到固定目录
        if (IsGameInPkg())
        {
            SetProgressInfo("游戏正在安装...");

            await CopyGame(GetGamePkgDir(), _installPath);
        }

        if (!HasError())
        {
            {
                await Load();
                SetProgressInfo("正在检测游戏资源");
                await CheckUpdate(this.mUpdateInfoList);
                await Download(mUpdateInfoList);
                await UniTask.Delay(1);

                await DecompressFiles();
                await UniTask.Delay(1);

                SetProgressInfo("恢复可执行文件...");
                await RestoreGame(true);
                await UniTask.Delay(1);

                SetProgressInfo("删除临时文件...");
                await RemoveCacheFiles();
            }
        }

        if (HasError())
        {
            commonAlertWindow.ShowSingleConfirm("游戏安装发生错误", errorMsg, () => { TryUpdate().Forget(); }, "重试");

            SetProgressInfo("游戏安装发生错误");
        }
        else
        {
            SetProgressInfo("准备完毕，可以开始游戏了");
            {
                GameStartAsync().Forget();
            }
        }
    }


    async UniTask GameStartAsync()
    {
        OpenProcess(_installPath + GameName);
        await UniTask.Delay(TimeSpan.FromSeconds(1f));
        Application.Quit(0);
    }


    private async UniTask RefreshProgressInfo()
    {
        while (_isDownloading)
        {
            ulong maxSize = 0, prevSize = 0;
            this.GetTotalSize(ref prevSize, ref maxSize);

            await UniTask.Delay(1000);

            ulong curSize = 0;
            this.GetTotalSize(ref curSize, ref maxSize);

            networkSpeed = curSize - prevSize;
            prevSize = curSize;

            await UniTask.Delay(10);
            CalculateProgressInfo();
        }
    }


    private void CalculateProgressInfo()
    {
        double megaByte = Math.Pow(2, 20);
        double networkSpeed = GetNetworkSpeed();
        double curSize = GetCurSize();
        double maxSize = GetMaxSize();

        var speedMb = Math.Round(networkSpeed / megaByte, 2);
        string txtDownSpeed = "下载速度：" + speedMb + "MB/S";

        double curSizeMb = Math.Round(curSize / megaByte, 2);
        double maxSizeMb = Math.Round(maxSize / megaByte, 2);
        string txtDownVolume = "下载游戏资源：" + curSizeMb + "MB/" + maxSizeMb + "MB";

        networkSpeed = networkSpeed == 0 ? 10000000 : networkSpeed;
        string txtRest = "预计剩余时间：" + GetTimeStr((int) ((maxSize - curSize) / networkSpeed));
        SetProgressInfo(txtDownVolume, txtDownSpeed, txtRest);
    }

    private string GetTimeStr(int timeBySecond)
    {
        int hours = 60 * 60;
        int minutes = 60;

        int curHour = timeBySecond / hours;
        int curMinute = (timeBySecond % hours) / minutes;
        int curSecond = timeBySecond % minutes;

        string hourStr = curHour.ToString("D2");
        string minuteStr = curMinute.ToString("D2");
        string secondStr = curSecond.ToString("D2");

        return hourStr + ":" + minuteStr + ":" + secondStr;
    }

    private bool IsGameInPkg()
    {
        return Directory.Exists(GetGamePkgDir());
    }

    private string GetGamePkgDir()
    {
        return Application.streamingAssetsPath + "/yxlr2/";
    }

    private void SetProgressInfo(string txtDownVolumeStr, string txtDownSpeedStr = "", string txtRestTimeStr = "")
    {
        installerWindow.SetProgressInfo(txtDownVolumeStr, txtDownSpeedStr, txtRestTimeStr);
    }


    private bool SearchGame()
    {
        _installPath = GetGamePkgDir();
        var driverName = SearchGame(InstallRootDirName + "/" + GameName);
        if (!String.IsNullOrEmpty(driverName))
        {
            _installPath = driverName + ":/" + InstallRootDirName + "/";
            return true;
        }


        return false;
    }

    public static void SetResolutionForPC()
    {
        try
        {
            if (Application.platform == RuntimePlatform.WindowsPlayer)
            {
                Application.runInBackground = true;
                var width = Screen.currentResolution.width;
                var height = Screen.currentResolution.height;
                float rate = 1.8f;
                if (width > 2000 && height > 1200)
                {
                    Screen.SetResolution(2000, Mathf.FloorToInt(2000 / rate), false);
                }
                else if (width > 1800 && height > 1080)
                {
                    Screen.SetResolution(1800, Mathf.FloorToInt(1800 / rate), false);
                }
                else if (width > 1440 && height > 900)
                {
                    Screen.SetResolution(1440, Mathf.FloorToInt(1440 / rate), false);
                }
                else if (width == 1440 && height == 900)
                {
                    Screen.SetResolution(1280, Mathf.FloorToInt(1280 / rate), false);
                }
                else if (width > 1366 && height > 768)
                {
                    Screen.SetResolution(1200, Mathf.FloorToInt(1200 / rate), false);
                }
                else if (width == 1366 && height == 768)
                {
                    Screen.SetResolution(1159, Mathf.FloorToInt(1159 / rate), false);
                }
                else
                {
                    Screen.SetResolution(1024, Mathf.FloorToInt(1024 / rate), false);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    public void SetSlider(Slider slider)
    {
        this.mSlider = slider;
    }

    public void SetProperty(string destPath, Slider slider)
    {
        this.mDestPath = destPath;
        this.mSlider = slider;
    }

    public float percent
    {
        get
        {
            ulong curSize = 0, maxSize = 0;
            this.GetTotalSize(ref curSize, ref maxSize);
            return (float) curSize / maxSize;
        }
    }

    public int GetCurLoadingCount()
    {
        int curCount = 0;
        foreach (var update in mUpdateInfoList)
        {
            if (update.status == StandalonePkgInfo.EStatus.Loading && update.webReq != null)
            {
                curCount++;
            }
        }

        return curCount;
    }

    public void GetTotalSize(ref ulong curSize, ref ulong maxSize)
    {
        foreach (var update in mUpdateInfoList)
        {
            maxSize += (ulong) update.size;
            if (update.status == StandalonePkgInfo.EStatus.Success || update.status == StandalonePkgInfo.EStatus.Failed)
            {
                curSize += (ulong) update.size;
            }
            else if (update.status == StandalonePkgInfo.EStatus.Loading && update.webReq != null)
            {
                curSize += (ulong) (update.size * update.webReq.downloadProgress);
            }
        }
    }

    public ulong GetMaxSize()
    {
        ulong curSize = 0, maxSize = 0;
        this.GetTotalSize(ref curSize, ref maxSize);

        return maxSize;
    }

    public ulong GetCurSize()
    {
        ulong curSize = 0, maxSize = 0;
        this.GetTotalSize(ref curSize, ref maxSize);
        return curSize;
    }

    public ulong GetNetworkSpeed()
    {
        return networkSpeed;
    }

    public ulong networkSpeed;

    private async UniTask UpdateNetworkSpeed()
    {
        for (;;)
        {
            ulong curSize = 0, maxSize = 0;
            this.GetTotalSize(ref curSize, ref maxSize);
            await UniTask.Delay(1000);
            ulong newSize = 0;
            this.GetTotalSize(ref newSize, ref maxSize);
            networkSpeed = (newSize - curSize);
            curSize = newSize;
        }
    }

    void SetSlider(int i, int size)
    {
        if (size > 0)
        {
            mSlider.value = (float) i / size;
        }
        else
        {
            mSlider.value = 1f;
        }
    }

    async UniTask LoadGameName()
    {
        string gameName = "";
        try
        {
            if (String.IsNullOrEmpty(gameName)) //如果没有自定义
            {
                var channelName = AppSetting.GetGameChannelName();
                Debug.Log("gameChannelName=" + channelName);
                var setting = AppSetting.GetCDN() + channelName + "/pc/asset/" +
                              AppSetting.GetChannelName() + "_" +
                              SingletonObject<VersionMgr>.Get().netVersion + ".gamename" + Util.TimeStamp();

                Debug.Log("setting=" + setting);
                for (int i = 0; i < 5; i++)
                {
                    using var webReq = UnityWebRequest.Get(setting);
                    webReq.SendWebRequest();
                    await UniTask.WaitUntil(() => webReq.isDone);
                    if (webReq.isDone && !webReq.isHttpError && !webReq.isNetworkError)
                    {
                        gameName = System.Text.Encoding.UTF8.GetString(webReq.downloadHandler.data);
                        break;
                    }
                    else
                    {
                        await UniTask.Delay(1);
                    }
                }
            }

            if (!String.IsNullOrEmpty(gameName))
            {
                this.mGameName = gameName;
            }
            else
            {
                this.errorMsg = "游戏配置下载失败，请检查网络，并重启游戏";
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e + e.StackTrace);
            this.errorMsg = "游戏配置下载失败，请检查网络，并重启游戏";
        }
    }

    public async UniTask Load()
    {
        this.CreateCacheDir();
        mPkgInfoList = new TConfigList<StandalonePkgInfo>();

        try
        {
            string fileListUrl = AppSetting.GetAssetUrl() + AppSetting.GetGameChannelName() + "_" +
                                 SingletonObject<VersionMgr>.Get().netVersion + ".yxlr"
                                 + Util.TimeStamp();

            Debug.Log("fsurl=" + fileListUrl);

            var downloadedContent = "";
            for (int i = 0; i < 5; i++)
            {
                using var downloadFileRequest = UnityWebRequest.Get(fileListUrl);
                downloadFileRequest.SendWebRequest();
                await UniTask.WaitUntil(() => downloadFileRequest.isDone);

                if (downloadFileRequest.isDone && !downloadFileRequest.isHttpError &&
                    !downloadFileRequest.isNetworkError)
                {
                    downloadedContent = downloadFileRequest.downloadHandler.text;

                    break;
                }
                else
                {
                    await UniTask.Delay(1);
                }
            }


            if (!String.IsNullOrEmpty(downloadedContent))
            {
                mPkgInfoList.LoadContent("yxlr", downloadedContent);
            }
            else
            {
                this.errorMsg = "文件列表下载失败，请检查网络，并重启游戏";
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.StackTrace);
            this.errorMsg = "文件列表下载失败，请检查网络，并重启游戏";
        }
    }

    async UniTask CheckUpdate(List<StandalonePkgInfo> updateInfoList)
    {
        updateInfoList.Clear();

        for (int i = 0; i < mPkgInfoList.values.Count; i++)
        {
            var info = mPkgInfoList.values[i];
            string localPath = mDestPath + info.localFilePath;
            bool needUpdate = true;

            if (File.Exists(localPath)) //文件存在
            {
                if (Util.GetFileMd5FromStream(localPath) == info.md5) //当前文件就是最新的
                {
                    needUpdate = false;
                }
            }

            if (needUpdate)
            {
                updateInfoList.Add(info);
            }

            if (i % 100 == 0)
                await UniTask.Delay(TimeSpan.FromSeconds(0.001f));

            SetSlider(i, mPkgInfoList.values.Count);
        }
    }

    private async UniTask Download(List<StandalonePkgInfo> updateInfoList)
    {
        try
        {
            List<StandalonePkgInfo> tmpUpdateInfoList = new List<StandalonePkgInfo>();
            tmpUpdateInfoList.AddRange(updateInfoList);
            var downloadingInfoList = new List<StandalonePkgInfo>();
            List<StandalonePkgInfo> failedInfoList = new List<StandalonePkgInfo>();

            if (updateInfoList.Count > 0)
            {
                _isDownloading = true;

                RefreshProgressInfo().Forget();

                while (tmpUpdateInfoList.Count > 0 || downloadingInfoList.Count > 0)
                {
                    if (downloadingInfoList.Count < this.mMaxDownloadingCount && tmpUpdateInfoList.Count > 0)
                    {
                        StandalonePkgInfo info = tmpUpdateInfoList[0];
                        downloadingInfoList.Add(info);
                        tmpUpdateInfoList.RemoveAt(0);
                        await DownloadOneFile(info, downloadingInfoList, failedInfoList);
                    }

                    mSlider.value = percent;
                }


                if (failedInfoList.Count > 0)
                {
                    Debug.LogError("有些文件下载失败");
                    foreach (var file in failedInfoList)
                    {
                        Debug.LogError("file download failed:" + file);
                    }

                    errorMsg = "游戏文件下载失败，请检查网络，并重启游戏";
                }

                _isDownloading = false;
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.StackTrace);
            this.errorMsg = "游戏文件下载失败，请检查网络，并重启游戏";
            _isDownloading = false;
        }
    }

    private async UniTask DownloadOneFile(StandalonePkgInfo info,
        List<StandalonePkgInfo> downloadingInfoList,
        List<StandalonePkgInfo> failedFileList)
    {
        var requestUrl = AppSetting.GetAssetUrl() + info.md5 + ".lzma" + Util.TimeStamp();
        bool success = false;

        info.status = StandalonePkgInfo.EStatus.Loading;

        var destUrl = AssetBundleFileInfo.GetDiskFileUrl(info.md5);
        if (File.Exists(destUrl) || File.Exists(destUrl + ".lzma"))
        {
            success = true;
            info.status = StandalonePkgInfo.EStatus.Success;
        }
        else
        {
            for (int i = 0; i < 5; i++)
            {
                var webReq = UnityWebRequest.Get(requestUrl);
                info.webReq?.Dispose();
                info.webReq = webReq;

                webReq.SendWebRequest();
                await UniTask.WaitUntil(() => webReq.isDone);

                if (webReq.isDone && !webReq.isHttpError && !webReq.isNetworkError)
                {
                    try
                    {
                        File.WriteAllBytes(destUrl + ".lzma", webReq.downloadHandler.data);
                        success = true;
                        info.status = StandalonePkgInfo.EStatus.Success;
                        Debug.Log("DownloadSuccess:" + info.localFilePath);
                        break;
                    }
                    catch (Exception e)
                    {
                        success = false;
                        Debug.LogError(e);
                        break;
                    }
                }
                else
                {
                    webReq = null;
                }
            }
        }


        downloadingInfoList.Remove(info);
        if (!success)
        {
            info.status = StandalonePkgInfo.EStatus.Failed;
            failedFileList.Add(info);
        }

        info.webReq?.Dispose();
        info.webReq = null;
    }

    private async UniTask DecompressFiles()
    {
        try
        {
            List<StandalonePkgInfo> failedList = new List<StandalonePkgInfo>();
            var decompressCount = 0;
            for (int i = 0; i < mUpdateInfoList.Count; i++)
            {
                StandalonePkgInfo info = mUpdateInfoList[i];
                var url = AssetBundleFileInfo.GetDiskFileUrl(info.md5);
                var lzmaUrl = AssetBundleFileInfo.GetDiskFileUrl(info.md5) + ".lzma";
                if (File.Exists(lzmaUrl))
                {
                    if (info.localFilePath.Contains("StreamingAssets"))
                    {
                        Copy(lzmaUrl, url);
                    }
                    else if (!DecompressFileLZMA(lzmaUrl, url))
                    {
                        failedList.Add(info);
                    }

                    File.Delete(lzmaUrl);
                    decompressCount++;
                }

                if (i % 20 == 0)
                {
                    SetProgressInfo(String.Format("资源正在解压中...{0}/{1}", i,
                        mUpdateInfoList.Count));
                    await UniTask.Delay(TimeSpan.FromSeconds(0.001f));
                }

                SetSlider(i, mUpdateInfoList.Count);
            }


            if (failedList.Count > 0)
            {
                errorMsg = "文件解压失败，请检查网络，并重启游戏";
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.StackTrace);
            this.errorMsg = "文件解压失败，请检查网络，并重启游戏";
        }
    }

    private async UniTask RestoreGame(bool deleteCache)
    {
        try
        {
            for (int i = 0; i < mUpdateInfoList.Count; i++)
            {
                StandalonePkgInfo info = mUpdateInfoList[i];

                string localPath = mDestPath + info.localFilePath;
                var url = AssetBundleFileInfo.GetDiskFileUrl(info.md5);

                try
                {
                    Copy(url, localPath);
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    errorMsg = "游戏安装失败，请重启游戏";
                }


                if (i % 20 == 0)
                    await UniTask.Delay(TimeSpan.FromSeconds(0.001f));

                SetSlider(i, mUpdateInfoList.Count);
            }

            SetSlider(mUpdateInfoList.Count, mUpdateInfoList.Count);
        }
        catch (Exception e)
        {
            Debug.LogError(e.StackTrace);
            this.errorMsg = "游戏安装失败，请重启游戏";
        }
    }

    private async UniTask RemoveCacheFiles()
    {
        try
        {
            for (int i = 0; i < mPkgInfoList.values.Count; i++)
            {
                StandalonePkgInfo info = mPkgInfoList.values[i];

                var url = AssetBundleFileInfo.GetDiskFileUrl(info.md5);

                try
                {
                    if (File.Exists(url))
                    {
                        File.Delete(url);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    errorMsg = "游戏安装失败，请重启游戏";
                }

                SetSlider(i, mPkgInfoList.values.Count);
            }

            SetSlider(mPkgInfoList.values.Count, mPkgInfoList.values.Count);
        }
        catch (Exception e)
        {
            Debug.LogError(e.StackTrace);
            this.errorMsg = "游戏安装失败，请重启游戏";
        }
    }

    public IEnumerator CopyGame(String fromDir, String toDir)
    {
        fromDir = SystemPath(fromDir).ToLower();
        toDir = SystemPath(toDir).ToLower();

        List<String> srcFileList = new List<string>();
        CollectAllFiles(srcFileList, fromDir);

        for (int i = 0; i < srcFileList.Count; ++i)
        {
            var path = srcFileList[i].ToLower();
            var topath = path.Replace(fromDir, toDir);
            try
            {
                Copy(path, topath);
            }
            catch (Exception)
            {
                errorMsg = "游戏安装失败，请重启游戏";
                yield break;
            }
            if (i % 10 == 0)
            {
                yield return new WaitForEndOfFrame();
            }

            SetSlider(i, srcFileList.Count);
        }

        //将文件都拷贝完成之后，再删除上次的源文件，防止升级异常，导致文件列表和文件都不完整
        yield return new WaitForEndOfFrame();

        for (int i = 0; i < srcFileList.Count; ++i)
        {
            var path = srcFileList[i].ToLower();
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }

            if (i % 10 == 0)
            {
                yield return new WaitForEndOfFrame();
            }

            SetSlider(i, srcFileList.Count);
        }


        try
        {
            if (Directory.Exists(fromDir))
            {
                Directory.Delete(fromDir, true);
            }
        }
        catch (IOException e)
        {
            Debug.LogError(e);
        }
    }

    public static void Copy(String from, String to)
    {
        try
        {
            if (File.Exists(from))
            {
                var parent = Path.GetDirectoryName(to);
                if (!Directory.Exists(to))
                {
                    Directory.CreateDirectory(parent);
                }

                File.Copy(from, to, true);
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.StackTrace);
            throw;
        }
    }

    public void CreateCacheDir()
    {
        try
        {
            string path = Application.persistentDataPath + "/___Cache";

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                Debug.Log("CacheDir create success:" + path);
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    public void OpenProcess(String path, String args = "")
    {
        try
        {
            Debug.Log("OpenProcess:" + path);
            mCurrentProcess = System.Diagnostics.Process.Start(path, args);
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    public void CloseProcess()
    {
        if (mCurrentProcess != null && !mCurrentProcess.HasExited)
        {
            mCurrentProcess.Kill();
            mCurrentProcess = null;
        }
    }

    public static void KillProcess(string targetName)
    {
        var list = System.Diagnostics.Process.GetProcessesByName(targetName);
        foreach (var process in list)
        {
            process.Kill();
        }
    }

    private System.Diagnostics.Process mCurrentProcess;

    public static String SearchGame(String gamePath)
    {
        foreach (var dInfo in System.IO.DriveInfo.GetDrives())
        {
            try
            {
                if (dInfo.DriveType == System.IO.DriveType.Fixed //只在硬盘里查找
                    && dInfo.IsReady
                    && System.IO.File.Exists(dInfo.Name + gamePath)) //找到了
                {
                    return GetDriver(dInfo.Name);
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e.StackTrace);
            }
        }

        return "";
    }

    public static String GetDriver(String path)
    {
        int index = path.IndexOf(':');
        if (index >= 0)
        {
            return path.Substring(0, index).ToLower();
        }

        return "";
    }

    public static bool IsWorkingDirAvailable(String workingDir, int size)
    {
        string driver = GetDriver(workingDir);
        Debug.Log("workingDirDriver:" + driver);
        return (GetDriverAvailableSpace(driver) > size);
    }

    public static String FindAvailableDriver()
    {
        long maximum = 0;
        String driver = "";

        foreach (var dInfo in System.IO.DriveInfo.GetDrives())
        {
            try
            {
                if (dInfo.DriveType == System.IO.DriveType.Fixed && dInfo.IsReady)
                {
                    long GB_SIZE = 1024 * 1024 * 1024;
                    var szAvailable = dInfo.AvailableFreeSpace / GB_SIZE;
                    if (szAvailable > maximum)
                    {
                        maximum = szAvailable;
                        driver = GetDriver(dInfo.Name);
                    }
                }
            }
            catch (Exception e)
            {
                //ignore
            }
        }

        return driver;
    }

    public static long GetDriverAvailableSpace(String name)
    {
        foreach (var dInfo in System.IO.DriveInfo.GetDrives())
        {
            try
            {
                if (dInfo.DriveType == System.IO.DriveType.Fixed && dInfo.IsReady)
                {
                    long GB_SIZE = 1024 * 1024 * 1024;
                    var szAvailable = dInfo.AvailableFreeSpace / GB_SIZE;
                    var driverName = GetDriver(dInfo.Name);

                    if (driverName == name)
                    {
                        return szAvailable;
                    }
                }
            }
            catch (Exception e)
            {
                //ignore
            }
        }

        return 0;
    }

    public static void CompressFileLZMA(System.IO.Stream input, String outFile)
    {
        SevenZip.Compression.LZMA.Encoder encoder = new SevenZip.Compression.LZMA.Encoder();
        FileStream output = new FileStream(outFile, FileMode.Create);
        encoder.WriteCoderProperties(output);
        // 写入文件长度
        output.Write(BitConverter.GetBytes(input.Length), 0, 8);
        encoder.Code(input, output, input.Length, -1, null);
        output.Flush();
        output.Close();

        input.Close();
    }

    public static void CompressFileLZMA(String inFile, String outFile)
    {
        try
        {
            SevenZip.Compression.LZMA.Encoder encoder = new SevenZip.Compression.LZMA.Encoder();
            FileStream input = new FileStream(inFile, FileMode.Open);
            FileStream output = new FileStream(outFile, FileMode.Create);

            encoder.WriteCoderProperties(output);
            // 写入文件长度
            output.Write(BitConverter.GetBytes(input.Length), 0, 8);
            encoder.Code(input, output, input.Length, -1, null);
            output.Flush();
            output.Close();

            input.Close();
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    public static bool DecompressFileLZMA(String inFile, String outFile)
    {
        try
        {
            SevenZip.Compression.LZMA.Decoder coder = new SevenZip.Compression.LZMA.Decoder();
            using FileStream input = new FileStream(inFile, FileMode.Open);
            using FileStream output = new FileStream(outFile, FileMode.Create);

            // Read the decoder properties  
            byte[] properties = new byte[5];
            input.Read(properties, 0, 5);
            // Read in the decompress file size.  
            byte[] fileLengthBytes = new byte[8];
            input.Read(fileLengthBytes, 0, 8);
            long fileLength = BitConverter.ToInt64(fileLengthBytes, 0);

            // Decompress the file.  
            coder.SetDecoderProperties(properties);
            coder.Code(input, output, input.Length, fileLength, null);
            output.Flush();
            output.Close();
            input.Close();
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError(e);
            return false;
        }
    }


    public static string SystemPath(string path)
    {
        return path.Replace('\\', '/');
    }

    public static void CollectAllFiles(List<string> fileNames, String dir)
    {
        foreach (var f in Directory.GetFiles(dir))
        {
            string path = SystemPath(f);
            fileNames.Add(path);
        }

        foreach (var d in Directory.GetDirectories(dir))
        {
            CollectAllFiles(fileNames, d);
        }
    }

    public static bool IsCmdArgExist(String v)
    {
        String[] args = Environment.GetCommandLineArgs();
        if (args != null)
        {
            foreach (String arg in args)
            {
                if (arg.ToLower().Contains(v.ToLower()))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
