using System;
using System.IO;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.LowLevel;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// One player folder for the whole run (AppSetting keeps the CDN it read first): the examples' player
// data with Resources/cdn.txt pointing at a file:// copy of the sample CDN (stubs/cdn). Setup lays both anew;
// Restart keeps them.
static class TestPlayer
{
    /// <summary>
    /// The process id keeps separate test processes apart. Backslashes become '/' so paths joined
    /// with "/" stay uniform.
    /// </summary>
    public static readonly string Root = (Path.GetTempPath() + "bydr-tests-" + Environment.ProcessId).Replace('\\', '/');
    public static readonly string Cdn = Root + "/cdn/";
    public static readonly string Asset = Cdn + "bydr/pc/asset/";
    /// <summary>
    /// This is relative ":/bydr/" resolved under Root, as the OpenProcess output shows.
    /// </summary>
    public static readonly string Install = Root + "/:/bydr/";
    public static readonly string Cache = Root + "/persistent/___Cache/";
    static StringWriter sOutput = new StringWriter();

    public static string Output
    {
        get { return sOutput.ToString(); }
    }

    public static void Setup(string version = "1.0.0")
    {
        // Leave Root first, since the last Setup made it the working directory, and then it can be
        // deleted.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        if (Directory.Exists(Root))
        {
            Directory.Delete(Root, true);
        }
        Copy(AppContext.BaseDirectory + "Data", Root + "/data");
        Copy(AppContext.BaseDirectory + "cdn", Root + "/cdn");
        File.WriteAllText(Root + "/data/Resources/cdn.txt", "file://" + Cdn);
        // From here on, relative paths the player uses land under Root.
        Directory.SetCurrentDirectory(Root);
        Restart(version);
    }

    // the player started again on the same folder
    public static void Restart(string version = "1.0.0")
    {
        // A new writer per run, so Output holds only this run's text.
        sOutput = new StringWriter();
        Console.SetOut(sOutput);
        Console.SetError(sOutput);
        Player.Setup(Root + "/data", Root + "/persistent", version);
        // UniTask's runners anew: what the last run left waiting does not run in this one
        PlayerLoopSystem loop = PlayerLoop.GetDefaultPlayerLoop();
        PlayerLoopHelper.Initialize(ref loop);
    }

    static void Copy(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // Keeps each file's relative layout under the target.
            string dest = to + "/" + Path.GetRelativePath(from, file);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(file, dest);
        }
    }
}
