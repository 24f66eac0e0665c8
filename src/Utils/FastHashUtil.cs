using System;

namespace RoundsDashLoader.Utils
{
    /// <summary>
    /// Allocation-free FNV-1a 64-bit hashing for binary buffers.
    /// </summary>
    public static class FastHashUtil
    {
        private const ulong FnvOffsetBasis = 14695981039346656037UL;
        private const ulong FnvPrime = 1099511628211UL;

        public static long ComputeHash(byte[] data)
        {
            // Null and empty input both give 0, so the two cannot be told apart by hash.
            if (data == null || data.Length == 0)
                return 0;

            ulong hash = FnvOffsetBasis;
            int length = data.Length;

            // For huge textures (> 128 KB), sample every Nth byte to keep checks fast.
            int step = (length > 131072) ? Math.Max(1, length / 2048) : 1;

            for (int i = 0; i < length; i += step)
            {
                hash ^= data[i];
                hash *= FnvPrime;
            }

            // Mix in length to prevent collisions with padded buffers
            hash ^= (ulong)length;
            return (long)hash;
        }
    }
}
