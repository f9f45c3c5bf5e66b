/*
 * Drives the asset system twice in one process. The first run goes through the catalog manager and
 * StreamMgr; after persistent/ is deleted, the second run goes through AssetBundleMgr, the prefab
 * pool and the background downloader. Asynchronous work completes only while Player runs frames,
 * so each result is read only after frames have been pumped until it is ready.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ALVELIA;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

// The host's part for the game-side asset system: the player folder (this program's folder: Data/ and persistent/),
// the game's registration of the managers, then calls to them with what they give back.
// The CDN is Data/Resources/cdn.txt's; F12 on standard input saves the loaded keys.
public static class Program
{
    static void Wait(Func<bool> done)
    {
        Player.RunUntil(done, 30);
    }

    /// <summary>
    /// These tasks finish on player frames, so frames are run before Result is read.
    /// </summary>
    static T Wait<T>(Task<T> task)
    {
        Wait(() => task.IsCompleted);
        return task.Result;
    }

    static string Text(TextAsset asset)
    {
        return asset == null ? "null" : asset.text.Trim();
    }

    public static int Main(string[] args)
    {
        // Relative paths such as Data, persistent and persistent/catalog.bin resolve against the
        // program's folder.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Player.Setup("Data", "persistent", "1.0.0");
        UniTask<GameObject> setup = GameSetup.Register();
        Wait(() => setup.Status != UniTaskStatus.Pending);
        AssetBundleCatalogMgr catalog = SingletonObject<AssetBundleCatalogMgr>.Get();
        StreamMgr streams = StreamMgr.Get();

        Debug.Log("catalog: " + catalog.infoList.Count + " bundles, package files: " + string.Join(" ", catalog.localFileList).Trim());
        Debug.Log("remote catalog changed: " + catalog.IsRemoteCatalogChanged() + ", net connected: " + AssetBundleCatalogMgr.IsNetConnected());
        // Unlike the direct check above, this check runs as a coroutine, so half a second of
        // frames runs before its result field is read.
        catalog.StartCheckRemoteCatalogChanged();
        Player.Run(0.5f);
        Debug.Log("remote check (coroutine): " + catalog.isRemoteCatalogChanged);

        AssetBundleFileInfo ui = catalog.LoadAssetBundleSync("ui.assetbundle");
        // The synchronous load also loads ui's dependency, which depList[0] shows already holding
        // an AssetBundle.
        Debug.Log("sync ui: " + ui.assetBundle.LoadAsset<GameObject>("UILoginWindow") + ", dependency: " + ui.depList[0].fileName + " loaded=" + (ui.depList[0].assetBundle != null));
        Debug.Log("async xor: " + Text(Wait(catalog.LoadAssetBundleAsync("secret.assetbundle")).assetBundle.LoadAsset<TextAsset>("secret")));
        Debug.Log("sync offset: " + Text(catalog.LoadAssetBundleSync("offset.assetbundle").assetBundle.LoadAsset<TextAsset>("offset")));
        Debug.Log("sync package: " + Text(catalog.LoadAssetBundleSync("local.assetbundle").assetBundle.LoadAsset<TextAsset>("local")));
        // The missing bundle's task completes with null once its retries are used up.
        Debug.Log("async missing, after its retries: " + (Wait(catalog.LoadAssetBundleAsync("missing.assetbundle")) == null ? "failed" : "loaded"));
        // Bundles loaded before Clear are unloaded by ReleaseUnused, while one loaded after it is
        // kept, so ui reports unloaded and secret reports loaded.
        catalog.Clear();
        catalog.LoadAssetBundleSync("secret.assetbundle");
        catalog.ReleaseUnused();
        Debug.Log("after Clear and ReleaseUnused: ui loaded=" + (ui.assetBundle != null) + ", secret loaded=" + (catalog.FindInfo("secret.assetbundle").assetBundle != null));

        // The recorder is set before the lookups, so their keys are the ones the F12 save writes.
        streams.assetRecorder = new AssetRecordList();
        Debug.Log("GetAsset hello_txt: " + Text(streams.GetAsset<TextAsset>("hello_txt")));
        Debug.Log("GetAsset logo_txt (Resources): " + Text(streams.GetAsset<TextAsset>("logo_txt")));
        Debug.Log("TryGetAsset nothing_txt: " + Text(streams.TryGetAsset<TextAsset>("nothing_txt")));
        Debug.Log("GetAssetAsync offset_txt: " + Text(Wait(streams.GetAssetAsync<TextAsset>("offset_txt"))));
        Debug.Log("IsAssetExistsAsync local_txt: " + Wait(streams.IsAssetExistsAsync("local_txt")) + ", ContainsKey secret_txt: " + streams.ContainsKey("secret_txt"));
        Debug.Log("GetLuaAsset main: " + Text(streams.GetLuaAsset("main")) + ", GetSpecialStreamName icon: " + streams.GetSpecialStreamName("icon"));
        streams.ReleaseUnused();
        streams.UnloadAllStreams();

        AsyncSceneLoader scene = streams.LoadSceneAsync("Battle_scene");
        Wait(() => !scene.keepWaiting);
        Debug.Log("scene loaded: " + SceneManager.GetActiveScene().name);

        // The saved key list is written into this folder, which has to exist beforehand; RunUntil
        // then waits up to its limit of 30 for a file to appear.
        string records = Application.dataPath + "/Bundles/script/bundles/room_assets_list";
        Directory.CreateDirectory(records);
        Debug.Log("type F12 to save the loaded keys");
        Player.ReadStandardInput();
        Player.RunUntil(() => Directory.GetFiles(records).Length > 0, 30);
        foreach (string file in Directory.GetFiles(records))
        {
            Debug.Log(file + ": " + File.ReadAllText(file).Replace('\n', ' '));
        }

        // EncryptFile rewrites the file in place while DecryptFile works on bytes in memory; the
        // round trip prints the original text.
        File.WriteAllText("persistent/catalog.bin", "a table to ship");
        AssetBundleCatalogMgr.EncryptFile("persistent/catalog.bin");
        byte[] bytes = File.ReadAllBytes("persistent/catalog.bin");
        AssetBundleCatalogMgr.DecryptFile(ref bytes);
        Debug.Log("EncryptFile then DecryptFile: " + System.Text.Encoding.UTF8.GetString(bytes));

        // the game run again with an empty disk cache: AssetBundleMgr's path, the prefab pool, the background download
        Directory.Delete("persistent", true);
        // The managers are registered again on a new root, so every manager fetched after this
        // point is the new instance.
        Player.Setup("Data", "persistent", "1.0.0");
        setup = GameSetup.Register();
        Wait(() => setup.Status != UniTaskStatus.Pending);
        AssetBundleMgr bundles = AssetBundleMgr.Get();
        AssetBundleMainAssetLoader lua = bundles.LoadAssetBundleSync("lua.assetbundle");
        Debug.Log("sync lua: " + lua.status + ", " + Text(lua.assetBundle.LoadAsset<TextAsset>("main")));
        AssetBundleMainAssetLoader local = bundles.LoadAssetBundleSync("local.assetbundle");
        Debug.Log("sync package: " + local.status + ", " + Text(local.assetBundle?.LoadAsset<TextAsset>("local")));
        AssetBundleMainAssetLoader window = bundles.LoadAssetBundleAsync("ui.assetbundle");
        AssetBundleMainAssetLoader battle = bundles.LoadSceneAssetBundleAsync("scenes.assetbundle");
        // Both asynchronous loaders start together and frames run until neither keeps waiting;
        // loadedDepAB lists the bundle names each loader loaded.
        Wait(() => !window.keepWaiting && !battle.keepWaiting);
        Debug.Log("async ui: " + window.status + " (" + string.Join(", ", window.loadedDepAB) + "), scene bundle: " + battle.status);

        PrefabCacheManager pool = PrefabCacheManager.Get();
        GameObject prefab = window.assetBundle.LoadAsset<GameObject>("UILoginWindow");
        // DestroyObject pools the instance instead of destroying it, and after a frame the next
        // Instantiate of the same prefab returns that instance.
        GameObject first = pool.Instantiate(prefab, null);
        pool.DestroyObject(first);
        Player.Frame();
        Debug.Log(first.name + " reused by the next Instantiate: " + (pool.Instantiate(prefab, null) == first));
        // An object tagged Uncache is really destroyed, but only at LateUpdate, so a frame must
        // run before the check.
        GameObject shot = pool.Instantiate(new GameObject("bullet") { tag = "Uncache" }, null);
        pool.DestroyObject(shot);
        Player.Frame();
        Debug.Log("Uncache instance destroyed at LateUpdate: " + (shot == null));

        // As the tests also assert, the scene bundle and its dependency stay loaded through Clear
        // and ReleaseUnused, while the ui bundle is unloaded.
        bundles.Clear();
        bundles.ReleaseUnused();
        AssetBundleCacheMgr cache = SingletonObject<AssetBundleCacheMgr>.Get();
        Debug.Log("after Clear and ReleaseUnused: ui loaded=" + (cache.GetLoadedAssetBundle(window.fileInfo.md5) != null)
            + ", scene bundle loaded=" + (cache.GetLoadedAssetBundle(battle.fileInfo.md5) != null));

        // The catalog from the first run belongs to the old root, so the current one is fetched
        // again.
        catalog = SingletonObject<AssetBundleCatalogMgr>.Get();
        catalog.CollectUnloadedFiles();
        Debug.Log("bundles to download in the background: " + catalog.GetUnloadedFileCount());
        // Frames run until the pending count reaches zero, then one more second runs before each
        // bundle's presence in the disk cache is printed.
        Wait(() => catalog.GetUnloadedFileCount() == 0);
        Player.Run(1);
        foreach (AssetBundleFileInfo info in catalog.infoList.Values)
        {
            Debug.Log(info.fileName + " in the disk cache: " + info.IsABExistInDisk());
        }

        // A synchronous load of a missing bundle returns a loader that keeps waiting through its
        // retries; its status is printed before and after them.
        AssetBundleMainAssetLoader missing = bundles.LoadAssetBundleSync("missing.assetbundle");
        Debug.Log("sync missing: " + missing.status);
        Wait(() => !missing.keepWaiting);
        Debug.Log("missing, after its retries: " + missing.status);
        return 0;
    }
}
