/*
 * Maps asset keys to where each asset lives, read from text lines of the form key|name|ext|bundle.
 * BundleAssets stores one BundleAssetInfo per key. The two Remove methods rewrite the bundle names
 * of the stored entries in place, so any caller holding a result of GetStreamName sees the change.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ALVELIA
{
    public class BundleAssetInfo
    {
        public string key;
        public string name;
        public string ext;
        public string bundleName;
    }

    public class BundleAssets
    {
        public void AddKey(string key, string name, string ext, string streamName)
        {
            BundleAssetInfo v = new BundleAssetInfo();
            v.key = key;
            v.name = name;
            v.ext = ext;
            v.bundleName = streamName;
            // A repeated key replaces the earlier entry, so the last line for a key wins.
            mAssetsDic[key] = v;
        }

        public BundleAssetInfo GetStreamName(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            BundleAssetInfo v;
            if (mAssetsDic.TryGetValue(key, out v))
            {
                return v;
            }
            return null;
        }

        public void Load(TextAsset textBundleAssets)
        {
            if (textBundleAssets != null)
            {
                string[] lines = textBundleAssets.text.Split('\n');

                if (lines != null)
                {
                    foreach (var line in lines)
                    {
                        string[] p = line.Trim().Split('|');
                        // Lines with any other field count, blank lines included, are skipped.
                        if (p.Length == 4)
                        {
                            AddKey(p[0], p[1], p[2], p[3]);
                        }
                    }
                }
            }
        }

        public void RemoveRootDir()
        {
            foreach (var kvp in mAssetsDic)
            {
                var v = kvp.Value;
                // Drops everything up to and including the first slash, so root/ui/main becomes
                // ui/main. A name without a slash stays the same, because IndexOf returns -1 and
                // the substring starts at 0.
                v.bundleName = v.bundleName.Substring(v.bundleName.IndexOf('/') + 1);
            }
        }

        public void RemoveAtFlag()
        {
            foreach (var kvp in mAssetsDic)
            {
                var v = kvp.Value;
                v.bundleName = v.bundleName.Replace("@", "");
            }
        }

        Dictionary<string, BundleAssetInfo> mAssetsDic = new Dictionary<string, BundleAssetInfo>();
    }
}
