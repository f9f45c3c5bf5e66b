/*
 * Pools prefab instances, so that destroying an object deactivates it for later reuse instead of
 * freeing it. PrefabCacheManager keeps one PrefabCacheInfo per prefab reference, created on first
 * use. Instantiate hands out a queued instance, or a new one carrying a PrefabInstanceCacheInfo
 * that points back to its pool. DestroyObject deactivates the instance and marks its pool; the
 * manager's LateUpdate then unparents the parked instances and queues them, while objects tagged
 * Uncache are deactivated at once and destroyed there.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ALVELIA
{
    // 将预制体缓存起来，重用，这样该预制体的下一个实例将重用缓存中的Instance
    public class PrefabCacheInfo
    {
        public Queue<PrefabInstanceCacheInfo> cacheObjects = new Queue<PrefabInstanceCacheInfo>(32);

        public float lastGetTime;
        public GameObject prefab;

        HashSet<PrefabInstanceCacheInfo> mDisableObjectList = new HashSet<PrefabInstanceCacheInfo>();

        public GameObject GetObject(Transform par)
        {
            lastGetTime = Time.realtimeSinceStartup;

            PrefabInstanceCacheInfo obj = null;

            if (cacheObjects.Count > 0)
            {
                obj = cacheObjects.Dequeue();
            }

            // The null comparison uses Unity's overload, so a queued instance that Unity has
            // already destroyed counts as missing and a new one is made.
            if (obj == null)
            {
                var newObj = GameObject.Instantiate(prefab, par);
                obj = newObj.AddComponent<PrefabInstanceCacheInfo>();
                obj.cacheInfo = this;
            }
            else
            {
                obj.transform.parent = par;
            }
            obj.destroyed = false;
            obj.gameObject.SetActive(true);
            return obj.gameObject;
        }

        public void DestroyObject(PrefabInstanceCacheInfo obj)
        {
            // The destroyed flag turns a second call into a no-op. This happens when a call
            // through the manager deactivates the object below, OnDisable fires, and the manager
            // routes the same object back here.
            if (obj != null && !obj.destroyed)
            {
                obj.destroyed = true;
                obj.gameObject.SetActive(false);
                mDisableObjectList.Add(obj);
            }
        }

        public void UpdateDisableObject()
        {
            if (mDisableObjectList.Count > 0)
            {
                foreach (var obj in mDisableObjectList)
                {
                    if (obj != null)
                    {
                        // Unparenting and queueing wait for this pass, so an instance released
                        // this frame cannot be handed out again before it. Entries that Unity
                        // destroyed in the meantime are skipped by the null check.
                        obj.transform.SetParent(null);
                        cacheObjects.Enqueue(obj);
                    }
                }
                mDisableObjectList.Clear();
            }
        }
    }

    // 在PrefabCacheManager中使用prefab作为key来缓存
    // 预制体实例,它带有onDisable方法，当它被销毁时，它可被回收
    public class PrefabInstanceCacheInfo : MonoBehaviour
    {
        public PrefabCacheInfo cacheInfo;
        public bool destroyed = true;

        /// <summary>
        /// Reacts only while the manager is inside DestroyObject. As a result, pooled objects
        /// beneath a released object that are disabled along with it go back to their own pools
        /// too, while a plain SetActive(false) from elsewhere does not return an instance to its
        /// pool.
        /// </summary>
        void OnDisable()
        {
            var cacheManager = SingletonObject<PrefabCacheManager>.Get();
            if (cacheManager != null && cacheManager.IsDestroyingObject())
            {
                cacheManager.DestroyObject(gameObject);
            }
        }
    }

    public class PrefabCacheManager : SingletonObject<PrefabCacheManager>
    {
        const string UNCACHE_TAG = "Uncache";

        Dictionary<GameObject, PrefabCacheInfo> mPrefabCacheInfos = new Dictionary<GameObject, PrefabCacheInfo>(256);

        // 在销毁副本时，我们应先销毁副本内的缓存，再销毁缓存自身
        // 所以：需要有两次Destroy
        List<GameObject> mDestroyingUncacheObjectList = new List<GameObject>();
        HashSet<PrefabCacheInfo> mDestroyingCacheList = new HashSet<PrefabCacheInfo>();


        /// <summary>
        /// Depth counter, raised for the span of each DestroyObject call, including nested calls
        /// made from OnDisable.
        /// </summary>
        int mDestroyingStack = 0;

        protected override void OnDestroy()
        {
            mPrefabCacheInfos.Clear();
            mDestroyingUncacheObjectList.Clear();
            mDestroyingCacheList.Clear();
            base.OnDestroy();
        }

        void LateUpdate()
        {
            // Pools marked this frame move their deactivated instances into the reuse queue first,
            // and then the Uncache objects are destroyed.
            if (mDestroyingCacheList.Count > 0)
            {
                foreach (var cacheInfo in mDestroyingCacheList)
                {
                    cacheInfo.UpdateDisableObject();
                }
                mDestroyingCacheList.Clear();
            }

            if (mDestroyingUncacheObjectList.Count > 0)
            {
                foreach (var o in mDestroyingUncacheObjectList)
                {
                    Destroy(o);
                }
                mDestroyingUncacheObjectList.Clear();
            }
        }

        public GameObject Instantiate(GameObject prefab, Transform par)
        {
            if (prefab == null)
            {
                return null;
            }

            GameObject obj;
            // Prefabs tagged Uncache bypass pooling and are instantiated plainly, so their
            // instances get no PrefabInstanceCacheInfo.
            if (!prefab.CompareTag(UNCACHE_TAG))
            {
                obj = InstantiateFromCache(prefab, par);
            }
            else
            {
                obj = GameObject.Instantiate(prefab, par);
            }
            return obj;
        }

        GameObject InstantiateFromCache(GameObject prefab, Transform par)
        {
            var info = GetCacheInfo(prefab);
            return info.GetObject(par);
        }

        public void DestroyObject(GameObject obj)
        {
            if (obj == null) return;

            mDestroyingStack++;

            if (!obj.CompareTag(UNCACHE_TAG))
            {
                DestroyObjectFromCache(obj);
            }
            else
            {
                obj.SetActive(false);
                mDestroyingUncacheObjectList.Add(obj);
            }

            mDestroyingStack--;
        }

        void DestroyObjectFromCache(GameObject obj)
        {
            // An object without a PrefabInstanceCacheInfo is not pooled and is destroyed outright
            // instead of being queued.
            if (obj.TryGetComponent<PrefabInstanceCacheInfo>(out var cacheObj))
            {
                cacheObj.cacheInfo.DestroyObject(cacheObj);
                mDestroyingCacheList.Add(cacheObj.cacheInfo);
            }
            else
            {
                // 有些物体是在场景上直接挂着的，并非来自子弹缓存。
                obj.SetActive(false);
                Destroy(obj);
            }
        }

        PrefabCacheInfo GetCacheInfo(GameObject prefab)
        {
            PrefabCacheInfo cacheInfo = null;
            // Pools are keyed by the prefab reference and kept until the manager itself is
            // destroyed.
            if (mPrefabCacheInfos.TryGetValue(prefab, out cacheInfo))
            {
                return cacheInfo;
            }

            cacheInfo = new PrefabCacheInfo();
            cacheInfo.prefab = prefab;
            mPrefabCacheInfos[prefab] = cacheInfo;
            return cacheInfo;
        }

        public bool IsDestroyingObject()
        {
            return mDestroyingStack > 0;
        }
    }
}
