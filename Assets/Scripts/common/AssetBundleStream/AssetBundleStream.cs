/*
 * Asset source backed by asset bundles. Keys are resolved through mBundleAssets, which is read
 * from the bundle_assets text asset in Bundles.assetbundle, to a bundle name and an asset name.
 * The catalog manager loads "<bundleName>.assetbundle" and the asset is read from it. Getters
 * return null when the key is unknown or the bundle does not load. Scene loading runs as an async
 * void method, and AsyncBundleSceneLoader waits on it by polling isLoading.
 */
using System;
using System.Collections.Generic;
using ALVELIA;
using UnityEngine;
using System.Threading.Tasks;

public class AssetBundleStream : BaseStream
{
    List<AssetBundleFileInfo> mFinishedFileList = new List<AssetBundleFileInfo>();

    public AssetBundleStream()
    {
        if(SingletonObject<AssetBundleCatalogMgr>.Get() == null)
        {
            return;
        }
    }

    public override void UnloadAll()
    {
        if(SingletonObject<AssetBundleCatalogMgr>.Get())
        {
            SingletonObject<AssetBundleCatalogMgr>.Get().Clear();
        }
    }

    /// <summary>
    /// Returns "" for null and otherwise the MD5 of the lower-cased key. If hashing throws, the
    /// exception is logged and the key is returned unchanged.
    /// </summary>
    public static string GetIconStreamName(string key)
    {
        if (key == null)
        {
            return "";
        }

        try
        {
            return Util.MD5Service(key.ToLower());
        }
        catch(Exception ex)
        {
            Debug.Log(ex);
        }

        return key;
    }

    /// <summary>
    /// Clears isLoading on every normal exit, including an unknown key or a null bundle load, so
    /// the waiting loader stops either way. The scene load starts only after the bundle load
    /// returns non-null.
    /// </summary>
    public async void _LoadSceneAsync(AsyncBundleSceneLoader sceneLoader, string key)
    {
        ALVELIA.BundleAssetInfo assetInfo = mBundleAssets.GetStreamName(key);
        if(assetInfo != null)
        {
            sceneLoader.mMainAssetLoader = SingletonObject<AssetBundleCatalogMgr>.Get().LoadScene(assetInfo.bundleName + ".assetbundle");
            if(sceneLoader.mMainAssetLoader != null && await sceneLoader.mMainAssetLoader.LoadAsync() != null)
            {
                AsyncOperation operation = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(assetInfo.name);
                // Yields between polls until Unity reports the scene operation done.
                while(operation != null && !operation.isDone)
                {
                    await Task.Yield();
                }
            }
        }
        sceneLoader.isLoading = false;
    }

    public override AsyncSceneLoader LoadSceneAsync(string key)
    {
        return new AsyncBundleSceneLoader(this, key);
    }

    public override async Task<T> GetAssetAsync<T>(string key)
    {
        if(string.IsNullOrEmpty(key))
        {
            return null;
        }

        ALVELIA.BundleAssetInfo assetInfo = mBundleAssets.GetStreamName(key);

        if(assetInfo == null)
        {
            return null;
        }

        AssetBundleFileInfo loader = await SingletonObject<AssetBundleCatalogMgr>.Get().LoadAssetBundleAsync(assetInfo.bundleName + ".assetbundle");

        if(loader != null)
        {
            return loader.assetBundle.LoadAsset<T>(assetInfo.name);
        }
        return null;
    }

    public override T GetAsset<T>(string key)
    {
        if(key == "UILoginWindow_prefab")
        {
            Debug.Log("");
        }
        ALVELIA.BundleAssetInfo assetInfo = mBundleAssets.GetStreamName(key);

        if(assetInfo != null)
        {
            var loader = SingletonObject<AssetBundleCatalogMgr>.Get().LoadAssetBundleSync(assetInfo.bundleName + ".assetbundle");
            if(loader != null)
            {
                return loader.assetBundle.LoadAsset<T>(assetInfo.name);
            }
        }

        return null;
    }

    /// <summary>
    /// Lua scripts come from one fixed bundle and are looked up by the raw key, without going
    /// through mBundleAssets.
    /// </summary>
    public override TextAsset GetLuaAsset(string key)
    {
        var loader = SingletonObject<AssetBundleCatalogMgr>.Get().LoadAssetBundleSync("lua.assetbundle");
        if(loader != null)
        {
            return loader.assetBundle.LoadAsset<TextAsset>(key);
        }
        return null;
    }

    /// <summary>
    /// Loads nothing: it only checks whether the catalog knows the bundle that holds the asset.
    /// </summary>
    public override async Task<bool> IsAssetExistsAsync(string key)
    {
        ALVELIA.BundleAssetInfo assetInfo = mBundleAssets.GetStreamName(key);
        if(assetInfo == null)
        {
            return false;
        }

        if(SingletonObject<AssetBundleCatalogMgr>.Get() != null)
        {
            // The catalog lookup uses the lower-cased bundle file name.
            string fileName = (assetInfo.bundleName + ".assetbundle").ToLower();
            return SingletonObject<AssetBundleCatalogMgr>.Get().FindInfo(fileName) != null;
        }

        return false;
    }

    /// <summary>
    /// Bundle mode does no separate Lua preloading here, so callers get no coroutine to wait on.
    /// </summary>
    public override Coroutine LoadLuaScripts(float basePercent, float totalPercent, Action<float, float, float> cb, List<TextAsset> luaList)
    {
        return null;
    }

    public override void ReleaseUnused()
    {
        SingletonObject<AssetBundleCatalogMgr>.Get().ReleaseUnused();
    }

    public override string GetSpecialStreamName(string key)
    {
        return GetIconStreamName(key);
    }

    /// <summary>
    /// Rebuilds the index from scratch. If the bundle or the text asset is missing the index stays
    /// empty, and the two Remove calls run on it either way.
    /// </summary>
    public override void LoadBundleAssets()
    {
        mBundleAssets = new ALVELIA.BundleAssets();

        var loader = SingletonObject<AssetBundleCatalogMgr>.Get().LoadAssetBundleSync("Bundles.assetbundle");
        if(loader != null)
        {
            TextAsset ta = loader.assetBundle.LoadAsset<TextAsset>("bundle_assets");
            if(ta != null)
            {
                mBundleAssets.Load(ta);
            }
        }
        mBundleAssets.RemoveAtFlag();
        mBundleAssets.RemoveRootDir();
    }
}
