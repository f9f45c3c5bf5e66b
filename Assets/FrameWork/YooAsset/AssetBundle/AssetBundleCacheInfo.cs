/*
 * Tracks one bundle's load state and the loaders waiting on it. OnSuccess and OnFailed notify each
 * waiting loader once, then empty the set so a later completion cannot notify them again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class AssetBundleCacheInfo
{
    public AssetBundleFileInfo fileInfo;
    public AssetBundle ab;
    public EAssetBundleLoadStatus status;
    public bool marked;
    public HashSet<IAssetBundleLoader> cbList = new HashSet<IAssetBundleLoader>();

    public void OnSuccess()
    {
        foreach (var l in cbList)
        {
            l.OnSuccess(fileInfo);
        }
        cbList.Clear();
    }

    public void OnFailed()
    {
        foreach (var l in cbList)
        {
            l.OnFailed(fileInfo);
        }
        cbList.Clear();
    }
}
