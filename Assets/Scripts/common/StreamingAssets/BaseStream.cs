/*
 * Base asset source: every virtual member is a no-op or returns a null or default value, so
 * subclasses override only what they support.
 */
using ALVELIA;
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Threading.Tasks;

//AssetLoader资源加载类
public class BaseStream
{
    /// <summary>
    /// Asset index that subclasses fill in LoadBundleAssets; GetAssetList returns it as is.
    /// </summary>
    protected ALVELIA.BundleAssets mBundleAssets;


    /// <summary>
    /// Only builds and logs the CDN asset URL; nothing is stored.
    /// </summary>
    public virtual void Init(GameObject rootObj)
    {
        string CDN = AppSetting.GetCDN() + "asset";
        Debug.Log($"CDN={CDN}");
    }

    public virtual void UnloadAll() {}

    public virtual AsyncSceneLoader LoadSceneAsync(string key)
    {
        return null;
    }

    public virtual void LoadSceneSync(string key){}
    

    public virtual T GetAsset<T>(string key) where T:UnityEngine.Object
    {
        return null;
    }

    public virtual async Task<T> GetAssetAsync<T>(string key) where T : UnityEngine.Object
    {
        // Awaits a 1 ms delay before yielding null, so callers still get an asynchronous
        // completion.
        await Task.Delay(1);
        return null;
    }

    public virtual TextAsset GetLuaAsset(string key)
    {
        // Default Lua lookup appends "_bytes" and goes through GetAsset; for example, "main"
        // becomes "main_bytes".
        return GetAsset<TextAsset>(key + "_bytes");
    }

    public virtual Coroutine LoadLuaScripts(float basePercent, float totalPercent, Action<float, float, float> cb, List<TextAsset> luaList)
    {
        return null;
    }

    public virtual void ReleaseAllLuaScripts()
    {
    }

    public virtual void LoadAllShaders(){}

    public virtual async Task<bool> IsAssetExistsAsync(string key)
    {
        // By default every key is reported as existing, after a 1 ms delay.
        await Task.Delay(1);
        return true;
    }

    public virtual AssetBundleFileInfo GetAssetBundleFileInfo(string key)
    {
        return null;
    }

    public virtual Coroutine GetAssetListCoroutine()
    {
        return null;
    }

    public virtual void ReleaseUnused()
    {

    }

    public virtual string GetSpecialStreamName(string key)
    {
        return key;
    }

    public BundleAssets GetAssetList()
    {
        return mBundleAssets;
    }

    public virtual void LoadBundleAssets() {}
}
