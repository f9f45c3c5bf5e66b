/*
 * Yieldable scene-load handle: constructing it starts the stream's async scene load, and each
 * keepWaiting poll pumps the bundle download before reporting whether loading is still in
 * progress.
 */
using ALVELIA;
using UnityEngine;
using UnityEngine.SceneManagement;

public class AsyncBundleSceneLoader : AsyncSceneLoader
{
    public AssetBundleFileInfo mMainAssetLoader;
    public bool isLoading = true;

    public AsyncBundleSceneLoader(AssetBundleStream stream, string key)
    {
        stream._LoadSceneAsync(this, key);
    }

    public override bool keepWaiting
    {
        get
        {
            if(mMainAssetLoader != null)
            {
                mMainAssetLoader.DownloadUpdate();
            }
            return isLoading;
        }
    }
}
