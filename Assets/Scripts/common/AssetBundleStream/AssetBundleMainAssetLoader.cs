/*
 * Tracks completion of a main bundle plus its dependencies, serving as the callback for each of
 * their loads. Successful bundles are recorded by file name in a set, so a repeated report counts
 * once. When the set reaches the dependency count plus one, status becomes Success. If no bundle
 * is held yet, the main bundle is then fetched from the cache by md5. Any single failure marks the
 * whole load Failed.
 */
using System;
using System.Collections.Generic;
using ALVELIA;
using UnityEngine;

public class AssetBundleMainAssetLoader : AssetBundleLoader, IAssetBundleLoader
{
    public bool isScene = false;
    public HashSet<string> loadedDepAB = new HashSet<string>();
    public List<AssetBundleCacheInfo> abCacheInfoList = new List<AssetBundleCacheInfo>();

    AssetBundleCacheInfo mABCacheInfo;

    public void OnSuccess(AssetBundleFileInfo ab)
    {
        loadedDepAB.Add(ab.fileName);
        int curCount = loadedDepAB.Count;
        // For example, with 3 dependency indices, Success is reached on the 4th distinct file
        // name.
        if (curCount == fileInfo.depAssetIndexList.Count + 1)
        {
            status = EAssetBundleLoadStatus.Success;

            if (assetBundle == null)
            {
                mABCacheInfo = SingletonObject<AssetBundleCacheMgr>.Get().GetLoadedAssetBundle(fileInfo.md5);
                // If the cache has no entry for this md5, assetBundle stays null even though
                // status is already Success.
                assetBundle = mABCacheInfo?.ab;
            }
        }
        else if(curCount > fileInfo.depAssetIndexList.Count + 1)
        {
            Debug.LogErrorFormat("AssetBundleMainAssetLoader OnSuccess wrong:fileName={3}, target={0}, current={1}, loadedDepAB={2}",
                fileInfo.depAssetIndexList.Count + 1, curCount, loadedDepAB.Count, fileInfo.fileName);
        }
    }

    public void OnFailed(AssetBundleFileInfo ab)
    {
        status = EAssetBundleLoadStatus.Failed;
    }
}
