/*
 * Coordinates asset bundle downloads across a pool of download components attached to this object.
 * A synchronous request goes straight to a pooled thread already fetching the same file, or else
 * to one dedicated sync thread. Asynchronous requests are buffered and flushed in batches onto
 * idle pooled threads, at most 50 of them. LateUpdate drives everything: it pumps each pooled
 * thread's web requests every frame. Every 0.1 s it flushes the buffer and may hand the background
 * thread the next unloaded catalog file, and every 2 s it resubmits one failed group or, after 10
 * retries, reports it failed.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using ALVELIA;
using UnityEngine;
using UnityEngine.Networking;

public class AssetBundleDownloadThreadMgr : SingletonObject<AssetBundleDownloadThreadMgr>
{
    /// <summary>
    /// Pool of async download components. Capacity is preallocated to MAX_THREAD; GetThread grows
    /// it lazily and nothing here shrinks it.
    /// </summary>
    List<AssetBundleDownloadThread> mAsyncThreadList = new List<AssetBundleDownloadThread>(MAX_THREAD);
    const int MAX_THREAD = 50;

    /// <summary>
    /// Created on the first synchronous request and reused after that. It is outside the pool, so
    /// LateUpdate does not pump it and GetThread never returns it.
    /// </summary>
    AssetBundleDownloadThread mSyncThread = null;

    public int threadCount { get { return mAsyncThreadList.Count; } }

    /// <summary>
    /// Created lazily in UpdateBackgroundThread and fed one catalog file at a time when foreground
    /// work is idle.
    /// </summary>
    AssetBundleBackgroundDownloadThread mBackgroundThread = null;

    /// <summary>
    /// Failed groups waiting to be resubmitted, handled one per RetryGroup tick in FIFO order.
    /// </summary>
    Queue<ThreadFileGroupInfo> mGroupList = new Queue<ThreadFileGroupInfo>();

    bool mUseNetFS = false;

    /// <summary>
    /// Only queues the group; the resubmission happens at a later RetryGroup tick.
    /// </summary>
    public void Retry(ThreadFileGroupInfo group)
    {
        mGroupList.Enqueue(group);
    }

    /// <summary>
    /// Stops the sync thread and every pooled thread and drops pending retries. Pooled components
    /// stay in the list for reuse, while the per-frame buffer and the background thread are left
    /// untouched.
    /// </summary>
    public void Clear()
    {
        mGroupList.Clear();

        if(mSyncThread != null)
        {
            mSyncThread.Stop();
        }
        foreach(AssetBundleDownloadThread thread in mAsyncThreadList)
        {
            thread.Stop();
        }
    }

    /// <summary>
    /// Pairs a requested file with the callback to notify; entries wait in
    /// mCurrentFrameCachedFileInfoList until the next flush.
    /// </summary>
    public struct FileInfo
    {
        public AssetBundleFileInfo fileInfo;
        public IAssetBundleLoader cb;
    }

    List<FileInfo> mCurrentFrameCachedFileInfoList = new List<FileInfo>();

    /// <summary>
    /// Linear search by reference equality that returns the first matching index or -1.
    /// </summary>
    int FindCurrentFileInfo(AssetBundleFileInfo fileInfo)
    {
        for(int i = 0; i < mCurrentFrameCachedFileInfoList.Count; i++)
        {
            if(mCurrentFrameCachedFileInfoList[i].fileInfo == fileInfo)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Only pooled threads are searched, not the sync thread; returns null if none has this file in
    /// flight.
    /// </summary>
    AssetBundleDownloadThread FindDownloadingFileThread(AssetBundleFileInfo fileInfo)
    {
        foreach(AssetBundleDownloadThread thread in mAsyncThreadList)
        {
            if(thread.IsDownloadingFile(fileInfo))
            {
                return thread;
            }
        }
        return null;
    }

    public void Download(AssetBundleFileInfo fileInfo, IAssetBundleLoader cb, bool isSync)
    {
        // If the busy background thread is fetching this file, it is asked to cancel so the
        // foreground request can take over.
        if(mBackgroundThread != null && mBackgroundThread.IsBusy())
        {
            mBackgroundThread.TryCancel(fileInfo);
        }

        if(isSync)
        {
            if(mSyncThread == null)
            {
                mSyncThread = gameObject.AddComponent<AssetBundleDownloadThread>();
            }
            // A sync request replaces a buffered async request for the same file, and the buffered
            // entry's callback is dropped along with it.
            int index = FindCurrentFileInfo(fileInfo);
            if(index != -1)
            {
                mCurrentFrameCachedFileInfoList.RemoveAt(index);
            }
            // Reusing a pool thread already fetching this file attaches the sync call to it
            // instead of starting a second download.
            AssetBundleDownloadThread thread = FindDownloadingFileThread(fileInfo);
            if(thread == null)
            {
                thread = mSyncThread;
            }
            // In NetFS mode every request targets the same fixed file name under the asset URL,
            // with fileInfo passed alongside. Otherwise the URL ends in the file name with its
            // md5.
            if(mUseNetFS)
            {
                thread.StartDownloadSync(AppSetting.GetAssetUrl() + "netfs.yxlr", fileInfo, cb);
            }
            else
            {
                thread.StartDownloadSync(AppSetting.GetAssetUrl() + fileInfo.GetFileNameWithMd5(), fileInfo, cb);
            }
        }
        else
        {
            // Async requests are only buffered here, and duplicates are not merged; nothing
            // downloads until the next flush.
            FileInfo info = new FileInfo();
            info.fileInfo = fileInfo;
            info.cb = cb;
            mCurrentFrameCachedFileInfoList.Add(info);
        }
    }

    /// <summary>
    /// Fills one thread with buffered files until it refuses one, then moves on to the next idle
    /// thread. The loop stops when the buffer empties or GetThread returns null, and any leftovers
    /// wait for the next tick. StartDownloadCurGroup is called here only on the thread still in
    /// hand when the loop ends.
    /// </summary>
    void StartDownloadCurrentFrameCachedFileList()
    {
        if(mCurrentFrameCachedFileInfoList.Count == 0)
        {
            return;
        }

        AssetBundleDownloadThread thread = GetThread();

        if(thread != null)
        {
            if(mUseNetFS)
            {
                //将要下载的文件进行排序
                mCurrentFrameCachedFileInfoList.Sort((info1, info2) =>
                {
                    if(info1.fileInfo.netFileSystemIndex > info2.fileInfo.netFileSystemIndex)
                    {
                        return 1;
                    }
                    return info1.fileInfo.netFileSystemIndex < info2.fileInfo.netFileSystemIndex ? -1 : 0;
                });
            }

            while(mCurrentFrameCachedFileInfoList.Count > 0 && thread != null)
            {
                FileInfo info = mCurrentFrameCachedFileInfoList[0];

                // A false return means this thread takes no more files. The entry stays at the
                // head and is offered to the next thread.
                if(AddFileToThread(thread, info))
                {
                    mCurrentFrameCachedFileInfoList.RemoveAt(0);
                }
                else
                {
                    thread = GetThread();
                }
            }

            if(thread != null)
            {
                thread.StartDownloadCurGroup();
            }
        }
    }

    bool AddFileToThread(AssetBundleDownloadThread thread, FileInfo fileInfo)
    {
        if(mUseNetFS)
        {
            return thread.StartDownloadAsync(AppSetting.GetAssetUrl() + "netfs.yxlr", fileInfo.fileInfo, fileInfo.cb);
        }
        return thread.StartDownloadAsync(AppSetting.GetAssetUrl() + fileInfo.fileInfo.GetFileNameWithMd5(), fileInfo.fileInfo, fileInfo.cb);
    }

    /// <summary>
    /// Prefers the first pooled thread that is not busy. Otherwise it adds a new component while
    /// the pool is under MAX_THREAD, and returns null once the pool is full and every thread is
    /// busy.
    /// </summary>
    AssetBundleDownloadThread GetThread()
    {
        foreach(AssetBundleDownloadThread thread in mAsyncThreadList)
        {
            if(!thread.IsBusy())
            {
                return thread;
            }
        }

        if(mAsyncThreadList.Count < MAX_THREAD)
        {
            AssetBundleDownloadThread thread = gameObject.AddComponent<AssetBundleDownloadThread>();
            mAsyncThreadList.Add(thread);
            return thread;
        }
        return null;
    }

    private float mUpdateBackgroundThreadTime = 0;

    void UpdateBackgroundThread()
    {
        if(mBackgroundThread == null)
        {
            mBackgroundThread = gameObject.AddComponent<AssetBundleBackgroundDownloadThread>();
        }

        // Throttled on realtimeSinceStartup, so the flush and prefetch run at most once per 0.1 s
        // regardless of time scale.
        if(Time.realtimeSinceStartup - mUpdateBackgroundThreadTime > DOWNLOAD_INTERVAL)
        {
            mUpdateBackgroundThreadTime = Time.realtimeSinceStartup;

            StartDownloadCurrentFrameCachedFileList();

            // Prefetch waits while any failed group is queued or the background thread is busy, so
            // at most one background file is in flight.
            if(mGroupList.Count == 0 && !mBackgroundThread.IsBusy())
            {
                AssetBundleCatalogMgr catalog = SingletonObject<AssetBundleCatalogMgr>.Get();

                if(catalog != null)
                {
                    AssetBundleFileInfo fileInfo = catalog.PopUnloadedFileInfo();
                    if(fileInfo != null)
                    {
                        mBackgroundThread.StartDownload(AppSetting.GetAssetUrl() + fileInfo.GetFileNameWithMd5(), fileInfo);
                    }
                }
            }
        }
    }

    const float DOWNLOAD_INTERVAL = 0.1f;

    private float mUpdateRetryGroupTime = 0;

    /// <summary>
    /// Every 2 s only the head of the retry queue is examined. At 10 or more retries, each file
    /// that has a callback gets OnFailed and the group is removed. Otherwise the group goes to an
    /// idle thread and is dequeued, or stays at the head if no thread is free.
    /// </summary>
    void RetryGroup()
    {
        if(Time.realtimeSinceStartup - mUpdateRetryGroupTime > RETRY_DOWNLOAD_INTERVAL)
        {
            mUpdateRetryGroupTime = Time.realtimeSinceStartup;

            if(mGroupList.Count > 0)
            {
                ThreadFileGroupInfo group = mGroupList.Peek();
                if(group.curRetryCount >= 10)
                {
                    foreach(ThreadFileInfo file in group.fileInfoList)
                    {
                        if(file.cb != null)
                        {
                            file.cb.OnFailed(file.fileInfo);
                        }
                    }
                    mGroupList.Dequeue();
                    return;
                }
                AssetBundleDownloadThread thread = GetThread();
                if(thread != null)
                {
                    thread.RetryGroup(group);
                    mGroupList.Dequeue();
                }
            }
        }
    }

    const float RETRY_DOWNLOAD_INTERVAL = 2;

    void LateUpdate()
    {
        //每帧会调thread.UpdateWebRequest，所以没必要再收集unity web request进行处理了
        for(int i = 0; i < mAsyncThreadList.Count; i++)
        {
            // Only pooled threads are pumped here.
            mAsyncThreadList[i].UpdateWebRequest();
        }

        UpdateBackgroundThread();

        RetryGroup();
    }
}
