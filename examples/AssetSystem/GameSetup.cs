using ALVELIA;
using Cysharp.Threading.Tasks;
using ET;
using UnityEngine;

// What the installed game does before it uses the asset system: YooAsset and the client settings, then the managers
// on a root object that outlives scene loads (AssetBundleMgr adds the catalog, cache and download-thread managers).
public static class GameSetup
{
    public static async UniTask<GameObject> Register()
    {
        await YooAssetHelper.YooAssetInitializeAsync();
        await AppSetting.LoadClientSettingList();
        var root = new GameObject("Game");
        Object.DontDestroyOnLoad(root);
        root.RegisterSingleton<AssetBundleMgr>();
        root.RegisterSingleton<StreamMgr>();
        root.RegisterSingleton<PrefabCacheManager>();
        return root;
    }
}
