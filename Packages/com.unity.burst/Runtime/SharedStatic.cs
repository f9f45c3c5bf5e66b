/*
 * Combines two 64-bit hash values into one 128-bit key, then returns the pointer that the Burst
 * compiler service gives for that key, size and alignment.
 */
using System;
using Unity.Burst.LowLevel;
using UnityEngine;

namespace Unity.Burst
{
    internal static class SharedStatic
    {
        [PreserveAttribute]
        unsafe public static void* GetOrCreateSharedStaticInternal(long getHashCode64, long getSubHashCode64, uint sizeOf, uint alignment)
        {
            // The long-to-ulong casts keep the bit pattern, so negative hash values become large
            // unsigned halves.
            var key = new Hash128((ulong)getHashCode64, (ulong)getSubHashCode64);
            var ptr = BurstCompilerService.GetOrCreateSharedMemory(ref key, sizeOf, alignment);
            return ptr;
        }

        internal class PreserveAttribute : Attribute
        {
        }
    }
}
