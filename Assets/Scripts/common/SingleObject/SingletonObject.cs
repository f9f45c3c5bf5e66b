using UnityEngine;

// One instance of T, registered while it lives (see MonoExtension.RegisterSingleton)
public class SingletonObject<T> : MonoBehaviour where T : SingletonObject<T>
{
    static T mInstance;

    public static T Get()
    {
        return mInstance;
    }

    protected virtual void Awake()
    {
        // The last instance to wake becomes the one returned by Get. An earlier one is not
        // destroyed.
        mInstance = (T)this;
    }

    protected virtual void OnDestroy()
    {
        // Only the registered instance clears the slot, so destroying a replaced one keeps the
        // newer.
        if (mInstance == this)
        {
            mInstance = null;
        }
    }
}
