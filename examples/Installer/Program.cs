using System;
using System.IO;
using UnityEngine;

// The host's part for the installer: the player folder and settings, the scene, then frames until Application.Quit.
// The player folder is this program's own folder: player data in Data/, persistent data in persistent/, and the
// install below it. Lines on standard input click the buttons. Argument: the player's version (default 1.0.0).
public static class Program
{
    public static int Main(string[] args)
    {
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Player.Setup("Data", "persistent", args.Length > 0 ? args[0] : "1.0.0");
        Player.ReadStandardInput();
        InstallerScene.Build();
        Player.Run(float.PositiveInfinity);
        return Player.exitCode;
    }
}
