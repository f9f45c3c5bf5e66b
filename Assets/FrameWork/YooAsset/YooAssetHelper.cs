/*
 * Sets up YooAsset once, with a single package in offline mode, and then loads assets from it
 * synchronously. YooAssetInitializeAsync must have finished before LoadAssetByPath is used.
 */
using System;
using Cysharp.Threading.Tasks;
using YooAsset;
using Object = UnityEngine.Object;

namespace ET
{
    public static class YooAssetHelper
    {
        const string cPackageName = "DefaultPackage";

        static ResourcePackage mPackage;
        static bool mInitialized;

        // once: the default package, offline mode (its files are in StreamingAssets)
        public static async UniTask YooAssetInitializeAsync()
        {
            if (mInitialized)
            {
                return;
            }
            // After a failed initialization the package already exists, so a later call reuses it
            // and only retries InitializeAsync; mInitialized stays false until one attempt
            // succeeds.
            if (mPackage == null)
            {
                YooAssets.Initialize();
                mPackage = YooAssets.CreatePackage(cPackageName);
                YooAssets.SetDefaultPackage(mPackage);
            }
            InitializationOperation operation = mPackage.InitializeAsync(new OfflinePlayModeParameters());
            await operation.Task;
            if (operation.Status != EOperationStatus.Succeed)
            {
                throw new Exception("YooAsset initialize failed: " + operation.Error);
            }
            mInitialized = true;
        }

        /// <summary>
        /// The handle is returned with the asset so the caller can release it later; the asset is
        /// null when the loaded object is not a T.
        /// </summary>
        public static (AssetHandle, T) LoadAssetByPath<T>(string location) where T : Object
        {
            AssetHandle handle = YooAssets.LoadAssetSync<T>(location);
            return (handle, handle.AssetObject as T);
        }
    }
}
