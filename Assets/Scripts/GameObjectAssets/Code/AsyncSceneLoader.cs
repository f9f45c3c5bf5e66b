/*
 * A yield instruction that keeps a coroutine waiting until a derived class sets mLoadFinished to
 * true.
 */
using UnityEngine;

namespace ALVELIA
{
    public class AsyncSceneLoader : CustomYieldInstruction
    {
        public override bool keepWaiting
        {
            get
            {
                return !mLoadFinished;
            }
        }

        protected bool mLoadFinished = false;
    }
}
