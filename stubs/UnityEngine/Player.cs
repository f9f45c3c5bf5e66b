// Engine stand-in: the player itself. Runs the PlayerLoop tree once a frame and does the engine's work in it
// (script messages, coroutines, async operations, the main-thread SynchronizationContext, input, destroys).
// Its public members are the stand-in's own host API (not Unity's), for the examples and tests:
// Setup (player settings and a clean slate), Frame, Run, RunUntil, Type and ReadStandardInput.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.LowLevel;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the engine's state in static lists and works through it as the PlayerLoop steps call
    /// in. Typed lines become button clicks or key presses. Script messages are found by reflection
    /// and cached per type. Coroutines are stepped once their yielded wait is ready, posted
    /// continuations are pumped once a frame, and queued destroys run at the end of the frame.
    /// Setup must come before the first Frame, because it installs the SynchronizationContext and,
    /// on its first call only, runs the initialize-on-load methods.
    /// </summary>
    public static class Player
    {
        internal static readonly List<GameObject> sObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> sBehaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> sCoroutines = new List<Coroutine>();
        static readonly List<AsyncOperation> sOperations = new List<AsyncOperation>();
        static readonly List<(Object obj, float time)> sDestroyQueue = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> sMessages = new Dictionary<(Type, string), MethodInfo>();
        static readonly ConcurrentQueue<string> sLines = new ConcurrentQueue<string>();
        internal static readonly HashSet<KeyCode> sKeysUp = new HashSet<KeyCode>();
        internal static readonly Stopwatch sClock = new Stopwatch();
        static readonly MainThreadContext sContext = new MainThreadContext();
        static bool sInitialized;
        static bool sQuit;

        public static bool quitRequested
        {
            get { return sQuit; }
        }

        public static int exitCode { get; private set; }

        // Player settings and a clean slate: the objects of the last run are destroyed, the clock starts again.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Setup(string dataPath, string persistentDataPath, string version)
        {
            SynchronizationContext.SetSynchronizationContext(sContext);
            foreach (GameObject go in sObjects.ToArray())
            {
                if (go && go.transform.parent == null)
                {
                    DestroyNow(go);
                }
            }
            sObjects.Clear();
            sBehaviours.Clear();
            sCoroutines.Clear();
            sOperations.Clear();
            sDestroyQueue.Clear();
            sKeysUp.Clear();
            sLines.Clear();
            sContext.Clear();
            AssetBundle.sLoaded.Clear();
            Resources.sCache.Clear();
            PlayerPrefs.sValues.Clear();
            Application.Reset(dataPath, persistentDataPath, version);
            Time.Reset();
            sQuit = false;
            exitCode = 0;
            sClock.Restart();
            if (!sInitialized)
            {
                sInitialized = true;
                InitializeOnLoad(Assembly.GetCallingAssembly());
            }
        }

        // invokes [RuntimeInitializeOnLoadMethod] methods of the scripts' assemblies, in Unity's order
        static void InitializeOnLoad(Assembly caller)
        {
            var seen = new HashSet<string>();
            var queue = new Queue<Assembly>();
            var methods = new List<(RuntimeInitializeLoadType type, MethodInfo method)>();
            queue.Enqueue(caller);
            while (queue.Count > 0)
            {
                Assembly asm = queue.Dequeue();
                if (!seen.Add(asm.GetName().Name))
                {
                    continue;
                }
                AssemblyName[] references = asm.GetReferencedAssemblies();
                foreach (AssemblyName r in references)
                {
                    if (!r.Name.StartsWith("System") && !r.Name.StartsWith("Microsoft") && r.Name != "netstandard")
                    {
                        queue.Enqueue(Assembly.Load(r));
                    }
                }
                if (references.Any(r => r.Name == "UnityEngine"))
                {
                    foreach (Type t in asm.GetTypes())
                    {
                        foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                            if (a != null)
                            {
                                methods.Add((a.loadType, m));
                            }
                        }
                    }
                }
            }
            // Every load type runs here in one pass during the first Setup, with no scene load
            // between them, whereas Unity runs the scene-load types before and after its first
            // scene load.
            foreach (var m in methods.OrderByDescending(m => m.type))
            {
                m.method.Invoke(null, null);
            }
        }

        // one frame: the current PlayerLoop tree, then the wait that Application.targetFrameRate asks for
        public static void Frame()
        {
            if (SynchronizationContext.Current != sContext)
            {
                SynchronizationContext.SetSynchronizationContext(sContext);
            }
            double start = sClock.Elapsed.TotalSeconds;
            Time.Advance(start);
            RunSystem(LowLevel.PlayerLoop.GetCurrentPlayerLoop());
            if (Application.targetFrameRate > 0)
            {
                double wait = start + 1.0 / Application.targetFrameRate - sClock.Elapsed.TotalSeconds;
                if (wait > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
                }
            }
        }

        static void RunSystem(PlayerLoopSystem system)
        {
            try
            {
                system.updateDelegate?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            foreach (PlayerLoopSystem sub in system.subSystemList ?? Array.Empty<PlayerLoopSystem>())
            {
                RunSystem(sub);
            }
        }

        // frames until Application.Quit or the time limit; true when the player quit
        public static bool Run(float maxSeconds)
        {
            return RunUntil(() => sQuit, maxSeconds);
        }

        // frames until done, Application.Quit or the time limit; true when done
        public static bool RunUntil(Func<bool> done, float maxSeconds)
        {
            double end = sClock.Elapsed.TotalSeconds + maxSeconds;
            while (!done() && !sQuit && sClock.Elapsed.TotalSeconds < end)
            {
                Frame();
            }
            return done();
        }

        // a line as if typed on standard input: clicks the active Button of that name, or presses that KeyCode
        public static void TypeLine(string line)
        {
            sLines.Enqueue(line.Trim());
        }

        public static void ReadStandardInput()
        {
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    TypeLine(line);
                }
            });
            reader.IsBackground = true;
            reader.Start();
        }

        internal static void Quit(int code)
        {
            sQuit = true;
            exitCode = code;
        }

        internal static void ProcessInput()
        {
            sKeysUp.Clear();
            while (sLines.TryDequeue(out string line))
            {
                var button = sBehaviours.OfType<UI.Button>().FirstOrDefault(b => b.name == line && b.isActiveAndEnabled && b.interactable);
                if (button != null)
                {
                    try
                    {
                        button.onClick.Invoke();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
                else if (Enum.TryParse(line, true, out KeyCode key) && !char.IsDigit(line[0]))
                {
                    sKeysUp.Add(key);
                }
                else if (line.Length > 0)
                {
                    Debug.LogWarning("no active button or key named " + line);
                }
            }
        }

        internal static void Added(MonoBehaviour mb)
        {
            sBehaviours.Add(mb);
            if (mb.gameObject.activeInHierarchy)
            {
                Wake(mb);
            }
        }

        static void Wake(MonoBehaviour mb)
        {
            if (!mb.mAwoken)
            {
                mb.mAwoken = true;
                Send(mb, "Awake");
            }
            if (mb.enabled && mb)
            {
                Send(mb, "OnEnable");
            }
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (Component c in go.mComponents.ToArray())
            {
                if (c is MonoBehaviour mb && mb)
                {
                    if (active)
                    {
                        Wake(mb);
                    }
                    else if (mb.enabled && mb.mAwoken)
                    {
                        Send(mb, "OnDisable");
                        StopCoroutines(mb);
                    }
                }
            }
            foreach (Transform child in go.transform.mChildren.ToArray())
            {
                if (child.gameObject.mActiveSelf)
                {
                    ActivationChanged(child.gameObject, active);
                }
            }
        }

        internal static void Send(MonoBehaviour mb, string message)
        {
            var key = (mb.GetType(), message);
            if (!sMessages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = mb.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                sMessages[key] = method;
            }
            if (method == null)
            {
                return;
            }
            try
            {
                // Any message that returns an IEnumerator is started as a coroutine here, whereas
                // Unity does this for Start but not for Awake, Update or LateUpdate.
                if (method.Invoke(mb, null) is IEnumerator routine)
                {
                    StartCoroutine(mb, routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static void RunUpdate()
        {
            foreach (MonoBehaviour mb in sBehaviours.ToArray())
            {
                if (!mb.isActiveAndEnabled)
                {
                    continue;
                }
                if (!mb.mStarted)
                {
                    mb.mStarted = true;
                    Send(mb, "Start");
                }
                if (mb.isActiveAndEnabled)
                {
                    Send(mb, "Update");
                }
            }
        }

        internal static void RunLateUpdate()
        {
            foreach (MonoBehaviour mb in sBehaviours.ToArray())
            {
                if (mb.mStarted && mb.isActiveAndEnabled)
                {
                    Send(mb, "LateUpdate");
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner);
            co.mStack.Push(routine);
            sCoroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in sCoroutines.ToArray())
            {
                if (co.mOwner == owner)
                {
                    co.mDone = true;
                    sCoroutines.Remove(co);
                }
            }
        }

        // runs the coroutine up to its next yield; a nested IEnumerator (a CustomYieldInstruction too) runs inside it
        static void Step(Coroutine co)
        {
            while (co.mStack.Count > 0)
            {
                IEnumerator top = co.mStack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        co.mStack.Pop();
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }
                if (top.Current is IEnumerator nested)
                {
                    co.mStack.Push(nested);
                    continue;
                }
                co.mWait = top.Current;
                co.mWaitFrame = Time.frameCount;
                if (co.mWait is WaitForSeconds w)
                {
                    co.mResumeTime = Time.time + w.m_Seconds;
                }
                return;
            }
            co.mDone = true;
            sCoroutines.Remove(co);
        }

        static bool IsReady(Coroutine co)
        {
            switch (co.mWait)
            {
                case WaitForEndOfFrame _:
                    return false;
                case WaitForSeconds _:
                    return Time.time >= co.mResumeTime;
                case AsyncOperation op:
                    return op.isDone;
                case Coroutine other:
                    return other.mDone;
                default:
                    return Time.frameCount > co.mWaitFrame;
            }
        }

        internal static void RunCoroutines()
        {
            foreach (Coroutine co in sCoroutines.ToArray())
            {
                if (!co.mDone && IsReady(co))
                {
                    Step(co);
                }
            }
        }

        internal static void RunDelayedTasks()
        {
            sContext.Pump();
        }

        internal static void RunEndOfFrame()
        {
            foreach (Coroutine co in sCoroutines.ToArray())
            {
                if (!co.mDone && co.mWait is WaitForEndOfFrame)
                {
                    Step(co);
                }
            }
            foreach (var d in sDestroyQueue.ToArray())
            {
                if (d.time <= Time.time)
                {
                    sDestroyQueue.Remove(d);
                    DestroyNow(d.obj);
                }
            }
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            sDestroyQueue.Add((obj, Time.time + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.mChildren.ToArray())
                {
                    DestroyNow(child.gameObject);
                }
                foreach (Component c in go.mComponents.ToArray())
                {
                    if (!(c is Transform))
                    {
                        DestroyNow(c);
                    }
                }
                go.transform.parent?.mChildren.Remove(go.transform);
                sObjects.Remove(go);
                go.transform.mDestroyed = true;
            }
            else if (obj is MonoBehaviour mb)
            {
                if (mb.mAwoken)
                {
                    if (mb.isActiveAndEnabled)
                    {
                        Send(mb, "OnDisable");
                    }
                    Send(mb, "OnDestroy");
                }
                StopCoroutines(mb);
                sBehaviours.Remove(mb);
            }
            if (obj is Component component)
            {
                component.mGameObject.mComponents.Remove(component);
            }
            obj.mDestroyed = true;
        }

        // a scene loaded in Single mode replaces the roots that are not DontDestroyOnLoad
        internal static void UnloadScene()
        {
            foreach (GameObject go in sObjects.ToArray())
            {
                if (go && go.transform.parent == null && !go.mDontDestroyOnLoad)
                {
                    DestroyNow(go);
                }
            }
        }

        internal static void Track(AsyncOperation op)
        {
            sOperations.Add(op);
        }

        internal static void CompleteAsyncOperations()
        {
            foreach (AsyncOperation op in sOperations.ToArray())
            {
                if (op.Poll())
                {
                    sOperations.Remove(op);
                    op.Fire();
                }
            }
        }

        /// <summary>
        /// Send is not overridden, so the base class runs the callback at once on the calling
        /// thread, while Unity's context makes a worker thread wait until the main thread has run
        /// it.
        /// </summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> mQueue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state)
            {
                mQueue.Enqueue((d, state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }

            internal void Clear()
            {
                mQueue.Clear();
            }

            // runs what was posted before this frame's turn; what those post runs next frame
            internal void Pump()
            {
                for (int n = mQueue.Count; n > 0 && mQueue.TryDequeue(out var work); n--)
                {
                    try
                    {
                        work.callback(work.state);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
