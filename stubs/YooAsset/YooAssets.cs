// Stand-in for the YooAsset package (not served by a registry here): only what ET.YooAssetHelper calls.
// A package's assets are the files under <streamingAssetsPath>/yoo/<package>/, found by name without extension.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Object = UnityEngine.Object;

namespace YooAsset
{
    /// <summary>
    /// Setup runs Initialize, CreatePackage, then InitializeAsync, which here completes at once,
    /// ignores its parameters and succeeds only if the package folder exists.
    /// </summary>
    public static class YooAssets
    {
        static bool sInitialized;
        static ResourcePackage sDefaultPackage;

        public static void Initialize()
        {
            sInitialized = true;
        }

        public static ResourcePackage CreatePackage(string packageName)
        {
            if (!sInitialized)
            {
                throw new Exception("YooAssets is not initialized");
            }
            return new ResourcePackage(packageName);
        }

        public static void SetDefaultPackage(ResourcePackage package)
        {
            sDefaultPackage = package;
        }

        public static AssetHandle LoadAssetSync<T>(string location) where T : Object
        {
            return sDefaultPackage.LoadAssetSync<T>(location);
        }
    }

    public enum EOperationStatus
    {
        None,
        Processing,
        Succeed,
        Failed,
    }

    public class InitializeParameters
    {
    }

    public class OfflinePlayModeParameters : InitializeParameters
    {
    }

    public class InitializationOperation
    {
        public EOperationStatus Status { get; internal set; }
        public string Error { get; internal set; }

        public Task Task
        {
            get { return Task.CompletedTask; }
        }
    }

    public class AssetHandle
    {
        public Object AssetObject { get; internal set; }
    }

    public class ResourcePackage
    {
        bool mInitialized;

        internal ResourcePackage(string packageName)
        {
            PackageName = packageName;
        }

        public string PackageName { get; }

        string Root
        {
            get { return Application.streamingAssetsPath + "/yoo/" + PackageName; }
        }

        public InitializationOperation InitializeAsync(InitializeParameters parameters)
        {
            mInitialized = Directory.Exists(Root);
            return new InitializationOperation
            {
                Status = mInitialized ? EOperationStatus.Succeed : EOperationStatus.Failed,
                Error = mInitialized ? null : "no package files in " + Root,
            };
        }

        public AssetHandle LoadAssetSync<T>(string location) where T : Object
        {
            if (!mInitialized)
            {
                throw new Exception("Package " + PackageName + " is not initialized");
            }
            var handle = new AssetHandle();
            foreach (string file in Directory.GetFiles(Root, "*", SearchOption.AllDirectories))
            {
                // Unlike YooAsset, which loads any asset type, only TextAsset is made here; other
                // types leave AssetObject null, and the last same-named file wins.
                if (Path.GetFileNameWithoutExtension(file) == location && typeof(T).IsAssignableFrom(typeof(TextAsset)))
                {
                    handle.AssetObject = new TextAsset(File.ReadAllText(file)) { name = location };
                }
            }
            return handle;
        }
    }
}
