/*
 * Creates a child GameObject under parent, named after T, and adds the singleton component T to
 * it.
 */
using UnityEngine;

public static class MonoExtension
{
    public static void RegisterSingleton<T>(this GameObject parent) where T : SingletonObject<T>
    {
        GameObject go = new GameObject(typeof(T).Name);
        go.transform.parent = parent.transform;
        go.AddComponent<T>();
    }
}
