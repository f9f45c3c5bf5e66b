/*
 * Yieldable handle for one bundle load: a coroutine yielding it waits only while status is
 * Loading, so None, Success and Failed all end the wait.
 */
using UnityEngine;
public enum EAssetBundleLoadStatus
{
    None,
    Loading,
    Success,
    Failed
}

public class AssetBundleLoader : CustomYieldInstruction
{
    public AssetBundleFileInfo fileInfo;
    public AssetBundle assetBundle;
    public EAssetBundleLoadStatus status = EAssetBundleLoadStatus.None;

    public override bool keepWaiting
    {
        get
        {
            return status == EAssetBundleLoadStatus.Loading;
        }
    }
}
