/*
 * Each test starts a fresh player with TestPlayer.Setup, registers the managers through GameSetup
 * and drives them by running frames. Between steps, a test changes files on the CDN copy, in the
 * package or in the disk cache to steer which source a load uses. TestPlayer.Restart followed by
 * Register acts as a second launch over the same disk cache.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ALVELIA;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// the game-side asset system registered as the asset-system example registers it, on a file:// copy of the sample CDN
public class AssetSystemTests
{
    /// <summary>
    /// These are the encrypted catalog on the CDN and the file holding its MD5; tests edit, move or
    /// delete them to force other catalog sources.
    /// </summary>
    static readonly string CdnCatalog = TestPlayer.Asset + "debug_1.0.0_FileSystem.dornevik";
    static readonly string CdnCatalogMd5 = TestPlayer.Asset + "debug_1.0.0_FileSystemMd5.dornevik";

    /// <summary>
    /// Setup must leave Pending within RunUntil's limit of 5, or the test fails here.
    /// </summary>
    static AssetBundleCatalogMgr Register()
    {
        UniTask<GameObject> setup = GameSetup.Register();
        Assert.True(Player.RunUntil(() => setup.Status != UniTaskStatus.Pending, 5));
        return SingletonObject<AssetBundleCatalogMgr>.Get();
    }

    /// <summary>
    /// Asserting completion within 30 first makes a stuck task fail the test instead of blocking on
    /// Result.
    /// </summary>
    static T Wait<T>(Task<T> task)
    {
        Assert.True(Player.RunUntil(() => task.IsCompleted, 30));
        return task.Result;
    }

    static string Text(AssetBundleFileInfo info, string asset)
    {
        return info.assetBundle.LoadAsset<TextAsset>(asset).text.Trim();
    }

    [Fact]
    public void CatalogComesFromTheCdnThenFromTheDiskCache()
    {
        TestPlayer.Setup();
        AssetBundleCatalogMgr catalog = Register();
        Assert.Equal(11, catalog.infoList.Count);
        // The downloaded catalog is cached under the name given in the CDN's MD5 file.
        Assert.True(File.Exists(TestPlayer.Cache + File.ReadAllText(CdnCatalogMd5)));
        Assert.False(catalog.IsRemoteCatalogChanged());
        Assert.True(AssetBundleCatalogMgr.IsNetConnected());

        // With the CDN catalog gone, the second launch still gets all 11 entries, which can only
        // come from the disk cache.
        File.Delete(CdnCatalog);
        TestPlayer.Restart();
        Assert.Equal(11, Register().infoList.Count);
    }

    [Fact]
    public void NewCatalogOnTheCdnIsSeenByBothChecks()
    {
        TestPlayer.Setup();
        AssetBundleCatalogMgr catalog = Register();
        // Any MD5 that differs from the current catalog's is reported as a new catalog, both by
        // the direct check and by the coroutine.
        File.WriteAllText(CdnCatalogMd5, "0123456789abcdef0123456789abcdef");
        Assert.True(catalog.IsRemoteCatalogChanged());
        catalog.StartCheckRemoteCatalogChanged();
        Assert.True(Player.RunUntil(() => catalog.isRemoteCatalogChanged, 5));

        // IsNetConnected turns false once the MD5 file can no longer be fetched.
        File.Delete(CdnCatalogMd5);
        Assert.False(AssetBundleCatalogMgr.IsNetConnected());
    }

    [Fact]
    public void CatalogComesFromThePackageWhenItMatchesTheCdn()
    {
        TestPlayer.Setup();
        string package = TestPlayer.Root + "/data/StreamingAssets/LocalAssets/";
        // Moving the catalog leaves none on the CDN, so all 11 entries must come from the package
        // copy, whose MD5 file matches.
        File.Move(CdnCatalog, package + "FileSystem.yxlr");
        File.Copy(CdnCatalogMd5, package + "FileSystemMd5.yxlr");
        Assert.Equal(11, Register().infoList.Count);
    }

    [Fact]
    public void CatalogWithAWrongMd5OrVersionIsRefused()
    {
        TestPlayer.Setup();
        byte[] bytes = File.ReadAllBytes(CdnCatalog);
        // Appending one byte makes the catalog's MD5 differ from the published one, so the catalog
        // is refused and nothing reaches the disk cache.
        File.WriteAllBytes(CdnCatalog, bytes.Append((byte)1).ToArray());
        Assert.Empty(Register().infoList);
        Assert.Empty(Directory.GetFiles(TestPlayer.Cache));

        // bytes still holds the unmodified file, because Append built a new array. Its first
        // decrypted byte is changed and the file is re-encrypted with a matching MD5, so the
        // refusal comes from the content rather than the MD5.
        AssetBundleCatalogMgr.DecryptFile(ref bytes);
        bytes[0] ^= 1;
        File.WriteAllBytes(CdnCatalog, bytes);
        AssetBundleCatalogMgr.EncryptFile(CdnCatalog);
        File.WriteAllText(CdnCatalogMd5, Util.CalcFileMd5(File.ReadAllBytes(CdnCatalog)));
        TestPlayer.Restart();
        Assert.Empty(Register().infoList);
    }

    [Fact]
    public void BundlesLoadWithDependenciesFromTheCdnTheDiskCacheAndThePackage()
    {
        TestPlayer.Setup();
        AssetBundleCatalogMgr catalog = Register();
        // Bundle names are found regardless of case: UI.assetbundle here and ui.assetbundle
        // further down reach the same entry.
        AssetBundleFileInfo ui = catalog.LoadAssetBundleSync("UI.assetbundle");
        Assert.Equal("UILoginWindow", ui.assetBundle.LoadAsset<GameObject>("UILoginWindow").name);
        Assert.Same(catalog.FindInfo("common.assetbundle"), ui.depList.Single());
        Assert.NotNull(ui.depList[0].assetBundle);
        Assert.True(File.Exists(TestPlayer.Cache + ui.md5));
        Assert.Equal("hello from the xor bundle", Text(Wait(catalog.LoadAssetBundleAsync("secret.assetbundle")), "secret"));
        Assert.Equal("hello from the offset bundle", Text(catalog.LoadAssetBundleSync("offset.assetbundle"), "offset"));
        // CDN bundles are cached under their MD5, while the package bundle loads from the package
        // and is not copied into the cache.
        Assert.Equal("hello from the package", Text(catalog.LoadAssetBundleSync("local.assetbundle"), "local"));
        Assert.False(File.Exists(TestPlayer.Cache + catalog.FindInfo("local.assetbundle").md5));

        // With every bundle gone from the CDN, ui after a restart can only come from the disk
        // cache filled above.
        foreach (string bundle in Directory.GetFiles(TestPlayer.Asset, "*.assetbundle"))
        {
            File.Delete(bundle);
        }
        TestPlayer.Restart();
        Assert.NotNull(Register().LoadAssetBundleSync("ui.assetbundle").assetBundle.LoadAsset<GameObject>("UILoginWindow"));
    }

    [Fact]
    public void MissingBundleFailsAfterItsRetriesAndReleaseUnusedKeepsWhatMainBundlesUse()
    {
        TestPlayer.Setup();
        AssetBundleCatalogMgr catalog = Register();
        Assert.Null(Wait(catalog.LoadAssetBundleAsync("missing.assetbundle")));
        // The failed entry's retry count is back at 0 afterwards.
        Assert.Equal(0, catalog.FindInfo("missing.assetbundle").retryCount);

        AssetBundleFileInfo ui = catalog.LoadAssetBundleSync("ui.assetbundle");
        AssetBundleFileInfo common = ui.depList[0];
        // ui and common were loaded before Clear and offset after it, so ReleaseUnused unloads
        // only the first two.
        catalog.Clear();
        AssetBundleFileInfo offset = catalog.LoadAssetBundleSync("offset.assetbundle");
        catalog.ReleaseUnused();
        Assert.Null(ui.assetBundle);
        Assert.Null(common.assetBundle);
        Assert.NotNull(offset.assetBundle);
    }

    [Fact]
    public void BundleThatDoesNotLoadFromTheDiskCacheFailsOnBothPaths()
    {
        TestPlayer.Setup();
        AssetBundleCatalogMgr catalog = Register();
        // A file that is not a bundle, stored under lua's MD5 name, makes both the catalog's async
        // path and AssetBundleMgr's sync path fail.
        File.WriteAllText(TestPlayer.Cache + catalog.FindInfo("lua.assetbundle").md5, "not a bundle");
        Assert.Null(Wait(catalog.LoadAssetBundleAsync("lua.assetbundle")));

        AssetBundleMainAssetLoader lua = AssetBundleMgr.Get().LoadAssetBundleSync("lua.assetbundle");
        Assert.Equal(EAssetBundleLoadStatus.Failed, lua.status);
        Assert.Null(lua.assetBundle);
    }

    [Fact]
    public void StreamMgrFindsAssetsByKeyInBundlesThenInResources()
    {
        TestPlayer.Setup();
        AssetBundleCatalogMgr catalog = Register();
        StreamMgr streams = StreamMgr.Get();
        Assert.Equal("hello from the common bundle", streams.GetAsset<TextAsset>("hello_txt").text.Trim());
        // logo_txt is in no bundle and is found in Resources.
        Assert.Equal("a text from Resources", streams.GetAsset<TextAsset>("logo_txt").text.Trim());
        Assert.Null(streams.TryGetAsset<TextAsset>("nothing_txt"));
        Assert.Equal("hello from the offset bundle", Wait(streams.GetAssetAsync<TextAsset>("offset_txt")).text.Trim());
        Assert.True(Wait(streams.IsAssetExistsAsync("local_txt")));
        Assert.False(Wait(streams.IsAssetExistsAsync("nothing_txt")));
        Assert.True(streams.ContainsKey("secret_txt"));
        Assert.Equal("print('hello from lua')", streams.GetLuaAsset("main").text.Trim());
        // The special stream name is an MD5 that ignores letter case: Icon gives the MD5 of icon.
        Assert.Equal(Util.MD5Service("icon"), streams.GetSpecialStreamName("Icon"));

        // Once every stream is unloaded, ReleaseUnused unloads the common bundle that the lookups
        // loaded.
        streams.UnloadAllStreams();
        streams.ReleaseUnused();
        Assert.Null(catalog.FindInfo("common.assetbundle").assetBundle);
    }

    [Fact]
    public void SceneByKeyLoadsItsBundlesThenTheScene()
    {
        TestPlayer.Setup();
        AssetBundleCatalogMgr catalog = Register();
        var sceneObject = new GameObject("in the old scene");
        AsyncSceneLoader loader = StreamMgr.Get().LoadSceneAsync("Battle_scene");
        Assert.True(Player.RunUntil(() => !loader.keepWaiting, 10));

        Assert.Equal("Battle", SceneManager.GetActiveScene().name);
        Assert.NotNull(catalog.FindInfo("common.assetbundle").assetBundle);
        // Loading the scene destroys objects of the old scene, while StreamMgr on the root
        // survives.
        Assert.True(sceneObject == null);
        Assert.NotNull(StreamMgr.Get());
    }

    [Fact]
    public void F12SavesTheKeysLoadedWhileRecording()
    {
        TestPlayer.Setup();
        Register();
        StreamMgr streams = StreamMgr.Get();
        // The F12 save writes a file named .txt in this folder, so the folder must exist first.
        string list = TestPlayer.Root + "/data/Bundles/script/bundles/room_assets_list/.txt";
        Directory.CreateDirectory(Path.GetDirectoryName(list));
        streams.assetRecorder = new AssetRecordList();
        streams.GetAsset<TextAsset>("hello_txt");
        streams.GetAsset<TextAsset>("hello_txt");
        Wait(streams.GetAssetAsync<TextAsset>("offset_txt"));
        streams.TryGetAsset<TextAsset>("nothing_txt");
        Player.TypeLine("F12");

        Assert.True(Player.RunUntil(() => File.Exists(list), 2));
        // The list holds each key once, only keys that were found, in the order they were first
        // loaded; the key is the part of each line before any |.
        Assert.Equal(new[] { "hello_txt", "offset_txt" }, File.ReadAllLines(list).Select(l => l.Split('|')[0]));
    }

    [Fact]
    public void PackagingHelpersRoundTrip()
    {
        TestPlayer.Setup();
        byte[] data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("LZMA round trip ", 500)));
        string file = TestPlayer.Root + "/file.bin";
        File.WriteAllBytes(file, data);
        // Both the file overload and the stream overload are checked; 8000 bytes of a repeated
        // phrase must shrink below 800.
        Init.CompressFileLZMA(file, file + ".lzma");
        Init.CompressFileLZMA(new MemoryStream(data), file + ".stream.lzma");
        Assert.True(new FileInfo(file + ".lzma").Length < data.Length / 10);
        Assert.True(Init.DecompressFileLZMA(file + ".lzma", file + ".out"));
        Assert.True(Init.DecompressFileLZMA(file + ".stream.lzma", file + ".stream.out"));
        Assert.Equal(data, File.ReadAllBytes(file + ".out"));
        Assert.Equal(data, File.ReadAllBytes(file + ".stream.out"));
        // Decompressing a missing file returns false.
        Assert.False(Init.DecompressFileLZMA(file + ".missing", file + ".none"));

        // EncryptFile rewrites the file in place, and DecryptFile restores the bytes in memory.
        AssetBundleCatalogMgr.EncryptFile(file);
        byte[] bytes = File.ReadAllBytes(file);
        Assert.NotEqual(data, bytes);
        AssetBundleCatalogMgr.DecryptFile(ref bytes);
        Assert.Equal(data, bytes);
    }

    /// <summary>
    /// A cache file counts only when it exists and its content hashes to its MD5 name.
    /// </summary>
    static bool OnDisk(AssetBundleCatalogMgr catalog, string bundle)
    {
        string path = TestPlayer.Cache + catalog.FindInfo(bundle).md5;
        return File.Exists(path) && Util.GetFileMd5FromStream(path) == catalog.FindInfo(bundle).md5;
    }

    [Fact]
    public void AssetBundleMgrLoadsThroughTheCacheAndTheDownloadThreads()
    {
        TestPlayer.Setup();
        Register();
        AssetBundleMgr bundles = AssetBundleMgr.Get();
        AssetBundleMainAssetLoader lua = bundles.LoadAssetBundleSync("lua.assetbundle");
        Assert.Equal(EAssetBundleLoadStatus.Success, lua.status);
        Assert.Equal("print('hello from lua')", lua.assetBundle.LoadAsset<TextAsset>("main").text.Trim());
        Assert.Equal("hello from the package", bundles.LoadAssetBundleSync("local.assetbundle").assetBundle.LoadAsset<TextAsset>("local").text.Trim());

        string ui = Directory.GetFiles(TestPlayer.Asset, "ui_md5_*").Single();
        // Moving the ui bundle away makes its download fail, so the loader retries; the retry
        // shows as "retry 1:" in the output.
        File.Move(ui, ui + ".moved");
        AssetBundleMainAssetLoader window = bundles.LoadAssetBundleAsync("ui.assetbundle");
        AssetBundleMainAssetLoader scene = bundles.LoadSceneAssetBundleAsync("scenes.assetbundle");
        Assert.True(window.keepWaiting);
        Assert.True(Player.RunUntil(() => TestPlayer.Output.Contains("retry 1:"), 5));
        // A second request for a bundle that is still loading returns the same loader.
        Assert.Same(window, bundles.LoadAssetBundleAsync("ui.assetbundle"));
        Assert.True(window.keepWaiting);
        File.Move(ui + ".moved", ui);
        Assert.True(Player.RunUntil(() => window.status == EAssetBundleLoadStatus.Success && scene.status == EAssetBundleLoadStatus.Success, 10));
        Assert.NotNull(window.assetBundle.LoadAsset<GameObject>("UILoginWindow"));
        // Between them, the two loaders loaded the three bundles named, each counted once.
        Assert.Equal(new[] { "common.assetbundle", "scenes.assetbundle", "ui.assetbundle" }, window.loadedDepAB.Concat(scene.loadedDepAB).Distinct().OrderBy(n => n));

        // After Clear and ReleaseUnused, the ui and lua bundles are unloaded while the scene
        // bundle and its first dependency stay loaded.
        bundles.Clear();
        bundles.ReleaseUnused();
        AssetBundleCacheMgr cache = SingletonObject<AssetBundleCacheMgr>.Get();
        Assert.Null(cache.GetLoadedAssetBundle(window.fileInfo.md5));
        Assert.Null(cache.GetLoadedAssetBundle(lua.fileInfo.md5));
        Assert.NotNull(cache.GetLoadedAssetBundle(scene.fileInfo.md5));
        Assert.NotNull(cache.GetLoadedAssetBundle(scene.fileInfo.depList[0].md5));
    }

    [Fact]
    public void DownloadGroupsSplitTheirBytesAcrossTheirFilesAndAreDroppedAtTheRetryLimit()
    {
        TestPlayer.Setup();
        AssetBundleCatalogMgr catalog = Register();
        AssetBundleFileInfo common = catalog.FindInfo("common.assetbundle");
        AssetBundleFileInfo ui = catalog.FindInfo("ui.assetbundle");
        // One group URL serves common's bytes, then ui's, then one extra byte; the group splits
        // them across its files in the order they were added.
        File.WriteAllBytes(TestPlayer.Asset + "netfs.yxlr", File.ReadAllBytes(TestPlayer.Asset + common.fileNameWithMd5)
            .Concat(File.ReadAllBytes(TestPlayer.Asset + ui.fileNameWithMd5)).Append((byte)0).ToArray());
        var group = new ThreadFileGroupInfo { url = TestPlayer.Asset + "netfs.yxlr" };
        group.AddFile(common, null);
        group.AddFile(ui, null);
        AssetBundleMainAssetLoader missing = AssetBundleMgr.Get().LoadAssetBundleAsync("missing.assetbundle");
        // This group starts at retry count 10 and is dropped, so lua never reaches the disk and
        // the loader waiting on the missing bundle ends Failed.
        var spent = new ThreadFileGroupInfo { url = TestPlayer.Asset + catalog.FindInfo("lua.assetbundle").fileNameWithMd5, curRetryCount = 10 };
        spent.AddFile(catalog.FindInfo("lua.assetbundle"), null);
        spent.AddFile(catalog.FindInfo("missing.assetbundle"), SingletonObject<AssetBundleCacheMgr>.Get());
        AssetBundleDownloadThreadMgr.Get().Retry(spent);
        AssetBundleDownloadThreadMgr.Get().Retry(group);

        Assert.True(Player.RunUntil(() => OnDisk(catalog, "common.assetbundle") && OnDisk(catalog, "ui.assetbundle"), 10));
        Assert.False(OnDisk(catalog, "lua.assetbundle"));
        Assert.Equal(EAssetBundleLoadStatus.Failed, missing.status);
    }

    [Fact]
    public void BackgroundDownloadFetchesBundlesNotOnDiskButIconsAndWrongMd5s()
    {
        TestPlayer.Setup();
        AssetBundleCatalogMgr catalog = Register();
        catalog.CollectUnloadedFiles();
        // Nine files are counted. Six end up on disk with a matching MD5, and the icon and corrupt
        // bundles are still absent from the cache after half a second more.
        Assert.Equal(9, catalog.GetUnloadedFileCount());
        string[] fetched = { "lua.assetbundle", "common.assetbundle", "ui.assetbundle", "scenes.assetbundle", "secret.assetbundle", "offset.assetbundle" };
        Assert.True(Player.RunUntil(() => catalog.GetUnloadedFileCount() == 0 && fetched.All(b => OnDisk(catalog, b)), 10));
        Player.Run(0.5f);
        Assert.False(File.Exists(TestPlayer.Cache + catalog.FindInfo("icon.assetbundle").md5));
        Assert.False(File.Exists(TestPlayer.Cache + catalog.FindInfo("corrupt.assetbundle").md5));
    }

    [Fact]
    public void PrefabPoolReusesDestroyedInstancesAndDestroysUncachedOnesAtLateUpdate()
    {
        TestPlayer.Setup();
        Register();
        PrefabCacheManager pool = PrefabCacheManager.Get();
        GameObject prefab = StreamMgr.Get().GetAsset<GameObject>("UILoginWindow_prefab");
        var parent = new GameObject("parent");
        GameObject first = pool.Instantiate(prefab, parent.transform);
        Assert.Same(parent.transform, first.transform.parent);
        pool.DestroyObject(first);
        // A pooled instance is deactivated rather than destroyed; after a frame, Instantiate
        // reparents and reactivates it.
        Assert.False(first.activeSelf);
        Player.Frame();
        Assert.Same(first, pool.Instantiate(prefab, parent.transform));
        Assert.True(first.activeSelf);
        // While the pooled instance is in use, a further Instantiate makes a new one.
        Assert.NotSame(first, pool.Instantiate(prefab, parent.transform));

        // a pooled instance inside one that is destroyed goes back to its own pool
        var icon = new GameObject("icon");
        GameObject child = pool.Instantiate(icon, first.transform);
        pool.DestroyObject(first);
        Player.Frame();
        Assert.Same(child, pool.Instantiate(icon, parent.transform));
        Assert.Same(parent.transform, child.transform.parent);

        GameObject shot = pool.Instantiate(new GameObject("bullet") { tag = "Uncache" }, null);
        pool.DestroyObject(shot);
        // An Uncache instance still exists after DestroyObject and is gone only after the next
        // frame.
        Assert.False(shot == null);
        Player.Frame();
        Assert.True(shot == null);
    }
}
