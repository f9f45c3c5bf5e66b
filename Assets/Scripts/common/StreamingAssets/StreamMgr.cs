/*
 * Singleton facade over the asset sources. Awake creates an AssetBundleStream as the main stream
 * and a ResourcesStream as fallback, then loads both indexes. Most calls forward to the main
 * stream only. Synchronous GetAsset tries the main stream and then the Resources stream, and
 * records each loaded key in assetRecorder when one is set. F12 saves the recorded names.
 */
using ALVELIA;
using System.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;

public class StreamMgr : SingletonObject<StreamMgr>
{
    public AssetRecordList assetRecorder = null;

    BaseStream mStream;
    ResourcesStream mResourcesStream = new ResourcesStream();

    public static string KEY_AB_ENABLE = "KEY_AB_ENABLE";

    void AddLoadedAssetKey(string key)
    {

        if(assetRecorder != null)
        {
            assetRecorder.AddKey(key);
        }
    }

    public string lastSpecialName = "";

    public bool ContainsKey(string key)
    {
        // Checks only the main stream's index, not the Resources fallback.
        return mStream.GetAssetList().GetStreamName(key) != null;
    }

    private void Update()
    {
        // Writes out the keys recorded so far, but only when a recorder has been assigned.
        if(Input.GetKeyUp(KeyCode.F12))
        {
            if(assetRecorder != null)
            {
                assetRecorder.SaveLoadedStreamName();
            }
        }
    }

    protected override void Awake()
    {
        base.Awake();
        mStream = new AssetBundleStream();
        mStream.LoadBundleAssets();
        mResourcesStream.LoadBundleAssets();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Base cleanup runs first, then the main stream unloads its catalog.
        UnloadAllStreams();
    }

    public void UnloadAllStreams()
    {
        if(mStream != null)
        {
            mStream.UnloadAll();
        }
    }

    public AsyncSceneLoader LoadSceneAsync(string key)
    {
        return mStream.LoadSceneAsync(key);
    }

    public void LoadSceneSync(string key)
    {
        mStream.LoadSceneSync(key);
    }

    public T TryGetAsset<T>(string assetKey) where T: UnityEngine.Object
    {
        return GetAsset<T>(assetKey, false);
    }

    public T GetAsset<T>(string assetKey) where T : UnityEngine.Object
    {
        return GetAsset<T>(assetKey, true);
    }

    private T GetAsset<T>(string assetKey, bool showErrorMsgOnFailed) where T : UnityEngine.Object
    {
        // A key missing from the bundles but present under Resources is still returned and
        // recorded. An error is logged only when both sources return null and the caller asked for
        // it, meaning GetAsset but not TryGetAsset.
        T ret = mStream.GetAsset<T>(assetKey);
        if(ret == null) ret = mResourcesStream.GetAsset<T>(assetKey);
        if(ret != null)
        {
            AddLoadedAssetKey(assetKey);
            return ret;
        }
        
        if(showErrorMsgOnFailed)
        {
            Debug.LogError("GetAsset failed:" + assetKey);
        }
        return null;
    }

    public TextAsset GetLuaAsset(string key)
    {
        // Lua assets have no Resources fallback.
        return mStream.GetLuaAsset(key);
    }

    public async Task<T> GetAssetAsync<T>(string key) where T:UnityEngine.Object
    {
        // The async path has no Resources fallback and logs nothing on failure.
        T ret = await mStream.GetAssetAsync<T>(key);
        if(ret != null) AddLoadedAssetKey(key);
        return ret;
    }

    public Task<bool> IsAssetExistsAsync(string key)
    {
        return mStream.IsAssetExistsAsync(key);
    }

    public Coroutine LoadLuaScripts(float basePercent, float totalPercent, System.Action<float, float, float> cb, List<TextAsset> luaList)
    {
        return mStream.LoadLuaScripts(basePercent, totalPercent, cb, luaList);
    }

    public void ReleaseAllLuaScripts()
    {
        mStream.ReleaseAllLuaScripts();
    }

    public void LoadAllShaders()
    {
        mStream.LoadAllShaders();
    }

    public Coroutine GetAssetListCoroutine()
    {
        return mStream.GetAssetListCoroutine();
    }

    public void Init()
    {
        mStream.Init(gameObject);
    }

    public void ReleaseUnused()
    {
        mStream.ReleaseUnused();
    }

    //对key特殊处理
    public string GetSpecialStreamName(string key)
    {
        // Keeps the raw key as passed in, before the stream transforms it (an MD5 for bundles).
        lastSpecialName = key;
        return mStream.GetSpecialStreamName(key);
    }

    public AssetBundleFileInfo GetAssetBundleFileInfo(string key)
    {
        return mStream.GetAssetBundleFileInfo(key);
    }
}
