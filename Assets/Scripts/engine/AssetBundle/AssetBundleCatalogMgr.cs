/*
 * Builds an in-memory catalog of asset bundles at startup and tracks which bundles are loaded and
 * kept. Awake calls Load, which fetches the remote catalog MD5 and takes the catalog bytes from
 * the first source that works: the disk cache, then the app package, then the remote server. It
 * then RC4-decrypts the bytes, checks the version and parses each entry into both a
 * position-indexed list and a name-keyed dictionary, and finally reads the packaged file list. The
 * load methods register requested bundles as main bundles, and ReleaseUnused keeps those and their
 * direct dependencies while unloading the rest. Update polls in-flight background downloads,
 * capped at five at a time.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using YooAsset;

public class AssetBundleCatalogMgr : SingletonObject<AssetBundleCatalogMgr>
{
    /// <summary>
    /// The first Int32 of the decrypted catalog must equal this value; otherwise LoadFileSystem
    /// returns before reading any entry, and the catalog stays empty.
    /// </summary>
    public const int CATALOG_VERSION = 202210;

    /// <summary>
    /// Key shared by EncryptFile and DecryptFile, so data written by one can be read back by the
    /// other.
    /// </summary>
    const string cRC4Pass = "RC4_PASSWORD_PLACEHOLDER";

    /// <summary>
    /// Entries in catalog file order; each value in an entry's depAssetIndexList is a position in
    /// this list.
    /// </summary>
    List<AssetBundleFileInfo> mInfoList = new List<AssetBundleFileInfo>();
    /// <summary>
    /// Same entries keyed by fileName; if two entries share a name, the later one replaces the
    /// earlier here, but both stay in mInfoList.
    /// </summary>
    Dictionary<string, AssetBundleFileInfo> mInfoDic = new Dictionary<string, AssetBundleFileInfo>();

    /// <summary>
    /// One entry per trimmed line of the packaged filelist.yxlr.
    /// </summary>
    HashSet<string> mLocalFileList = new HashSet<string>();

    /// <summary>
    /// Queue filled by CollectUnloadedFiles and consumed from the front by PopUnloadedFileInfo.
    /// </summary>
    List<AssetBundleFileInfo> mUnloadedFileInfoList = new List<AssetBundleFileInfo>();

    //场景和lua依赖都要加载的其它资源
    HashSet<AssetBundleFileInfo> mMainAssetBundleList = new HashSet<AssetBundleFileInfo>();
    /// <summary>
    /// Maps a lower-cased requested name to its entry once a load method has registered it, so
    /// repeat requests return without loading again.
    /// </summary>
    Dictionary<string, AssetBundleFileInfo> mLoadedMainAssetBundleList = new Dictionary<string, AssetBundleFileInfo>();

    /// <summary>
    /// Cap on entries in mDownloadingList; AddDownloadingFile starts nothing once the cap is
    /// reached.
    /// </summary>
    int mMaxDownloadingCount = 5;
    List<AssetBundleFileInfo> mDownloadingList = new List<AssetBundleFileInfo>();

    /// <summary>
    /// While false, Update advances the downloading list every frame.
    /// </summary>
    bool mIsAllAssetLoaded = false;
    /// <summary>
    /// Once CoCheckRemoteCatalogChanged sets this, StartCheckRemoteCatalogChanged stops starting
    /// new checks.
    /// </summary>
    bool mRemoteCatalogChanged = false;

    /// <summary>
    /// Last scene loaded by LoadScene; Clear keeps it registered as a main bundle.
    /// </summary>
    AssetBundleFileInfo mSceneAssetBundle;

    Coroutine mCoBackgroundLoad = null;

    /// <summary>
    /// Scratch list reused by UpdateDownloadingFileList to collect finished downloads, because
    /// mDownloadingList cannot be changed while it is being enumerated.
    /// </summary>
    List<AssetBundleFileInfo> mTmpFileList = new List<AssetBundleFileInfo>();

    public bool isRemoteCatalogChanged { get { return mRemoteCatalogChanged; } }

    protected override void Awake()
    {
        base.Awake();
        // The catalog loads synchronously here, so FindInfo and the load methods have data as soon
        // as Awake returns.
        Load();
    }
    /// <summary>
    /// Returns the name-keyed dictionary, not mInfoList.
    /// </summary>
    public Dictionary<string, AssetBundleFileInfo> infoList
    {
        get
        {
            return mInfoDic;
        }
    }

    public HashSet<string> localFileList
    {
        get
        {
            return mLocalFileList;
        }
    }

    public void Load()
    {
        Debug.Log("AssetBundleCatalogMgr LoadBegin");

        // Runs before LoadFileSystem, which may write the fetched catalog to a path from
        // AssetBundleFileInfo.GetDiskFileUrl.
        AssetBundleFileInfo.MakeSureCacheDir();

        LoadFileSystem();
        LoadLocalFileList();

        Debug.Log("AssetBundleCatalogMgr LoadEnd");
    }

    /// <summary>
    /// Blocking check. Returns true only when the remote MD5 was fetched, no cached catalog exists
    /// at that MD5's disk path, and the packaged catalog MD5 differs. An empty response or an
    /// exception gives false.
    /// </summary>
    public bool IsRemoteCatalogChanged()
    {
        try
        {
            var fsurl = AppSetting.GetAssetUrl() + AppSetting.GetFileSystemNameMd5Runtime() + Util.TimeStamp();
            var fMd5 = SyncHttpText(fsurl, null);
            if (string.IsNullOrEmpty(fMd5))
            {
                return false;
            }
            var fsdisk = AssetBundleFileInfo.GetDiskFileUrl(fMd5);
            if (File.Exists(fsdisk))
            {
                return false;
            }
            var appFsMD5 = SyncHttpText(AppSetting.GetPkgAssetUrl() + "FileSystemMd5.yxlr", null);
            if (appFsMD5 == fMd5)
            {
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
        return false;
    }

    /// <summary>
    /// Runs the check as a coroutine; once a change has been found the flag stays set, so later
    /// calls return at once.
    /// </summary>
    public void StartCheckRemoteCatalogChanged()
    {
        if (mRemoteCatalogChanged)
        {
            return;
        }
        StartCoroutine(CoCheckRemoteCatalogChanged());
    }

    /// <summary>
    /// Makes the same decision as IsRemoteCatalogChanged, but yields on the first request instead
    /// of blocking; the packaged MD5 is still fetched with the blocking SyncHttpText. A failed
    /// request leaves the flag unchanged.
    /// </summary>
    IEnumerator CoCheckRemoteCatalogChanged()
    {
        var fsurl = AppSetting.GetAssetUrl() + AppSetting.GetFileSystemNameMd5Runtime() + Util.TimeStamp();
 
        using var webReq = UnityEngine.Networking.UnityWebRequest.Get(fsurl);
        yield return webReq.SendWebRequest();
        if (webReq.isDone
            && !webReq.isHttpError
            && !webReq.isNetworkError)
        {
            string fMd5 = webReq.downloadHandler.text;

            //fs存在于本机，也不需要检测远程
            var fsdisk = AssetBundleFileInfo.GetDiskFileUrl(fMd5);
            if (File.Exists(fsdisk))
            {
                yield break;
            }
            //文件系统一致，不需要检测
            var appFsMD5 = SyncHttpText(AppSetting.GetPkgAssetUrl() + "FileSystemMd5.yxlr", null);
            if (appFsMD5 == fMd5)
            {
                yield break;
            }
            mRemoteCatalogChanged = true;
        }
    }

    /// <summary>
    /// Treats the network as connected when the remote MD5 URL returns a non-empty body; an HTTP
    /// error, a network error or an exception gives false.
    /// </summary>
    public static bool IsNetConnected()
    {
        try
        {
            var fsurl = AppSetting.GetAssetUrl() + AppSetting.GetFileSystemNameMd5Runtime() + Util.TimeStamp();
            var fMd5 = SyncHttpText(fsurl, null);
            if (string.IsNullOrEmpty(fMd5))
            {
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
        return false;
    }

    void LoadFileSystem()
    {
        var startTime = Time.realtimeSinceStartup;

        try
        {
            var fsname = AppSetting.GetFileSystemNameMd5Runtime();
            var fsurl = AppSetting.GetAssetUrl() + fsname;
            // Up to five attempts 100 ms apart; returns null if all of them fail.
            var fMd5 = SyncHttpText(fsurl + Util.TimeStamp(), null, 5); //最新的远程catalog md5

            Debug.Log("fsmd5url=" + fsurl);

            byte[] fileBytes = null;
            //远程有文件，并且缓存有大版本
            var fsdisk = AssetBundleFileInfo.GetDiskFileUrl(fMd5);
            if (File.Exists(fsdisk))
            {
                fileBytes = File.ReadAllBytes(fsdisk);
            }
            else
            {
                // Falls back to the catalog shipped in the app package when its recorded MD5
                // equals the remote one; SyncHttp verifies the bytes against that MD5 and returns
                // null on a mismatch.
                var appFsMD5 = SyncHttpText(AppSetting.GetPkgAssetUrl() + "FileSystemMd5.yxlr", null);
                if (appFsMD5 == fMd5)
                {
                    string fsFileUrl = AppSetting.GetPkgAssetUrl() + "FileSystem.yxlr";
                    fileBytes = SyncHttp(fsFileUrl, appFsMD5);
                }

                // Otherwise downloads the remote catalog, making up to five attempts 100 ms apart.
                // Each attempt is verified against the remote MD5, and Thread.Sleep blocks the
                // calling thread between attempts.
                if (fileBytes == null)
                {
                    var fsurlRuntime = AppSetting.GetAssetUrl() + AppSetting.GetFileSystemNameRuntime();
                    Debug.Log("fsurl=" + fsurlRuntime);
                    for (int i = 0; i < 5; i++)
                    {
                        fileBytes = SyncHttp(fsurlRuntime + Util.TimeStamp(), fMd5);
                        if (fileBytes != null)
                        {
                            break;
                        }
                        Thread.Sleep(100);
                    }
                }

                if (fileBytes != null)
                {
                    // Only bytes taken from the package or the server are written, so a later run
                    // with the same remote MD5 reads this file instead of fetching again.
                    File.WriteAllBytes(fsdisk, fileBytes);
                }
                else
                {
                    Debug.LogError("LoadFileSystem failed");
                }
            }

            //RC4 decrypt
            DecryptFile(ref fileBytes);

            // If every source failed, fileBytes is null: DecryptFile logs and returns, the
            // MemoryStream constructor throws, and the catch below logs it, leaving the catalog
            // empty.
            var stream = new MemoryStream(fileBytes);
            var reader = new BinaryReader(stream);

            //读取并校验版本
            int version = reader.ReadInt32();
            if (version != AssetBundleCatalogMgr.CATALOG_VERSION)
            {
                Debug.LogError($"[error] catalog version failed:download version={version}, expect version={AssetBundleCatalogMgr.CATALOG_VERSION}");
                return;
            }
            
            //读取总文件数
            int count = reader.ReadInt32();

            //读取每个文件的信息 索引 大小 名字 是否同包
            for (int i = 0; i < count; i++)
            {
                AssetBundleFileInfo info = new AssetBundleFileInfo();

                info.Import(reader);
                info.fileNameWithMd5 = info.GetFileNameWithMd5();
                // Entries are appended in read order, so an entry's position here is the index
                // that other entries' depAssetIndexList values refer to.
                mInfoList.Add(info);
                mInfoDic[info.fileName] = info;
            }

            reader.Close();
            stream.Close();

            // Linking waits until every entry is read, because a dependency index may point to any
            // position, including later entries.
            LinkDepAsset();
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }

        Debug.Log("Load catalog use time:" + (Time.realtimeSinceStartup - startTime));
    }

    /// <summary>
    /// Turns each entry's dependency indices into object references in depList. An index outside
    /// mInfoList throws, and LoadFileSystem's catch logs it. Because the loop runs over the
    /// dictionary, an entry shadowed by a duplicate name gets no links.
    /// </summary>
    void LinkDepAsset()
    {
        foreach (var kv in mInfoDic)
        {
            var info = kv.Value;
            foreach (var index in info.depAssetIndexList)
            {
                var depInfo = mInfoList[index];
                info.depList.Add(depInfo);
            }
        }
    }

    /// <summary>
    /// Reads filelist.yxlr from the app package, one name per line. Trim removes surrounding
    /// whitespace, including a trailing carriage return. A missing or empty file leaves the set
    /// empty.
    /// </summary>
    void LoadLocalFileList()
    {
        string fsFileUrl = AppSetting.GetPkgAssetUrl() + "filelist.yxlr";
        var str = SyncHttpText(fsFileUrl, null);
        if (!string.IsNullOrEmpty(str))
        {
            var lines = str.Split('\n');
            foreach (var line in lines)
            {
                mLocalFileList.Add(line.Trim());
            }
        }
        else
        {
            Debug.Log("LoadPkgFileList failed");
        }
    }

    public HashSet<string> GetLocalFileList()
    {
        return mLocalFileList;
    }
    // return null if failed
    public AssetBundleFileInfo FindInfo(string abName)
    {
        AssetBundleFileInfo info;
        // Lookup is exact and case-sensitive; the load methods lower-case names before calling
        // this.
        if (mInfoDic.TryGetValue(abName, out info))
        {
            return info;
        }

        Debug.LogWarningFormat("AssetBundleInfoListMgr find failed:{0}, {1}", abName, StreamMgr.Get().lastSpecialName);
        return null;
    }

    public int GetUnloadedFileCount()
    {
        return mUnloadedFileInfoList.Count;
    }

    /// <summary>
    /// Takes entries from the front, so they come out in the order CollectUnloadedFiles added them;
    /// RemoveAt(0) shifts the remaining items on each call.
    /// </summary>
    public AssetBundleFileInfo PopUnloadedFileInfo()
    {
        if (mUnloadedFileInfoList.Count == 0)
        {
            return null;
        }

        var info = mUnloadedFileInfoList[0];
        mUnloadedFileInfoList.RemoveAt(0);
        return info;
    }

    /// <summary>
    /// Appends, in catalog order, each entry that is neither an icon nor a sound and for which
    /// IsABNotInDisk is true. The list is not cleared first, so a second call queues entries again.
    /// </summary>
    public void CollectUnloadedFiles()
    {
        foreach(var info in mInfoList)
        {
            if (info.IsIcon() || info.IsSound())
            {
                continue;
            }

            if (!info.IsABNotInDisk()) 
            {
                continue;
            }

            mUnloadedFileInfoList.Add(info);
        }
    }

    /// <summary>
    /// List.Remove deletes only the first matching entry and does nothing if the entry is absent.
    /// </summary>
    public void RemoveFromUnloadedFileInfoList(AssetBundleFileInfo info)
    {
        mUnloadedFileInfoList.Remove(info);
    }


    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Unloads every catalog entry's bundle when the singleton is destroyed.
        UnloadAllAssetBundle();
    }

    void UnloadAllAssetBundle()
    {
        foreach (var info in mInfoList)
        {
            info.Unload();
        }
    }

    /// <summary>
    /// Mark and sweep: clear every mark, mark each main bundle and the entries in its own depList,
    /// then unload each loaded bundle left unmarked. Example: main bundle A depends on B, and C is
    /// also loaded; only C is unloaded, and the log shows prevTotal=3, releaseCount=1.
    /// </summary>
    public void ReleaseUnused()
    {
        // debug 打印总数
        int totalPrev = 0;

        foreach (var info in mInfoList)
        {
            if (info.assetBundle != null)
            {
                totalPrev++;
            }
            info.marked = false;
        }

        foreach (var info in mMainAssetBundleList)
        {
            info.marked = true;
            foreach (var dep in info.depList)
            {
                dep.marked = true;
            }
        }


        int releaseCount = 0;
        foreach (var info in mInfoList)
        {
            if (!info.marked && info.assetBundle != null)
            {
                info.Unload();
                releaseCount++;
            }
        }
        Debug.LogFormat("release ab prevTotal={0}, releaseCount={1}", totalPrev, releaseCount);
    }

    /// <summary>
    /// Drops every main-bundle registration except the last scene, so a following ReleaseUnused
    /// keeps only that scene and its dependencies.
    /// </summary>
    public void Clear()
    {
        mMainAssetBundleList.Clear();
        mLoadedMainAssetBundleList.Clear();

        if (mSceneAssetBundle != null)
        {
            mLoadedMainAssetBundleList[mSceneAssetBundle.fileName] = mSceneAssetBundle;
            mMainAssetBundleList.Add(mSceneAssetBundle);
        }
    }


    /// <summary>
    /// Registers the scene as a main bundle, loads its dependencies, and records it both in the
    /// loaded map and as the scene that Clear keeps; a name missing from the catalog returns null.
    /// </summary>
    public AssetBundleFileInfo LoadScene(string name)
    {
        // Callers may pass any casing; the lowered name is used for both the loaded map and
        // FindInfo.
        name = name.ToLower();

        AssetBundleFileInfo info;
        if (mLoadedMainAssetBundleList.TryGetValue(name, out info))
        {
            return info;
        }

        info = FindInfo(name);
        if (info != null)
        {           
            mMainAssetBundleList.Add(info);
            info.LoadAllDependencies();
            mSceneAssetBundle = info;
            mLoadedMainAssetBundleList[name] = info;
            return info;
        }
        return null;
    }

    /// <summary>
    /// The entry joins the main-bundle set before loading, so ReleaseUnused keeps it even if
    /// LoadSync leaves assetBundle null. Only a successful load is cached, so a failed name is
    /// tried again on the next call.
    /// </summary>
    public AssetBundleFileInfo LoadAssetBundleSync(string name)
    {
        name = name.ToLower();
        AssetBundleFileInfo info;
        if (mLoadedMainAssetBundleList.TryGetValue(name, out info))
        {
            return info;
        }

        info = FindInfo(name);
        if (info != null)
        {
            mMainAssetBundleList.Add(info);
            info.LoadSync();
            if (info.assetBundle != null)
            {
                mLoadedMainAssetBundleList[name] = info;
                return info;
            }
        }
        return null;
    }
        
    /// <summary>
    /// Same flow as LoadAssetBundleSync with an awaited load. The cache entry is written only after
    /// the await, so two overlapping calls for one name both call LoadAsync.
    /// </summary>
    public async Task<AssetBundleFileInfo> LoadAssetBundleAsync(string name)
    {
        name = name.ToLower();

        AssetBundleFileInfo info;
        if (mLoadedMainAssetBundleList.TryGetValue(name, out info))
        {
            return info;
        }

        info = FindInfo(name);
        if (info != null)
        {
            mMainAssetBundleList.Add(info);

            await info.LoadAsync();

            if (info.assetBundle != null)
            {
                mLoadedMainAssetBundleList[name] = info;
                return info;
            }
        }
        return null;
    }

    /// <summary>
    /// Appends a key's entry and its direct dependencies to infoList in order, using infoSet to
    /// skip anything already added, so shared dependencies appear once. The
    /// RPGAudioController_prefab key is ignored.
    /// </summary>
    void PreloadAsset(string key, List<AssetBundleFileInfo> infoList, HashSet<AssetBundleFileInfo> infoSet)
    {
        if (key == "RPGAudioController_prefab")
        {
            return;
        }

        var info = StreamMgr.Get().GetAssetBundleFileInfo(key);
        if (info != null)
        {
            if (!infoSet.Contains(info))
            {
                infoList.Add(info);
                infoSet.Add(info);
            }

            foreach (var dep in info.depList)
            {
                if (!infoSet.Contains(dep))
                {
                    infoList.Add(dep);
                    infoSet.Add(dep);
                }
            }
        }
    }

    public void StopBackgroundLoad()
    {
        if (mCoBackgroundLoad != null)
        {
            mCoBackgroundLoad = null;
        }
    }

    /// <summary>
    /// Starts a download and tracks it only while fewer than mMaxDownloadingCount are in flight; at
    /// the cap it returns false without starting anything.
    /// </summary>
    bool AddDownloadingFile(AssetBundleFileInfo info)
    {
        if (mDownloadingList.Count >= mMaxDownloadingCount)
        {
            return false;
        }
        info.DownloadStart();
        mDownloadingList.Add(info);
        return true;
    }


    /// <summary>
    /// Advances each in-flight download once. Anything whose status has left Loading, whether it
    /// succeeded or failed, is removed after the loop.
    /// </summary>
    void UpdateDownloadingFileList()
    {
        if (mDownloadingList.Count == 0)
        {
            return;
        }

        mTmpFileList.Clear();
        foreach (var info in mDownloadingList)
        {
            info.DownloadUpdate();
            if (info.downloadStatus != AssetBundleFileInfo.EDownloadStatus.Loading)
            {
                mTmpFileList.Add(info);
            }
            
            if (info.downloadStatus == AssetBundleFileInfo.EDownloadStatus.LoadSuccess)
            {
                // Success is logged only in non-release builds.
                if (!AppSetting.clientSetting.isRelease)
                {
                    Debug.LogFormat("[CoBackgroundLoad] local success:{0}", info.fileName);
                }
            }
        }
        if (mTmpFileList.Count > 0)
        {
            foreach (var info in mTmpFileList)
            {
                mDownloadingList.Remove(info);
            }
        }
    }

    private void Update()
    {
        if (!mIsAllAssetLoaded)
        {
            UpdateDownloadingFileList();
        }
    }

    /// <summary>
    /// Blocks the calling thread by spinning until the request finishes. Returns the body, or null
    /// on an HTTP or network error, an MD5 mismatch, or an exception. A null md5 skips the check.
    /// </summary>
    static public byte[] SyncHttp(string url, string md5)
    {
        try
        {
            using var webReq = UnityEngine.Networking.UnityWebRequest.Get(url);
            webReq.SendWebRequest();
            do { } while (!webReq.isDone);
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

    /// <summary>
    /// Failure gives an empty string, not null.
    /// </summary>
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
    /// Tries up to tryMaxCount times, 100 ms apart, and treats an empty body as failure. Unlike the
    /// two-argument overload, it returns null when every attempt fails; a tryMaxCount of zero or
    /// less returns null at once.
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

    /// <summary>
    /// Encrypts the file in place with the shared key; an empty file is logged and left untouched.
    /// </summary>
    static public void EncryptFile(string fileName)
    { 
        try
        {
            var fileBytes = File.ReadAllBytes(fileName);
            if (fileBytes == null || fileBytes.Length == 0)
            {
                Debug.LogError("[error]encrypt file failed, file size is null");
                return;
            }
            RC4Util.Encrypt(cRC4Pass, ref fileBytes);
            File.WriteAllBytes(fileName, fileBytes);
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }      
    }

    /// <summary>
    /// Decrypts the buffer in place through the ref parameter. Null or empty input is logged and
    /// returned unchanged, so the caller still holds null.
    /// </summary>
    static public void DecryptFile(ref byte[] inputBytes)
    {
        try
        {
            if (inputBytes == null || inputBytes.Length == 0)
            {
                Debug.LogError("[error]encrypt file failed, file size is null");
                return;
            }
            RC4Util.Decrypt(cRC4Pass, ref inputBytes);
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }
}
