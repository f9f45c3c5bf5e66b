using System.IO;
using ALVELIA;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Xunit;

// the engine stand-in under the first commit's own classes: awaited web requests, busy-waits and the player loop
public class EngineTests
{
    [Theory]
    [InlineData("1.0.0", "1.0.0", VersionMgr.EUpdateType.None)]
    [InlineData("1.0.9", "1.0.10", VersionMgr.EUpdateType.Big)]
    [InlineData("2.0.0", "1.9.9", VersionMgr.EUpdateType.None)]
    public void VersionCheckComparesNumbersFromTheLeft(string local, string net, VersionMgr.EUpdateType expected)
    {
        TestPlayer.Setup(local);
        // The written version ends in a newline, which must not end up in netVersion.
        File.WriteAllText(TestPlayer.Cdn + "debug/pc/debugversion.yxlr", net + "\n");
        new GameObject("root").RegisterSingleton<VersionMgr>();
        VersionMgr versionMgr = SingletonObject<VersionMgr>.Get();
        UniTask check = versionMgr.CheckClientVersion();

        // RunUntil gives false if the task is still pending when its limit of 5 runs out.
        Assert.True(Player.RunUntil(() => check.Status != UniTaskStatus.Pending, 5));

        Assert.Equal(UniTaskStatus.Succeeded, check.Status);
        Assert.Equal(net, versionMgr.netVersion);
        Assert.Equal(expected, versionMgr.updateType);
    }

    [Fact]
    public void MissingVersionFileThrowsOutOfTheAwait()
    {
        TestPlayer.Setup();
        File.Delete(TestPlayer.Cdn + "debug/pc/debugversion.yxlr");
        new GameObject("root").RegisterSingleton<VersionMgr>();
        UniTask check = SingletonObject<VersionMgr>.Get().CheckClientVersion();

        Assert.True(Player.RunUntil(() => check.Status != UniTaskStatus.Pending, 5));
        Assert.Equal(UniTaskStatus.Faulted, check.Status);
        Assert.Throws<UnityWebRequestException>(() => check.GetAwaiter().GetResult());
    }

    [Fact]
    public void SyncHttpReadsWhileTheMainThreadWaits()
    {
        TestPlayer.Setup();

        Assert.Equal("bydr", AssetBundleCatalogMgr.SyncHttpText(TestPlayer.Asset + "debug_1.0.0.gamename?t=1", null));
        // A missing file reads as an empty string rather than an exception.
        Assert.Equal("", AssetBundleCatalogMgr.SyncHttpText(TestPlayer.Asset + "missing", null));
        Assert.Null(AssetBundleCatalogMgr.SyncHttp(TestPlayer.Asset + "debug_1.0.0.gamename", "0123"));
    }
}
