/*
 * Entry point for loading bundles by name. Names are lower-cased, and each one gets a single
 * AssetBundleMainAssetLoader kept in a dictionary. A load starts only when that loader is None or
 * Failed: the cache manager is asked to load the main bundle and every dependency, with the loader
 * as callback. Loaders that are Loading or Success are returned unchanged. ReleaseUnused runs a
 * mark pass over every registered loader so the cache manager can count releases against it.
 */
using System.Collections.Generic;
using UnityEngine;

public class AssetBundleMgr : SingletonObject<AssetBundleMgr>
{
    Dictionary<string, AssetBundleMainAssetLoader> mAssetBundleMainAssetLoaderList = new Dictionary<string, AssetBundleMainAssetLoader>();

    protected override void Awake()
    {
        base.Awake();
        // The cache, download and catalog managers are added as components on this object, so they
        // exist as soon as this singleton wakes.
        gameObject.AddComponent<AssetBundleCacheMgr>();
        gameObject.AddComponent<AssetBundleDownloadThreadMgr>();
        gameObject.AddComponent<AssetBundleCatalogMgr>();
    }

    public void ReleaseUnused()
    {
        // BeginMark, Mark and EndMark bracket one pass in which each registered loader's main
        // bundle and dependencies are marked by md5. The logged count is whatever EndMark returns.
        int total = SingletonObject<AssetBundleCacheMgr>.Get().BeginMark();

        foreach (KeyValuePair<string, AssetBundleMainAssetLoader> pair in mAssetBundleMainAssetLoaderList)
        {
            AssetBundleMainAssetLoader ab = pair.Value;
            SingletonObject<AssetBundleCacheMgr>.Get().Mark(ab.fileInfo.md5);
            foreach (AssetBundleFileInfo fileInfo in ab.fileInfo.depList)
            {
                SingletonObject<AssetBundleCacheMgr>.Get().Mark(fileInfo.md5);
            }
        }

        int releaseCount = SingletonObject<AssetBundleCacheMgr>.Get().EndMark();

        Debug.LogFormat("release ab prevTotal={0}, releaseCount={1}", total, releaseCount);
    }

    public void Clear()
    {
        // Forgets every loader except the last scene loader, which is re-registered so later
        // ReleaseUnused passes still mark the scene's bundles.
        mAssetBundleMainAssetLoaderList.Clear();

        if (mSceneLoader != null)
        {
            mAssetBundleMainAssetLoaderList.Add(mSceneLoader.fileInfo.fileName, mSceneLoader);
        }
    }

    AssetBundleMainAssetLoader mSceneLoader = null;

    public AssetBundleMainAssetLoader LoadAssetBundleSync(string name)
    {
        name = name.ToLower();
        return LoadAssetBundle(name, true);
    }

    public AssetBundleMainAssetLoader LoadAssetBundleAsync(string name)
    {
        name = name.ToLower();
        return LoadAssetBundle(name, false);
    }

    public AssetBundleMainAssetLoader LoadSceneAssetBundleAsync(string name)
    {
        name = name.ToLower();
        AssetBundleMainAssetLoader loader = LoadAssetBundle(name, false);
        if (loader == null)
        {
            return null;
        }
        loader.isScene = true;
        mSceneLoader = loader;
        return loader;
    }

    AssetBundleMainAssetLoader LoadAssetBundle(string name, bool isSync)
    {
        if (mAssetBundleMainAssetLoaderList.TryGetValue(name, out var loader))
        {
            if (loader.status == EAssetBundleLoadStatus.None || loader.status == EAssetBundleLoadStatus.Failed)
            {
                loader.status = EAssetBundleLoadStatus.Loading;
                // Cleared before restarting so Success counts only callbacks from this attempt.
                loader.loadedDepAB.Clear();
                SingletonObject<AssetBundleCacheMgr>.Get().LoadAssetBundle(loader.fileInfo, loader, isSync);
                foreach (AssetBundleFileInfo depInfo in loader.fileInfo.depList)
                {
                    SingletonObject<AssetBundleCacheMgr>.Get().LoadAssetBundle(depInfo, loader, isSync);
                }
            }

            return loader;
        }

        // On the first request for a name, the catalog is consulted and a fresh loader with status
        // None is registered. A single recursion then lets the branch above start the load.
        // Unknown names log an error and return null without registering anything.
        var fileInfo = SingletonObject<AssetBundleCatalogMgr>.Get().FindInfo(name);
        if (fileInfo == null)
        {
            Debug.LogErrorFormat("AssetBundleMgr LoadAssetBundle:{0}, file info not found", name);
            return null;
        }

        loader = new AssetBundleMainAssetLoader();
        loader.fileInfo = fileInfo;
        mAssetBundleMainAssetLoaderList.Add(name, loader);
        return LoadAssetBundle(name, isSync);
    }
}
