// Engine stand-in for Unity's scene objects: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour.
// Lifecycle messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are sent by Player.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Scene objects as plain managed classes: a GameObject keeps its Transform and other
    /// components in one list, tells Player of each new MonoBehaviour and activation change, and a
    /// destroyed object compares equal to null through its mDestroyed flag.
    /// </summary>
    public class Object
    {
        internal bool mDestroyed;
        string mName = "";

        public string name
        {
            get { return this is Component c && c.mGameObject != null ? c.mGameObject.name : mName; }
            set
            {
                if (this is Component c && c.mGameObject != null)
                {
                    c.mGameObject.name = value;
                }
                else
                {
                    mName = value;
                }
            }
        }

        static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.mDestroyed;
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b))
            {
                return IsNull(a) && IsNull(b);
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public int GetInstanceID()
        {
            // This runtime hash code is not guaranteed to be unique among live objects, unlike
            // Unity's instance ids.
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj)
            {
                Player.QueueDestroy(obj, t);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go)
            {
                go.transform.root.gameObject.mDontDestroyOnLoad = true;
            }
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Instantiate(original, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go)
            {
                GameObject copy = go.Clone(parent);
                copy.name = go.name + "(Clone)";
                return (T)(Object)copy;
            }
            // Unity's Instantiate also clones a Component's whole GameObject and returns the
            // matching component of the copy, while this stub throws for anything but a
            // GameObject.
            throw new NotSupportedException("The engine stand-in instantiates GameObjects only");
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> mComponents = new List<Component>();
        internal bool mActiveSelf = true;
        internal bool mDontDestroyOnLoad;
        internal readonly bool mIsAsset;

        public Transform transform { get; }
        /// <summary>
        /// Any string is accepted here, whereas Unity throws when a tag that is not defined in the
        /// project is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false)
        {
        }

        // an asset (a prefab from a bundle or Resources) is not in the scene and gets no messages
        internal GameObject(string name, bool isAsset)
        {
            this.name = name;
            mIsAsset = isAsset;
            transform = new Transform();
            transform.mGameObject = this;
            mComponents.Add(transform);
            if (!isAsset)
            {
                Player.sObjects.Add(this);
            }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeSelf
        {
            get { return mActiveSelf; }
        }

        public bool activeInHierarchy
        {
            get { return !mIsAsset && mActiveSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            return Attach((Component)Activator.CreateInstance(componentType, true));
        }

        Component Attach(Component component)
        {
            component.mGameObject = this;
            mComponents.Add(component);
            if (component is MonoBehaviour mb)
            {
                Player.Added(mb);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in mComponents)
            {
                if (c is T t && c)
                {
                    return t;
                }
            }
            return default(T);
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool CompareTag(string tag)
        {
            return this.tag == tag;
        }

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            mActiveSelf = value;
            if (wasActive != activeInHierarchy)
            {
                Player.ActivationChanged(this, !wasActive);
            }
        }

        // copies the hierarchy with its components' public and [SerializeField] fields, as Instantiate does
        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name);
            copy.tag = tag;
            copy.mActiveSelf = mActiveSelf;
            copy.transform.SetParent(parent);
            foreach (Component c in mComponents.ToArray())
            {
                if (c is Transform)
                {
                    continue;
                }
                var type = c.GetType();
                var clone = (Component)Activator.CreateInstance(type, true);
                for (Type t = type; t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsPublic || f.IsDefined(typeof(SerializeField)))
                        {
                            // Values are copied as they are, so a reference into the source
                            // hierarchy still points at the source, where Unity redirects it to
                            // the copy and deep-copies serializable class fields.
                            f.SetValue(clone, f.GetValue(c));
                        }
                    }
                }
                copy.Attach(clone);
            }
            foreach (Transform child in transform.mChildren.ToArray())
            {
                child.gameObject.Clone(copy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject mGameObject;

        public GameObject gameObject
        {
            get { return mGameObject; }
        }

        public Transform transform
        {
            get { return mGameObject.transform; }
        }

        public string tag
        {
            get { return mGameObject.tag; }
            set { mGameObject.tag = value; }
        }

        public bool CompareTag(string tag)
        {
            return mGameObject.CompareTag(tag);
        }

        public T GetComponent<T>()
        {
            return mGameObject.GetComponent<T>();
        }

        public bool TryGetComponent<T>(out T component)
        {
            return mGameObject.TryGetComponent(out component);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> mChildren = new List<Transform>();
        Transform mParent;

        public Transform parent
        {
            get { return mParent; }
            set { SetParent(value); }
        }

        public Transform root
        {
            get { return mParent == null ? this : mParent.root; }
        }

        public int childCount
        {
            get { return mChildren.Count; }
        }

        public Transform GetChild(int index)
        {
            return mChildren[index];
        }

        public void SetParent(Transform p)
        {
            bool wasActive = gameObject.activeInHierarchy;
            mParent?.mChildren.Remove(this);
            mParent = p;
            p?.mChildren.Add(this);
            if (wasActive != gameObject.activeInHierarchy)
            {
                Player.ActivationChanged(gameObject, !wasActive);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return mChildren.ToArray().GetEnumerator();
        }
    }

    public class Behaviour : Component
    {
        bool mEnabled = true;

        public bool enabled
        {
            get { return mEnabled; }
            set
            {
                if (mEnabled == value)
                {
                    return;
                }
                mEnabled = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy && mb.mAwoken)
                {
                    Player.Send(mb, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return mEnabled && this && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool mAwoken;
        internal bool mStarted;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Player.StartCoroutine(this, routine);
        }

        public void StopAllCoroutines()
        {
            Player.StopCoroutines(this);
        }
    }
}
