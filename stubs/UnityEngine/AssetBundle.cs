// Engine stand-in for AssetBundle and SceneManager. A bundle in the stand-in's format is a zip archive whose
// entries are its assets: *.prefab loads as a plain GameObject, *.unity is a scene, anything else a TextAsset.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        internal static readonly List<AssetBundle> sLoaded = new List<AssetBundle>();

        readonly Dictionary<string, byte[]> mEntries = new Dictionary<string, byte[]>();
        readonly Dictionary<string, Object> mAssets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            return LoadFromFile(path, 0, 0);
        }

        /// <summary>
        /// The crc argument is ignored in this stub, while Unity checks a non-zero crc against the
        /// bundle's contents and fails the load on a mismatch.
        /// </summary>
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            using (var file = File.OpenRead(path))
            {
                file.Position = (long)offset;
                return Open(file, path);
            }
        }

        public static AssetBundle LoadFromStream(Stream stream)
        {
            return Open(stream, stream is FileStream f ? f.Name : "stream");
        }

        static AssetBundle Open(Stream stream, string source)
        {
            // read through Read(byte[], ...) so that a decrypting stream sees every byte
            var copy = new MemoryStream();
            var buffer = new byte[81920];
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                copy.Write(buffer, 0, n);
            }
            copy.Position = 0;
            var bundle = new AssetBundle();
            try
            {
                using (var zip = new ZipArchive(copy, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        var bytes = new MemoryStream();
                        using (Stream s = entry.Open())
                        {
                            s.CopyTo(bytes);
                        }
                        bundle.mEntries[entry.FullName] = bytes.ToArray();
                    }
                }
            }
            catch (InvalidDataException)
            {
                Debug.LogError("Failed to read data for the AssetBundle '" + source + "'.");
                return null;
            }
            if (sLoaded.Any(b => b.mEntries.Keys.SequenceEqual(bundle.mEntries.Keys)))
            {
                Debug.LogError("The AssetBundle '" + source + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            bundle.name = Path.GetFileName(source);
            sLoaded.Add(bundle);
            return bundle;
        }

        // an asset is named by its entry path, its file name, or either without extension
        string Find(string assetName)
        {
            return mEntries.Keys.FirstOrDefault(k => new[] { k, Path.GetFileName(k), Path.GetFileNameWithoutExtension(k), Path.ChangeExtension(k, null) }
                .Contains(assetName, System.StringComparer.OrdinalIgnoreCase));
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            string entry = Find(name);
            if (entry == null)
            {
                return null;
            }
            if (!mAssets.TryGetValue(entry, out Object asset))
            {
                asset = TextAsset.Load(entry, mEntries[entry]);
                mAssets[entry] = asset;
            }
            return asset as T;
        }

        internal bool HasScene(string sceneName)
        {
            string entry = Find(sceneName);
            return entry != null && entry.EndsWith(".unity", System.StringComparison.OrdinalIgnoreCase);
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            sLoaded.Remove(this);
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in mAssets.Values)
                {
                    asset.mDestroyed = true;
                }
            }
            mDestroyed = true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    // a scene held by a loaded bundle loads as an empty scene: Single mode replaces the roots not kept by DontDestroyOnLoad
    public static class SceneManager
    {
        static Scene sActive = new Scene { name = "" };

        public static Scene GetActiveScene()
        {
            return sActive;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            return LoadSceneAsync(sceneName, LoadSceneMode.Single);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!AssetBundle.sLoaded.Any(b => b.HasScene(sceneName)))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            return new AsyncOperation(() =>
            {
                // Additive mode changes nothing in this stub and leaves the active scene as it
                // was, whereas Unity adds the scene's objects next to the scenes already open.
                if (mode == LoadSceneMode.Single)
                {
                    Player.UnloadScene();
                    sActive = new Scene { name = Path.GetFileNameWithoutExtension(sceneName) };
                }
            });
        }
    }
}
