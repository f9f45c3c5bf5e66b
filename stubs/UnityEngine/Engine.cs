// Engine stand-in for Unity's static services and small types: Application, Screen, Time, Debug, Resources,
// TextAsset, PlayerPrefs, Input, Mathf, Hash128, yield instructions, AsyncOperation and attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13,
    }

    public static class Application
    {
        public static string dataPath { get; private set; } = Path.GetFullPath("Data");
        public static string persistentDataPath { get; private set; } = Path.GetFullPath("Data/persistent");
        public static string version { get; private set; } = "1.0.0";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static bool isPlaying
        {
            get { return true; }
        }

        public static string streamingAssetsPath
        {
            get { return dataPath + "/StreamingAssets"; }
        }

        public static RuntimePlatform platform
        {
            get { return OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer; }
        }

        internal static void Reset(string data, string persistent, string ver)
        {
            dataPath = Path.GetFullPath(data).Replace('\\', '/');
            persistentDataPath = Path.GetFullPath(persistent ?? data + "/persistent").Replace('\\', '/');
            Directory.CreateDirectory(persistentDataPath);
            version = ver;
            targetFrameRate = -1;
        }

        public static void Quit()
        {
            Quit(0);
        }

        public static void Quit(int exitCode)
        {
            Player.Quit(exitCode);
        }

        // no browser here: the address is logged
        public static void OpenURL(string url)
        {
            Debug.Log("[OpenURL] " + url);
        }
    }

    public struct Resolution
    {
        public int width;
        public int height;
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

        public static Resolution currentResolution
        {
            get { return new Resolution { width = 1920, height = 1080 }; }
        }

        /// <summary>
        /// The new size shows in width and height at once in this stub, while Unity applies a
        /// resolution switch only when the current frame has finished.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen)
        {
            width = w;
            height = h;
        }
    }

    public static class Time
    {
        static double sLast;

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        public static float realtimeSinceStartup
        {
            get { return (float)Player.sClock.Elapsed.TotalSeconds; }
        }

        public static double realtimeSinceStartupAsDouble
        {
            get { return Player.sClock.Elapsed.TotalSeconds; }
        }

        internal static void Reset()
        {
            time = unscaledTime = deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
            sLast = 0;
        }

        // the first frame has Unity's 0.02s; a long frame counts as at most 1/3s (maximumDeltaTime)
        internal static void Advance(double now)
        {
            unscaledDeltaTime = frameCount == 0 ? 0.02f : (float)Math.Min(now - sLast, 1.0 / 3.0);
            sLast = now;
            deltaTime = unscaledDeltaTime * timeScale;
            time += deltaTime;
            unscaledTime += unscaledDeltaTime;
            frameCount++;
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception,
    }

    // Log to standard output; warnings, errors and exceptions with their level, errors to standard error
    public static class Debug
    {
        static readonly object sLock = new object();

        static void Write(LogType type, object message)
        {
            lock (sLock)
            {
                if (type == LogType.Log)
                {
                    Console.Out.WriteLine(message);
                }
                else if (type == LogType.Warning)
                {
                    Console.Out.WriteLine("[Warning] " + message);
                }
                else
                {
                    Console.Error.WriteLine("[" + type + "] " + message);
                }
            }
        }

        public static void Log(object message)
        {
            Write(LogType.Log, message);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Write(LogType.Log, string.Format(format, args));
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message);
        }

        public static void LogWarningFormat(string format, params object[] args)
        {
            Write(LogType.Warning, string.Format(format, args));
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, message);
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            Write(LogType.Error, string.Format(format, args));
        }

        public static void LogAssertion(object message)
        {
            Write(LogType.Assert, message);
        }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception);
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] mBytes;

        public TextAsset(string text) : this(System.Text.Encoding.UTF8.GetBytes(text))
        {
        }

        internal TextAsset(byte[] bytes)
        {
            mBytes = bytes;
        }

        public string text
        {
            get { return System.Text.Encoding.UTF8.GetString(mBytes); }
        }

        public byte[] bytes
        {
            get { return mBytes; }
        }

        // an asset file as the engine loads it: a .prefab a plain GameObject, a .unity scene nothing, the rest text
        internal static Object Load(string path, byte[] bytes)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".unity")
            {
                return null;
            }
            Object asset = ext == ".prefab" ? new GameObject(name, true) : new TextAsset(bytes);
            asset.name = name;
            return asset;
        }
    }

    // files under <dataPath>/Resources/, found by their path without extension
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> sCache = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            if (!sCache.TryGetValue(path, out Object asset))
            {
                string root = Application.dataPath + "/Resources/";
                string dir = Path.GetDirectoryName(root + path);
                string file = Directory.Exists(dir) ? Array.Find(Directory.GetFiles(dir), f => Path.GetFileNameWithoutExtension(f) == Path.GetFileName(path)) : null;
                asset = file == null ? null : TextAsset.Load(file, File.ReadAllBytes(file));
                sCache[path] = asset;
            }
            return asset as T;
        }

        /// <summary>
        /// Frees nothing in this stub and only gives an operation that completes at the next poll,
        /// whereas Unity unloads the assets that nothing references any more.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            return new AsyncOperation(null);
        }
    }

    /// <summary>
    /// Values live only in memory for this process and are gone at the next start, unlike Unity,
    /// which keeps PlayerPrefs on disk between runs.
    /// </summary>
    public static class PlayerPrefs
    {
        internal static readonly Dictionary<string, string> sValues = new Dictionary<string, string>();

        public static bool HasKey(string key)
        {
            return sValues.ContainsKey(key);
        }

        public static string GetString(string key)
        {
            return sValues.TryGetValue(key, out string v) ? v : "";
        }

        public static void SetString(string key, string value)
        {
            sValues[key] = value;
        }
    }

    public enum KeyCode
    {
        None,
        Return,
        Escape,
        Space,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12,
    }

    public static class Input
    {
        // true in the frame where a line on standard input named the key
        public static bool GetKeyUp(KeyCode key)
        {
            return Player.sKeysUp.Contains(key);
        }
    }

    public static class Mathf
    {
        public static int Min(int a, int b)
        {
            return a < b ? a : b;
        }

        public static int FloorToInt(float f)
        {
            return (int)Math.Floor(f);
        }
    }

    public readonly record struct Hash128(ulong u64_0, ulong u64_1);

    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour mOwner;
        internal readonly Stack<IEnumerator> mStack = new Stack<IEnumerator>();
        internal object mWait;
        internal int mWaitFrame;
        internal float mResumeTime;
        internal bool mDone;

        internal Coroutine(MonoBehaviour owner)
        {
            mOwner = owner;
        }
    }

    // done when Poll says so (by default at the next frame, after its work has run); completed then fires on the main thread
    public class AsyncOperation : YieldInstruction
    {
        readonly Action mWork;
        Action<AsyncOperation> mCompleted;
        bool mDone;
        bool mFired;

        internal AsyncOperation(Action work)
        {
            mWork = work;
            Player.Track(this);
        }

        public virtual bool isDone
        {
            get { return mDone; }
        }

        /// <summary>
        /// Only 0 or 1 here, whereas Unity reports values in between while an operation runs.
        /// </summary>
        public float progress
        {
            get { return isDone ? 1f : 0f; }
        }

        /// <summary>
        /// Stored but never read in this stub: unlike Unity, where false holds a scene load at 0.9
        /// with isDone false, setting it to false does not delay completion.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;

        public int priority { get; set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (mFired)
                {
                    value(this);
                }
                else
                {
                    mCompleted += value;
                }
            }
            remove { mCompleted -= value; }
        }

        internal virtual bool Poll()
        {
            if (!mDone)
            {
                mDone = true;
                mWork?.Invoke();
            }
            return true;
        }

        internal void Fire()
        {
            mFired = true;
            mCompleted?.Invoke(this);
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal ResourceRequest() : base(null)
        {
        }

        public Object asset { get; internal set; }
    }

    public class AssetBundleRequest : ResourceRequest
    {
        public Object[] allAssets { get; internal set; }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundleCreateRequest() : base(null)
        {
        }

        public AssetBundle assetBundle { get; internal set; }
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1,
        AfterAssembliesLoaded = 2,
        BeforeSplashScreen = 3,
        SubsystemRegistration = 4,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad)
        {
        }

        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
            this.loadType = loadType;
        }

        public RuntimeInitializeLoadType loadType { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DisallowMultipleComponent : Attribute
    {
    }
}

namespace Unity.Burst.LowLevel
{
    // one zeroed block of native memory per key, the same block for the same key
    public static unsafe class BurstCompilerService
    {
        static readonly Dictionary<UnityEngine.Hash128, IntPtr> sBlocks = new Dictionary<UnityEngine.Hash128, IntPtr>();

        public static void* GetOrCreateSharedMemory(ref UnityEngine.Hash128 key, uint size_of, uint alignment)
        {
            lock (sBlocks)
            {
                if (!sBlocks.TryGetValue(key, out IntPtr block))
                {
                    block = (IntPtr)System.Runtime.InteropServices.NativeMemory.AlignedAlloc(size_of, Math.Max(alignment, 1u));
                    System.Runtime.InteropServices.NativeMemory.Clear((void*)block, size_of);
                    sBlocks[key] = block;
                }
                return (void*)block;
            }
        }
    }
}
