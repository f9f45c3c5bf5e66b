/*
 * Describes one catalog bundle and drives its loading. The persistent cache is tried first, then
 * the StreamingAssets package (only for plain or offset bundles). Otherwise UnityWebRequest
 * fetches the file into a temp file, which is md5-checked and renamed into the cache. Loading is
 * polled: UpdateAllDependencies advances this bundle and each depList entry, and LoadSync,
 * LoadAsync or a coroutine yielding this object repeat it until all are open, retrying failures
 * while retryCount lasts.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;

public class AssetBundleFileInfo : CustomYieldInstruction
{
    /// <summary>
    /// Chooses how LoadAssetBundleFromFile opens the file; for Offset and Xor, encryptParameter
    /// holds the offset or the key.
    /// </summary>
    public enum EEncryptType
    {
        Null = 0,   //不加密
        Offset,     //offset加密
        Des,        //des加密
        Xor         //xor加密
    }

    public int index = 0;
    public string fileName = "";    //相对路径。
    public int size = 0;
    public string md5 = "";
    public byte fileType = 0;         //0== data, 1 == raw_img, 2 == icon, 3 == sound
    public EEncryptType encryptType = EEncryptType.Null;
    public int encryptParameter = 0;
    /// <summary>
    /// Key looked up in the catalog's localFileList and used for the packaged path; DownloadStart
    /// builds the CDN name from GetFileNameWithMd5 instead.
    /// </summary>
    public string fileNameWithMd5 = "";
    public List<int> depAssetIndexList = new List<int>();     //非直接获取依赖列表。使用 assetBundle.GetAllDependencies获取。
    /// <summary>
    /// Bundles that must be open before this one counts as loaded; Import does not fill this list.
    /// </summary>
    public List<AssetBundleFileInfo> depList = new List<AssetBundleFileInfo>();
    public int downloadedSize = 0;
    public int netFileSystemIndex = 0;
    public int netFileSystemOffset = 0;
    public FileStream stream = null;        //只在xor加密时使用，保活使用
    public AssetBundle assetBundle = null;
    public UnityWebRequest webRequest = null;
    /// <summary>
    /// Retry decrements this, and IsAnyABLoadFailed gives up once a failed bundle reaches zero, so
    /// the default allows 5 retries after the first failure.
    /// </summary>
    public int retryCount = 5;
    public EDownloadStatus downloadStatus = EDownloadStatus.Null;
    public string errorMsg = null;
    public bool marked = false;

    public enum EDownloadStatus
    {
        Null,
        Loading,
        LoadSuccess,
        LoadFailed
    }

    /// <summary>
    /// Example: fileName "ui/main.ab" with md5 "abc" gives "ui/main_md5_abc.ab". A name with no dot
    /// logs an error and returns an empty string.
    /// </summary>
    public string GetFileNameWithMd5()
    {
        int index = fileName.LastIndexOf('.');
        if (index != -1)
        {
            return fileName.Insert(index, "_md5_" + md5);
        }
        Debug.LogError("GetFileNameWithMd5 is wrong:" + fileName);
        return "";
    }

    public bool IsIcon()
    {
        return fileType == 2;
    }

    public bool IsSound()
    {
        return fileType == 3;
    }

    /// <summary>
    /// Field order must match the catalog writer: index, name, size, md5, type byte, encrypt type
    /// as int32, parameter, then a count and that many dependency indices. Indices are appended, so
    /// a second Import duplicates them.
    /// </summary>
    public void Import(BinaryReader reader)
    {
        index = reader.ReadInt32();
        fileName = reader.ReadString();
        size = reader.ReadInt32();
        md5 = reader.ReadString();
        fileType = reader.ReadByte();
        encryptType = (EEncryptType)reader.ReadInt32();
        encryptParameter = reader.ReadInt32();
        int depAssetCount = reader.ReadInt32();
        if (depAssetCount > 0)
        {
            for (int i = 0; i < depAssetCount; ++i)
            {
                depAssetIndexList.Add(reader.ReadInt32());
            }
        }
    }

    /// <summary>
    /// Each coroutine poll also advances the downloads, so yielding this object both waits for the
    /// load and drives it.
    /// </summary>
    public override bool keepWaiting
    {
        get
        {
            UpdateAllDependencies();
            return !IsAllDependenciesLoaded();
        }
    }

    /// <summary>
    /// Unload(true) also destroys loaded assets; the pending request and the xor stream are
    /// released too.
    /// </summary>
    public void Unload()
    {
        if (assetBundle != null)
        {
            assetBundle.Unload(true);
            assetBundle = null;
        }

        if (webRequest != null)
        {
            webRequest.Abort();
            webRequest.Dispose();
            webRequest = null;
        }

        if (stream != null)
        {
            stream.Close();
            stream = null;
        }
    }

    /// <summary>
    /// Blocks the calling thread, polling until all bundles are open, any bundle fails (no retry
    /// here) or 10 real seconds pass. On failure or timeout it returns whatever assetBundle holds,
    /// which may be null or lack dependencies.
    /// </summary>
    public AssetBundle LoadSync()
    {
        if (IsAllDependenciesLoaded())
        {
            return assetBundle;
        }

        LoadAllDependencies();
        if (IsAllDependenciesLoaded())
        {
            return assetBundle;
        }

        float startTime = Time.realtimeSinceStartup;
        while (true)
        {
            if (Time.realtimeSinceStartup - startTime > 10f)//10秒认为卡死
            {
                Debug.LogError("LoadSync failed: use time more then 10 seconds, " + fileName);
                break;
            }

            int failedCount = UpdateAllDependencies();
            if (failedCount > 0)
            {
                break;
            }

            if (IsAllDependenciesLoaded())
            {
                break;
            }
        }

        return assetBundle;
    }

    /// <summary>
    /// Same polling as LoadSync, but it yields between polls, allows 120 seconds and retries failed
    /// bundles, stopping early only when a failed bundle has no retries left.
    /// </summary>
    public async Task<AssetBundle> LoadAsync()
    {
        if (IsAllDependenciesLoaded())
        {
            return assetBundle;
        }

        LoadAllDependencies();
        if (IsAllDependenciesLoaded())
        {
            return assetBundle;
        }
        
        float startTime = Time.realtimeSinceStartup;
        while (true)
        {
            if (Time.realtimeSinceStartup - startTime > 120f)//120秒认为卡死
            {
                break;
            }

            int failedCount = UpdateAllDependencies();
            if (failedCount > 0)
            {
                RetryFailedDependencies();
                // The yield gives restarted requests a frame before IsAnyABLoadFailed checks for a
                // bundle that is out of retries.
                await Task.Yield();
                if (IsAnyABLoadFailed())
                {
                    break;
                }
                else
                {
                    continue;
                }
            }

            if (IsAllDependenciesLoaded())
            {
                break;
            }

            await Task.Yield();
        }

        return assetBundle ;
    }

    bool IsAnyABLoadFailed()
    {
        if (downloadStatus == EDownloadStatus.LoadFailed && retryCount <= 0)
        {
            return true;
        }

        foreach (AssetBundleFileInfo dep in depList)
        {
            if (dep.downloadStatus == EDownloadStatus.LoadFailed && dep.retryCount <= 0)
            {
                return true;
            }
        }

        return false;
    }

    void RetryFailedDependencies()
    {
        if (downloadStatus == EDownloadStatus.LoadFailed)
        {
            Retry();
        }

        foreach (AssetBundleFileInfo dep in depList)
        {
            if (dep.downloadStatus == EDownloadStatus.LoadFailed)
            {
                dep.Retry();
            }
        }
    }

    /// <summary>
    /// Counts this bundle and its direct dependencies that are LoadFailed after this poll; 0 means
    /// nothing has failed yet, not that everything is loaded.
    /// </summary>
    int UpdateAllDependencies()
    {
        int failedCount = 0;

        DownloadUpdate();
        if (downloadStatus == EDownloadStatus.LoadFailed)
        {
            ++failedCount;
        }

        foreach (AssetBundleFileInfo dep in depList)
        {
            dep.DownloadUpdate();
            if (dep.downloadStatus == EDownloadStatus.LoadFailed)
            {
                ++failedCount;
            }
        }

        return failedCount;
    }

    public void LoadAllDependencies()
    {
        LoadAssetBundle();
        foreach (AssetBundleFileInfo dep in depList)
        {
            dep.LoadAssetBundle();
        }
    }

    public bool IsAllDependenciesLoaded()
    {
        if (assetBundle == null)
        {
            return false;
        }

        foreach (AssetBundleFileInfo dep in depList)
        {
            if (dep.assetBundle == null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Opens cached or packaged files at once; otherwise it only starts a download and returns null
    /// until DownloadUpdate completes it.
    /// </summary>
    AssetBundle LoadAssetBundle()
    {
        if (assetBundle != null)
        {
            return assetBundle;
        }

        if (IsABExistInDisk())
        {
            LoadFromDisk();
        }
        else
        {
            if(encryptType == EEncryptType.Null || encryptType == EEncryptType.Offset)
            {
                if (IsABExistInPkg())
                {
                    LoadFromPkg();
                }
                else
                {
                    DownloadStart();
                }
            }
            else
            {
                DownloadStart();        //des加密和xor加密本地包，保持同热更包一样的加密方式，不再加密
            }
        }
        
        return assetBundle;
    }

    /// <summary>
    /// Acts only on a LoadFailed bundle with retries left; the failure path already cleared
    /// webRequest, so DownloadStart sends a new request.
    /// </summary>
    public void Retry()
    {
        if (downloadStatus != EDownloadStatus.LoadFailed)
        {
            return;
        }

        if (retryCount <= 0)
        {
            return;
        }

        --retryCount;
        Debug.LogError("retry start: leftCount=" + retryCount + ", " + fileName);
        DownloadStart();
    }

    /// <summary>
    /// Checks run in order: cached file, packaged file (plain or offset only), already-open bundle,
    /// request in flight; only then is a new request sent. Returns null when no request is needed.
    /// </summary>
    public UnityWebRequest DownloadStart()
    {
        if (IsABExistInDisk())
        {
            downloadStatus = EDownloadStatus.LoadSuccess;
            LoadFromDisk();
            return null;
        }

        if (encryptType == EEncryptType.Null || encryptType == EEncryptType.Offset)
        {
            if (IsABExistInPkg())
            {
                downloadStatus = EDownloadStatus.LoadSuccess;
                LoadFromPkg();
                return null;
            }
        }

        if (assetBundle != null)
        {
            return null;
        }

        if (webRequest != null)
        {
            return webRequest;
        }

        string url = AppSetting.GetAssetUrl() + GetFileNameWithMd5();
        // Des and Xor bundles present in the package are read through UnityWebRequest, so they
        // reach the cache the same way a download does.
        if (IsABExistInPkg())
        {
            url = string.Format("{0}/LocalAssets/{1}", Application.streamingAssetsPath, fileNameWithMd5);
        }

        webRequest = UnityWebRequest.Get(url);
        // Writes to tmp_<md5> so a partial file never takes the final name that IsABExistInDisk
        // checks.
        webRequest.downloadHandler = new DownloadHandlerFile(GetDiskTempFileUrl(md5));
        webRequest.SendWebRequest();
        downloadStatus = EDownloadStatus.Loading;
        errorMsg = null;
        return webRequest;
    }

    /// <summary>
    /// Call every frame; it does nothing until the request finishes. Then it either marks failure
    /// and clears the request so Retry can resend, or verifies the temp file's md5, moves it into
    /// the cache and opens it.
    /// </summary>
    public void DownloadUpdate()
    {
        if (downloadStatus == EDownloadStatus.LoadSuccess)
        {
            return;
        }

        if (assetBundle != null)
        {
            return;
        }

        if (webRequest == null)
        {
            return;
        }
        if (!webRequest.isDone)
        {
            return;
        }
        
        if (webRequest.isHttpError || webRequest.isNetworkError)
        {
            downloadStatus = EDownloadStatus.LoadFailed;
            errorMsg = webRequest.error;
            errorMsg = "[AssetBundleFileInfo]download failed:" + webRequest.url + ", size=" + size + ", " + errorMsg;
            Debug.LogError(errorMsg);
            webRequest.Dispose();
            webRequest = null;
            return;
        }

        string path = GetDiskTempFileUrl(md5);
        if (File.Exists(path))
        {
            try
            {
                string netFileMd5 = Util.GetFileMd5FromStream(path);
                if(netFileMd5 != md5)
                {
                    downloadStatus = EDownloadStatus.LoadFailed;
                    errorMsg = "[AssetBundleFileInfo]download file failed MD5 not equal:net" + netFileMd5 + ", espect=" + md5;
                    Debug.LogError(errorMsg);
                    // Deleting the bad temp file keeps a retry from reading corrupt data.
                    File.Delete(path);
                    webRequest.Dispose();
                    webRequest = null;
                    return;
                }
                // File.Move throws when the target already exists; the catch below turns that into
                // LoadFailed.
                File.Move(GetDiskTempFileUrl(md5), GetDiskFileUrl(md5));
                downloadStatus = EDownloadStatus.LoadSuccess;
                LoadFromDisk();
            }
            catch (System.Exception e)
            {
                downloadStatus = EDownloadStatus.LoadFailed;
                errorMsg = "[AssetBundleFileInfo]download move temp file failed :" + webRequest.url + ", size=" + size + ", error=" + e;
                Debug.LogError(errorMsg);
            }
        }
        else
        {
            downloadStatus = EDownloadStatus.LoadFailed;
            errorMsg = "[AssetBundleFileInfo]download failed file not exist:" + webRequest.url;
            Debug.LogError(errorMsg);
        }

        webRequest.Dispose();
        webRequest = null;
    }

    public bool IsABNotInDisk()
    {
        return !IsABExistInDisk();
    }

    public bool IsABExistInDisk()
    {
        return File.Exists(GetDiskFileUrl(md5));
    }

    public bool IsABExistInPkg()
    {
        return SingletonObject<AssetBundleCatalogMgr>.Get().localFileList.Contains(fileNameWithMd5);
    }

    void LoadFromDisk()
    {
        string localUrl = GetDiskFileUrl(md5);
        LoadAssetBundleFromFile(localUrl);
    }

    void LoadFromPkg()
    {
        string localUrl = string.Format("{0}/LocalAssets/{1}", Application.streamingAssetsPath, fileNameWithMd5);
        LoadAssetBundleFromFile(localUrl);
    }

    /// <summary>
    /// Returns early once a bundle is open. Offset passes encryptParameter as the byte offset where
    /// bundle data starts. Xor keeps its decoding stream in the stream field because the bundle
    /// reads from it while loaded, until Unload closes it. A null bundle or an exception sets
    /// LoadFailed.
    /// </summary>
    void LoadAssetBundleFromFile(string localUrl)
    {
        if (assetBundle != null)
        {
            return;
        }

        try
        {
            if (encryptType == EEncryptType.Null)
            {
                assetBundle = AssetBundle.LoadFromFile(localUrl);
            }
            else if (encryptType == EEncryptType.Offset)
            {
                assetBundle = AssetBundle.LoadFromFile(localUrl, 0, (ulong)encryptParameter);
            }
            else if (encryptType == EEncryptType.Xor)
            {
                if (stream == null)
                {
                    stream = new AssetBundleEncryptStream((byte)encryptParameter, localUrl, FileMode.Open, FileAccess.Read, FileShare.None, 4096, false);
                }
                assetBundle = AssetBundle.LoadFromStream(stream);
            }
            if (assetBundle == null)
            {
                downloadStatus = EDownloadStatus.LoadFailed;
                errorMsg = "[AssetBundleFileInfo]LoadFromFile failed:" + fileName;
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError(e + ", " + fileName);
            downloadStatus = EDownloadStatus.LoadFailed;
        }
    }
    
    public static string GetDiskFileUrl(string md5)
    {
        // Keyed by md5 alone, so identical content under different names shares one cache file.
        return string.Format("{0}/{1}/{2}", Application.persistentDataPath, "___Cache", md5);
    }

    public static string GetDiskTempFileUrl(string md5)
    {
        return string.Format("{0}/{1}/tmp_{2}", Application.persistentDataPath, "___Cache", md5);
    }

    public static void MakeSureCacheDir()
    {
        try
        {
            string dir = Application.persistentDataPath + "/___Cache";
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError(e);
        }
    }
}
