/*
 * Keeps one loaded AssetBundle per content md5 and shares it among loaders. LoadAssetBundle
 * registers a Loading entry, then opens the bundle from the packaged StreamingAssets copy or the
 * persistent cache, or hands the file to the download manager, which reports back through this
 * class's IAssetBundleLoader callbacks. BeginMark, Mark and EndMark form a sweep: clear every
 * mark, mark the md5s still needed, then unload and drop each loaded entry left unmarked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

public class AssetBundleCacheMgr : SingletonObject<AssetBundleCacheMgr>, IAssetBundleLoader
{
    /// <summary>
    /// Keyed by md5, so two file infos with the same md5 share one entry and one bundle.
    /// </summary>
    Dictionary<string, AssetBundleCacheInfo> mCacheInfoList = new Dictionary<string, AssetBundleCacheInfo>();
    /// <summary>
    /// Scratch list for EndMark; entries are collected first because the dictionary cannot be
    /// changed while it is being enumerated.
    /// </summary>
    private List<AssetBundleCacheInfo> mWaitingReleaseList = new List<AssetBundleCacheInfo>();

    protected override void Awake()
    {
        base.Awake();
        CreateCacheDir();
    }

    protected void CreateCacheDir()
    {
        try
        {
            // Same folder that AssetBundleFileInfo.GetDiskFileUrl builds cached bundle paths
            // under.
            string dir = Application.persistentDataPath + "/___Cache";
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                Debug.Log("CacheDir create success:" + dir);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError(e);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        Clear();
    }

    public void Clear()
    {
        foreach (var item in mCacheInfoList)
        {
            if (item.Value.ab != null)
            {
                // Unload(false) releases the bundle but keeps assets already loaded from it alive,
                // unlike EndMark, which passes true.
                item.Value.ab.Unload(false);
            }
        }

        mCacheInfoList.Clear();
    }

    public int BeginMark()
    {
        foreach (var item in mCacheInfoList)
        {
            item.Value.marked = false;
        }
        return mCacheInfoList.Count;
    }

    public void Mark(string md5)
    {
        AssetBundleCacheInfo cacheInfo = GetLoadedAssetBundle(md5);
        if (cacheInfo != null)
        {
            cacheInfo.marked = true;
        }
    }

    /// <summary>
    /// Entries whose bundle is still null (still loading) are kept even when unmarked. Unload(true)
    /// also destroys assets loaded from the bundle. Example: 5 entries, 3 marked, 1 loading and 1
    /// loaded but unmarked, so 1 is unloaded and 1 is returned.
    /// </summary>
    public int EndMark()
    {
        mWaitingReleaseList.Clear();
        foreach (var item in mCacheInfoList)
        {
            if (item.Value.ab != null && !item.Value.marked)
            {
                mWaitingReleaseList.Add(item.Value);
            }
        }
        int count = mWaitingReleaseList.Count;
        foreach (var item in mWaitingReleaseList)
        {
            item.ab.Unload(true);
            mCacheInfoList.Remove(item.fileInfo.md5);
        }

        return count;
    }

    public AssetBundleCacheInfo GetLoadedAssetBundle(string md5)
    {
        if(mCacheInfoList.TryGetValue(md5, out AssetBundleCacheInfo cacheInfo))
        {
            return cacheInfo;
        }

        return null;
    }

    /// <summary>
    /// Returns the shared entry for fileInfo.md5. cb hears at once when the entry has already
    /// settled, otherwise later through the entry's callback set. A null fileInfo or cb returns
    /// null.
    /// </summary>
    public AssetBundleCacheInfo LoadAssetBundle(AssetBundleFileInfo fileInfo, IAssetBundleLoader cb, bool isSync)
    {
        if (fileInfo == null || cb == null)
        {
            Debug.LogError("LoadAssetBundle cb is null");
            return null;
        }

        AssetBundleCacheInfo cacheInfo;
        if (mCacheInfoList.TryGetValue(fileInfo.md5, out cacheInfo))
        {
            if (cacheInfo.status == EAssetBundleLoadStatus.Success)
            {
                cb.OnSuccess(cacheInfo.fileInfo);
            } 
            else if (cacheInfo.status == EAssetBundleLoadStatus.Failed)
            {
                cb.OnFailed(cacheInfo.fileInfo);
            }
            else
            {
                if (isSync)
                {
                    // The bundle is checked right after Download returns, so this path expects the
                    // download to finish and call OnSuccess or OnFailed before returning.
                    SingletonObject<AssetBundleDownloadThreadMgr>.Get().Download(fileInfo, this, isSync);
                    if (cacheInfo.ab != null)
                    {
                        cb.OnSuccess(cacheInfo.fileInfo);
                    }
                    else
                    {
                        cb.OnFailed(cacheInfo.fileInfo);
                    }
                }
                else
                {
                    // Async callers join the queue, and the pending load's OnSuccess or OnFailed
                    // notifies them.
                    cacheInfo.cbList.Add(cb);
                }
            }
            return cacheInfo;
        }

        // The entry is registered before loading starts so a load that completes synchronously can
        // find it by md5.
        cacheInfo = new AssetBundleCacheInfo();        
        cacheInfo.status = EAssetBundleLoadStatus.Loading;
        cacheInfo.fileInfo = fileInfo;
        cacheInfo.cbList.Add(cb);
        cacheInfo.ab = null;
        mCacheInfoList[fileInfo.md5] = cacheInfo;

        if (IsABExistInPkg(fileInfo.fileNameWithMd5))
        {
            OnSuccess(cacheInfo, true);
        }
        else if (IsABExist(fileInfo.md5))
        {
            OnSuccess(fileInfo);
        }
        else
        {
            SingletonObject<AssetBundleDownloadThreadMgr>.Get().Download(fileInfo, this, isSync);
        }

        return cacheInfo;
    }

    public void OnSuccess(AssetBundleFileInfo fileInfo)
    {
        AssetBundleCacheInfo cacheInfo;
        if (mCacheInfoList.TryGetValue(fileInfo.md5, out cacheInfo))
        {
            OnSuccess(cacheInfo, false);
            return;
        }

        Debug.LogErrorFormat("AssetBundleCacheMgr OnSuccess cacheInfo not found:{0}", fileInfo.fileName);
    }
        
    /// <summary>
    /// isInPkg selects the StreamingAssets path keyed by the md5-suffixed name; otherwise the cache
    /// path keyed by md5. A null bundle goes to OnFailed, which drops the entry.
    /// </summary>
    void OnSuccess(AssetBundleCacheInfo cacheInfo, bool isInPkg)
    {
        string localUrl = "";
        if (isInPkg)
        {
            localUrl = string.Format("{0}/LocalAssets/{1}", Application.streamingAssetsPath, cacheInfo.fileInfo.fileNameWithMd5);
        }
        else
        {
            localUrl = AssetBundleDownloadAsyncFileWriter.GetDiskFileUrl(cacheInfo.fileInfo.md5);
        }
        
        cacheInfo.ab = AssetBundle.LoadFromFile(localUrl);
        if (cacheInfo.ab == null)
        {
            OnFailed(cacheInfo.fileInfo);
            return;
        }
        cacheInfo.status = EAssetBundleLoadStatus.Success;

        cacheInfo.OnSuccess();
    }

    /// <summary>
    /// Removing the entry makes the next LoadAssetBundle for this md5 start a new attempt instead
    /// of repeating the failure.
    /// </summary>
    public void OnFailed(AssetBundleFileInfo fileInfo)
    {
        AssetBundleCacheInfo cacheInfo;
        if (mCacheInfoList.TryGetValue(fileInfo.md5, out cacheInfo))
        {
            cacheInfo.status = EAssetBundleLoadStatus.Failed;
            mCacheInfoList.Remove(fileInfo.md5);
        
            cacheInfo.OnFailed();
            return;
        }
        Debug.LogErrorFormat("AssetBundleCacheMgr OnFailed cacheInfo not found:{0}", fileInfo.fileName);
    }

    public static bool IsABNotInDisk(AssetBundleFileInfo info)
    {
        return !IsABExistInPkg(info.fileNameWithMd5) && !IsABExist(info.md5);
    }

    public static bool IsABExist(string md5)
    {
        return File.Exists(AssetBundleDownloadAsyncFileWriter.GetDiskFileUrl(md5));
    }

    public static bool IsABExistInPkg(string fileNameWithMd5)
    {
        return SingletonObject<AssetBundleCatalogMgr>.Get().localFileList.Contains(fileNameWithMd5);
    }

    /// <summary>
    /// Disk-only and synchronous: returns a cached entry's bundle (null while still loading) or
    /// opens the cached file, never the package or network. If opening fails, OnFailed removes the
    /// new entry and null comes back.
    /// </summary>
    public AssetBundle LoadAssetBundleFromLocal(AssetBundleFileInfo fileInfo)
    {
        if (fileInfo == null)
        {
            Debug.LogError("LoadAssetBundle cb is null");
            return null;
        }

        AssetBundleCacheInfo cacheInfo;
        if (mCacheInfoList.TryGetValue(fileInfo.md5, out cacheInfo))
        {
            return cacheInfo.ab;
        }

        if (IsABExist(fileInfo.md5))
        {
            cacheInfo = new AssetBundleCacheInfo();
            cacheInfo.status = EAssetBundleLoadStatus.Loading;
            cacheInfo.fileInfo = fileInfo;
            cacheInfo.ab = null;
            mCacheInfoList[fileInfo.md5] = cacheInfo;
            OnSuccess(fileInfo);
            return cacheInfo.ab;
        }

        return null;
    }
}
