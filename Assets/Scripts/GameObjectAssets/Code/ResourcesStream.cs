/*
 * Resolves asset keys through the bundle_assets table in Resources and loads each asset with
 * Resources.Load from its bundle folder plus its asset name. An entry
 * hero|hero_model|prefab|root/chars becomes the path chars/hero_model after RemoveRootDir, and the
 * ext field plays no part. An unknown key gives default.
 */
using UnityEngine;

namespace ALVELIA
{
    public class ResourcesStream : BaseStream
    {
        public override T GetAsset<T>(string key)
        {
            var streamName = mBundleAssets.GetStreamName(key);
            if (streamName != null)
            {
                return Resources.Load<T>(streamName.bundleName + "/" + streamName.name);
            }

            return default;
        }

        public override void LoadBundleAssets()
        {
            base.LoadBundleAssets();
            
            mBundleAssets = new BundleAssets();
            var asset = Resources.Load<TextAsset>("bundle_assets");

            if (asset != null)
            {
                mBundleAssets.Load(asset);
                mBundleAssets.RemoveRootDir();
            }
        }
    }
}
