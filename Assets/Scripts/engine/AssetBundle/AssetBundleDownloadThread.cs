/*
 * Downloads asset bundle files by fetching one contiguous byte range of a remote URL and splitting
 * the response into per-file cache writes. Each component holds at most one group and one request.
 * StartDownloadAsync grows the group while the files are consecutive by netFileSystemIndex, share
 * the URL and the group is under 5 MB; once it starts the request, it returns false to hand back
 * the file. UpdateWebRequest is polled every frame, while StartDownloadSync blocks instead. On
 * success each file's slice goes to AssetBundleDownloadAsyncFileWriter.WriteSync and its callback
 * is notified; on failure the group is passed to AssetBundleDownloadThreadMgr.Retry.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Networking;


//多线程下载
public class AssetBundleDownloadThread : MonoBehaviour
{
    /// <summary>
    /// Taken from the manager's threadCount at Awake and used only in log output.
    /// </summary>
    int mThreadID;

    ThreadFileGroupInfo mCurGroup = null;
    UnityWebRequest mCurWebRequest = null;

    private void Awake()
    {
        mThreadID = SingletonObject<AssetBundleDownloadThreadMgr>.Get().threadCount;
    }

    /// <summary>
    /// True only while a request is in flight and its group holds this exact file object.
    /// </summary>
    public bool IsDownloadingFile(AssetBundleFileInfo fileInfo)
    {
        return mCurWebRequest != null && mCurGroup != null && mCurGroup.IsFileInGroup(fileInfo);
    }

    /// <summary>
    /// If the in-flight group already holds the file, the file's callback joins that group.
    /// Otherwise a new one-file group becomes current and StartDownloadCurGroup is called. The
    /// method then sleeps in 2 ms steps until the request is done and handles the result inline.
    /// </summary>
    public void StartDownloadSync(string url, AssetBundleFileInfo fileInfo, IAssetBundleLoader cb)
    {
        if (IsDownloadingFile(fileInfo))
        {
            mCurGroup.AddFile(fileInfo, cb);
            mCurGroup.isSync = true;
        }
        else
        {
            mCurGroup = new ThreadFileGroupInfo();
            mCurGroup.url = url;
            mCurGroup.beginTime = Time.realtimeSinceStartup;
            mCurGroup.AddFile(fileInfo, cb);
            mCurGroup.isSync = true;

            StartDownloadCurGroup();
        }

        while (!mCurWebRequest.isDone)
        {
            Thread.Sleep(2);
        }

        if (mCurWebRequest.isDone)
        {
            if (!mCurWebRequest.isHttpError && !mCurWebRequest.isNetworkError)
            {
                var bytes = mCurWebRequest.downloadHandler.data;
                OnDownloadSuccess(mCurGroup, bytes);
            }
            else
            {
                Retry(mCurGroup);
            }

            // Clearing the request and the group leaves the component idle for the next group.
            mCurWebRequest.Dispose();
            mCurWebRequest = null;
            mCurGroup = null;
        }
    }

    public bool StartDownloadAsync(string url, AssetBundleFileInfo fileInfo, IAssetBundleLoader cb)
    {
        if (mCurWebRequest != null)
        {
            return false;
        }

        if (mCurGroup == null)
        {
            mCurGroup = new ThreadFileGroupInfo();
            mCurGroup.url = url;
            mCurGroup.beginTime = Time.realtimeSinceStartup;
            mCurGroup.AddFile(fileInfo, cb);
            return true;
        }

        // Example: the group ends at index 7, holds 3 MB and uses the same URL, so file 8 is
        // added; file 10 instead starts the group's request and returns false. The size test runs
        // before the file is added, so a group can pass 5 MB.
        if (mCurGroup.GetLastFileIndex() + 1 == fileInfo.netFileSystemIndex && url == mCurGroup.url && mCurGroup.sizeOfM < 5)
        {
            mCurGroup.AddFile(fileInfo, cb);
            return true;
        }

        StartDownloadCurGroup();
        return false;
    }

    /// <summary>
    /// Makes the given group current, keeping its files, offset and size, and sends it if no
    /// request is in flight.
    /// </summary>
    public void RetryGroup(ThreadFileGroupInfo group)
    {
        mCurGroup = group;
        StartDownloadCurGroup();
    }

    //调用一次(系统每帧调用)
    public void StartDownloadCurGroup()
    {
        if (mCurGroup != null && mCurWebRequest == null)
        {
            mCurWebRequest = UnityWebRequest.Get(mCurGroup.url);
            // The Range header is inclusive: offset 1000 with size 500 requests bytes=1000-1499,
            // which covers the group's files back to back.
            mCurWebRequest.SetRequestHeader("Range", string.Format("bytes={0}-{1}", mCurGroup.offset, mCurGroup.offset + mCurGroup.size - 1));

            mCurWebRequest.SendWebRequest();
        }
    }

    /// <summary>
    /// Aborts any request and drops the group without invoking any callback.
    /// </summary>
    public void Stop()
    {
        if (mCurWebRequest != null)
        {
            mCurWebRequest.Abort();
            mCurWebRequest = null;
        }
        mCurGroup = null;
    }

    //调用一次（系统每帧调用）
    public void UpdateWebRequest()
    {
        if (mCurWebRequest != null)
        {
            if (mCurWebRequest.isDone)
            {
                if (!mCurWebRequest.isHttpError && !mCurWebRequest.isNetworkError)
                {
                    var bytes = mCurWebRequest.downloadHandler.data;
                    OnDownloadSuccess(mCurGroup, bytes);
                }
                else
                {
                    Retry(mCurGroup);
                }

                mCurWebRequest.Dispose();
                mCurWebRequest = null;
                mCurGroup = null;

            }
            else
            {
                // Progress is reported only on the group's first file, as the byte count of the
                // whole response.
                mCurGroup.fileInfoList[0].fileInfo.downloadedSize = (int)mCurWebRequest.downloadedBytes;
            }
        }
    }

    /// <summary>
    /// Busy from the moment a group exists, even before its request starts.
    /// </summary>
    public bool IsBusy()
    {
        return mCurGroup != null;
    }

    /// <summary>
    /// Slices the response in order: each file starts where the previous one ended. Example: sizes
    /// 100 and 200 are read from positions 0 and 100.
    /// </summary>
    void OnDownloadSuccess(ThreadFileGroupInfo groupInfo, byte[] bytes )
    {
        int curFilePos = 0;
        for (int i = 0;i < groupInfo.fileInfoList.Count; i++)
        { 
            var info = groupInfo.fileInfoList[i];
            if (groupInfo.isSync)
            {
                AssetBundleWriterSync(groupInfo, info, curFilePos, bytes);
            }
            else
            {
                AssetBundleWriterSync(groupInfo, info, curFilePos, bytes);
            }
            curFilePos += info.fileInfo.size;
        }
    }

    void AssetBundleWriterSync(ThreadFileGroupInfo groupInfo, ThreadFileInfo fileInfo, int curFilePos, byte[] bytes)
    {
        if (AssetBundleDownloadAsyncFileWriter.WriteSync(fileInfo.fileInfo.md5, curFilePos, fileInfo.fileInfo.size, bytes))
        {
            OnSuccess(groupInfo, fileInfo);
        }
        else
        {
            OnFailed(groupInfo, fileInfo);
        }
    }

    /// <summary>
    /// Records the retry time and count on the group before handing it to the manager.
    /// </summary>
    void Retry(ThreadFileGroupInfo info)
    {
        info.lastRetryTime = Time.realtimeSinceStartup;
        info.curRetryCount++;
        SingletonObject<AssetBundleDownloadThreadMgr>.Get().Retry(info);
        Debug.LogFormat("retry {0}:{1}", info.curRetryCount, info.url);
    }

    void OnSuccess(ThreadFileGroupInfo groupInfo, ThreadFileInfo info)
    {
        if (info.fileInfo.fileName.Contains("lua"))
        {
            Debug.Log("");
        }

        // The size is logged in megabytes.
        Debug.LogFormat("download success [{0}][time={1},size={2}]:{3}", mThreadID, Time.realtimeSinceStartup - groupInfo.beginTime, info.fileInfo.size / 1024.0f / 1024.0f
            , info.fileInfo.fileName);

        if (info.cb != null)
        {
            info.cb.OnSuccess(info.fileInfo);
        }
    }



    void OnFailed(ThreadFileGroupInfo groupInfo, ThreadFileInfo info)
    {
        Debug.LogErrorFormat("download failed {0}:{1}", Time.realtimeSinceStartup - groupInfo.beginTime, info.fileInfo.fileName);
        if (info.cb != null)
        {
            info.cb.OnFailed(info.fileInfo);
        }
    }

    /// <summary>
    /// The same blocking fetch as in AssetBundleCatalogMgr, except that it sleeps 1 ms between
    /// polls.
    /// </summary>
    static public byte[] SyncHttp(string url, string md5)
    {
        try
        {
            using var webReq = UnityWebRequest.Get(url);
            webReq.SendWebRequest();
            while (!webReq.isDone)
            {
                Thread.Sleep(1);
            }
            if (webReq.isDone)
            {
                if (!webReq.isHttpError && !webReq.isNetworkError)
                {
                    var b = webReq.downloadHandler.data;
                    if (md5 != null && Util.CalcFileMd5(b) != md5)
                    {
                        Debug.LogError("SyncHttp md5 error:" + url);
                        return null;
                    }
                    return b;
                }
                else
                {
                    Debug.LogWarning("SyncHttp error:" + url + "," + (webReq.error != null ? webReq.error : "unknown"));
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
        return null;
    }

    static public string SyncHttpText(string url, string md5)
    {
        var bytes = SyncHttp(url, md5);
        if (bytes != null)
        {
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        return "";
    }

    /// <summary>
    /// Returns null after tryMaxCount empty or failed attempts spaced 100 ms apart.
    /// </summary>
    static public string SyncHttpText(string url, string md5, int tryMaxCount)
    {
        for (int i = 0; i < tryMaxCount; i++)
        {
            var str = SyncHttpText(url, md5);
            if (!string.IsNullOrEmpty(str))
            {
                return str;
            }
            Thread.Sleep(100);
        }
        return null;
    }
}

//需要下载的文件列表
public class ThreadFileGroupInfo
{
    public List<ThreadFileInfo> fileInfoList = new List<ThreadFileInfo>();
    public string url;
    /// <summary>
    /// Start of the group's range in the remote file, taken from the first file's
    /// netFileSystemOffset.
    /// </summary>
    public long offset;
    /// <summary>
    /// Sum of the member file sizes; offset + size - 1 is the last byte requested.
    /// </summary>
    public int size;
    public bool isSync;
    public float beginTime;
    public int curRetryCount;
    public float lastRetryTime;
    /// <summary>
    /// Size in megabytes; 5242880 bytes gives 5.0.
    /// </summary>
    public float sizeOfM { get { return size / 1024.0f / 1024.0f; } }


    /// <summary>
    /// An empty group returns 0, the same value as a group whose last file has index 0.
    /// </summary>
    public int GetLastFileIndex()
    {
        if (fileInfoList.Count <= 0)
        {
            return 0;
        }
        return fileInfoList[fileInfoList.Count - 1].fileInfo.netFileSystemIndex;
    }

    /// <summary>
    /// The first file sets offset, and later files only add to size, so files must be added in
    /// contiguous order for the range to match.
    /// </summary>
    public void AddFile(ThreadFileInfo fileInfo)
    {
        if (fileInfoList.Count == 0)
        {
            offset = fileInfo.fileInfo.netFileSystemOffset;
        }
        fileInfoList.Add(fileInfo);
        size += fileInfo.fileInfo.size;
    }

    public void AddFile(AssetBundleFileInfo fileInfo, IAssetBundleLoader cb)
    {
        //查重下载，防止丢掉回调
        var file = FindFileInGroup(fileInfo);
        // For a file already in the group, only the callback is replaced; size and order stay the
        // same.
        if (file != null)
        {
            file.cb = cb;
            return;
        }

        file = new ThreadFileInfo();
        file.fileInfo = fileInfo;
        file.cb = cb;

        AddFile(file);
    }

    public bool IsFileInGroup(AssetBundleFileInfo info)
    {
        return FindFileInGroup(info) != null;
    }

    /// <summary>
    /// Matches by object reference, not by file name.
    /// </summary>
    public ThreadFileInfo FindFileInGroup(AssetBundleFileInfo info)
    {
        foreach (var file in fileInfoList)
        {
            if (file.fileInfo == info)
            {
                return file;
            }
        }

        return null;
    }

}


//需要下载的文件信息
public class ThreadFileInfo
{
    public AssetBundleFileInfo fileInfo;
    public IAssetBundleLoader cb;
}
