/*
 * Runs the whole installer scene against the CDN copy and reads what it did from the console
 * output that TestPlayer captures: dialog texts, launched processes and opened URLs. Buttons are
 * pressed by typing their names through Player.TypeLine. Restart reruns the scene on the same
 * folders to check what a second start downloads. Failure cases move or break a CDN file, wait for
 * the error dialog, put the file back, and check that Retry completes the install.
 */
using System.IO;
using System.Linq;
using ALVELIA;
using UnityEngine;
using Xunit;

// the installer, each case run as the installer example starts it, on a file:// copy of the sample CDN
public class InstallerTests
{
    /// <summary>
    /// Loads the file list from the CDN copy to learn which files and md5s a finished install must
    /// hold.
    /// </summary>
    static TConfigList<StandalonePkgInfo> FileList()
    {
        var list = new TConfigList<StandalonePkgInfo>();
        list.LoadContent("yxlr", File.ReadAllText(TestPlayer.Asset + "bydr_1.0.0.yxlr"));
        return list;
    }

    static void AssertInstalled()
    {
        // Every listed file must match its md5, and the download cache must be left empty.
        foreach (StandalonePkgInfo info in FileList().values)
        {
            Assert.Equal(info.md5, Util.GetFileMd5FromStream(TestPlayer.Install + info.localFilePath));
        }
        Assert.Empty(Directory.GetFiles(TestPlayer.Cache));
    }

    static void ClickWhenShown(string text, string button = "btnConfirm")
    {
        // If the text does not show within the limit of 10, the test fails with the whole output
        // as its message.
        Assert.True(Player.RunUntil(() => TestPlayer.Output.Contains(text), 10), TestPlayer.Output);
        Player.TypeLine(button);
    }

    [Fact]
    public void InstallsLaunchesAndQuitsThenDownloadsOnlyWhatChanged()
    {
        TestPlayer.Setup();
        InstallerScene.Build();
        Assert.True(Player.Run(20), TestPlayer.Output);
        AssertInstalled();
        Assert.Contains("[txtVersion] 1.0.0", TestPlayer.Output);
        Assert.Contains("OpenProcess::/bydr/bydr.exe", TestPlayer.Output);

        // up to date: nothing is asked of the CDN but the lists
        StandalonePkgInfo exe = FileList().values.Find(i => i.localFilePath == "bydr.exe");
        // With every archive hidden, a second start can succeed only if it fetches nothing but the
        // lists.
        foreach (string lzma in Directory.GetFiles(TestPlayer.Asset, "*.lzma"))
        {
            File.Move(lzma, lzma + ".moved");
        }
        TestPlayer.Restart();
        InstallerScene.Build();
        Assert.True(Player.Run(20), TestPlayer.Output);
        AssertInstalled();

        // a changed installed file is downloaded again
        File.WriteAllText(TestPlayer.Install + "bydr.exe", "changed");
        // Only the exe's archive is put back, so the third start can succeed only by downloading
        // that one file.
        File.Move(TestPlayer.Asset + exe.md5 + ".lzma.moved", TestPlayer.Asset + exe.md5 + ".lzma");
        TestPlayer.Restart();
        InstallerScene.Build();
        Assert.True(Player.Run(20), TestPlayer.Output);
        AssertInstalled();
    }

    [Fact]
    public void NewerClientOnTheCdnShowsTheUpdateDialogWhichOpensTheWebPage()
    {
        TestPlayer.Setup("0.9.0");
        InstallerScene.Build();
        ClickWhenShown("[txtContent] 发现新版本，请前往更新");
        // Confirming the dialog opens the setup page, and nothing is installed.
        Assert.True(Player.RunUntil(() => TestPlayer.Output.Contains("[OpenURL] http://127.0.0.1:8000/bydr/pc/BYDR_Setup.exe?t="), 2));
        Assert.False(Directory.Exists(TestPlayer.Install));
    }

    [Fact]
    public void CloseAsksThenQuits()
    {
        TestPlayer.Setup();
        InstallerScene.Build();
        Player.Frame();
        Player.TypeLine("btnClose");
        ClickWhenShown("[txtContent] 确认退出游戏");
        Player.Frame();
        Assert.True(Player.quitRequested);
        Assert.False(Directory.Exists(TestPlayer.Install));
    }

    [Fact]
    public void FailedVersionCheckOffersRetryWhichChecksAgain()
    {
        TestPlayer.Setup();
        string version = TestPlayer.Cdn + "debug/pc/debugversion.yxlr";
        // Hiding the version file makes the check fail; it is restored before Retry is pressed, so
        // the retry can go on to a full install.
        File.Move(version, version + ".moved");
        InstallerScene.Build();
        ClickWhenShown("[txtContent] 检查更新失败,请重试");
        File.Move(version + ".moved", version);
        Assert.True(Player.Run(20), TestPlayer.Output);
        AssertInstalled();
    }

    // a file that fails to download fails the install, but not the other files' downloads
    [Theory]
    [InlineData("bydr_1.0.0.yxlr", "文件列表下载失败，请检查网络，并重启游戏", 0)]
    [InlineData("68a4800f10d24b71f8249da8aa8519a1.lzma", "游戏文件下载失败，请检查网络，并重启游戏", 2)]
    public void FailedFileListOrDownloadShowsTheErrorAndRetryInstallsAgain(string cdnFile, string message, int installed)
    {
        TestPlayer.Setup();
        // With the file list gone, nothing installs; with one archive gone, the rest still
        // download, here 2 files.
        File.Move(TestPlayer.Asset + cdnFile, TestPlayer.Root + "/moved");
        InstallerScene.Build();
        ClickWhenShown("[txtContent] " + message);
        File.Move(TestPlayer.Root + "/moved", TestPlayer.Asset + cdnFile);
        Assert.Equal(installed, FileList().values.Count(i => File.Exists(TestPlayer.Install + i.localFilePath)));
        Assert.True(Player.Run(20), TestPlayer.Output);
        AssertInstalled();
    }

    [Fact]
    public void FailedDecompressShowsTheErrorAndRetryRunsTheInstallAgain()
    {
        TestPlayer.Setup();
        // Overwrites one archive with bytes that the test expects to fail decompression.
        File.WriteAllBytes(TestPlayer.Asset + "35decedf72a33fd181803fd6bb8739b3.lzma", new byte[] { 0xff, 0, 0, 0, 0, 44, 0, 0, 0, 0, 0, 0, 0, 1, 2 });
        InstallerScene.Build();
        ClickWhenShown("[txtContent] 文件解压失败，请检查网络，并重启游戏");
        // Counts the checking messages so far, so that a later extra one shows Retry restarted the
        // install.
        int checks = TestPlayer.Output.Split("正在检测游戏资源").Length;
        Assert.True(Player.RunUntil(() => TestPlayer.Output.Split("正在检测游戏资源").Length > checks, 5));
    }

    // a file that cannot be written into the install folder, from the CDN's files or from the game package, fails
    // the install and keeps the package
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FailedCopyIntoTheInstallFolderShowsTheErrorAndRetryInstallsAgain(bool fromPackage)
    {
        TestPlayer.Setup();
        string package = TestPlayer.Root + "/data/StreamingAssets/yxlr2/";
        if (fromPackage)
        {
            Directory.CreateDirectory(package);
            File.WriteAllText(package + "bydr.exe", "old");
            Directory.CreateSymbolicLink(TestPlayer.Root + "/data/streamingassets", "StreamingAssets");
        }
        // A folder named bydr.exe in the install folder blocks writing that file.
        Directory.CreateDirectory(TestPlayer.Install + "bydr.exe");
        InstallerScene.Build();
        ClickWhenShown("[txtContent] 游戏安装失败，请重启游戏");
        // The package file stays only when it was laid out, and the game is not launched.
        Assert.Equal(fromPackage, File.Exists(package + "bydr.exe"));
        Assert.DoesNotContain("OpenProcess", TestPlayer.Output);

        Directory.Delete(TestPlayer.Install + "bydr.exe");
        Assert.True(Player.Run(20), TestPlayer.Output);
        AssertInstalled();
    }

    // a game package in StreamingAssets/yxlr2 is moved into the install folder, then updated from the CDN.
    // CopyGame lowercases its paths as Windows allows: here the lowercase folder is a link to StreamingAssets
    [Fact]
    public void GamePackageInStreamingAssetsIsCopiedThenUpdated()
    {
        TestPlayer.Setup();
        string package = TestPlayer.Root + "/data/StreamingAssets/yxlr2/";
        Directory.CreateDirectory(package);
        File.WriteAllText(package + "bydr.exe", "old");
        File.WriteAllText(package + "readme.txt", "from the package");
        Directory.CreateSymbolicLink(TestPlayer.Root + "/data/streamingassets", "StreamingAssets");
        InstallerScene.Build();
        Assert.True(Player.Run(20), TestPlayer.Output);

        AssertInstalled();
        // The package-only file keeps its content, and the package folder is gone once the install
        // is done.
        Assert.Equal("from the package", File.ReadAllText(TestPlayer.Install + "readme.txt"));
        Assert.False(Directory.Exists(package));
    }
}
