/*
 * Caches decoded image pixels so that repeated ImageConversion.LoadImage calls on byte arrays with
 * the same content skip Unity's decoding. Each prefix hashes the input bytes, looks first in the
 * in-memory dictionaries and then in DiskCacheUtil, and on a hit loads the stored raw pixels
 * straight into the texture. On a miss Unity decodes normally, and the postfix copies the result's
 * raw data, width, height and format into memory and onto disk under the same hash. The two public
 * counters record cache hits and fresh decodes.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using HarmonyLib;
using RoundsDashLoader.Utils;
using UnityEngine;

namespace RoundsDashLoader.Patches
{
    [HarmonyPatch]
    public static class TextureCachePatch
    {
        // Мемори-кэш для быстрого доступа
        private static readonly ConcurrentDictionary<long, byte[]> MemRawCache = new ConcurrentDictionary<long, byte[]>();
        /// <summary>
        /// Kept separately from the raw bytes, and a memory hit needs an entry in both
        /// dictionaries.
        /// </summary>
        private static readonly ConcurrentDictionary<long, (int w, int h, TextureFormat fmt)> MemFormatCache = new ConcurrentDictionary<long, (int w, int h, TextureFormat fmt)>();

        /// <summary>
        /// Updated only through Interlocked.Increment, because loads can run on several threads.
        /// </summary>
        public static int DecodedTextures = 0;
        public static int CacheHits = 0;

        // === LoadImage(tex, data) ===
        [HarmonyPatch(typeof(ImageConversion), nameof(ImageConversion.LoadImage), new Type[] { typeof(Texture2D), typeof(byte[]) })]
        [HarmonyPrefix]
        public static bool Prefix_LoadImage2(Texture2D tex, byte[] data, ref bool __result)
        {
            return PrefixInternal(tex, data, false, ref __result);
        }

        [HarmonyPatch(typeof(ImageConversion), nameof(ImageConversion.LoadImage), new Type[] { typeof(Texture2D), typeof(byte[]) })]
        [HarmonyPostfix]
        public static void Postfix_LoadImage2(Texture2D tex, byte[] data, bool __result)
        {
            PostfixInternal(tex, data, false, __result);
        }

        // === LoadImage(tex, data, markNonReadable) ===
        [HarmonyPatch(typeof(ImageConversion), nameof(ImageConversion.LoadImage), new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })]
        [HarmonyPrefix]
        public static bool Prefix_LoadImage3(Texture2D tex, byte[] data, ref bool markNonReadable, ref bool __result, out bool __state)
        {
            // The engine decodes readable, so the postfix can read the pixels and mark it after.
            __state = markNonReadable;
            // The engine must leave the texture readable, otherwise GetRawTextureData in the
            // postfix could not copy the pixels; the caller's original flag travels in __state.
            markNonReadable = false;
            return PrefixInternal(tex, data, __state, ref __result);
        }

        [HarmonyPatch(typeof(ImageConversion), nameof(ImageConversion.LoadImage), new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })]
        [HarmonyPostfix]
        public static void Postfix_LoadImage3(Texture2D tex, byte[] data, bool __state, bool __result)
        {
            PostfixInternal(tex, data, __state, __result);
        }

        // === Общая логика Prefix ===
        private static bool PrefixInternal(Texture2D tex, byte[] data, bool markNonReadable, ref bool __result)
        {
            // Null or empty input goes straight to Unity and is never cached.
            if (tex == null || data == null || data.Length == 0)
                return true;

            long hash = FastHashUtil.ComputeHash(data);

            // 1. Попробуем из памяти
            if (MemRawCache.TryGetValue(hash, out var raw) &&
                MemFormatCache.TryGetValue(hash, out var fmt))
            {
                // If applying the cached data throws, the method falls through to the disk cache
                // and then to Unity's own decoder.
                if (ApplyRawToTexture(tex, raw, fmt.w, fmt.h, fmt.fmt, markNonReadable))
                {
                    Interlocked.Increment(ref CacheHits);
                    __result = true;
                    return false; // пропускаем оригинал
                }
            }

            // 2. Попробуем из диска
            if (DiskCacheUtil.TryLoad(hash, out raw, out int w, out int h, out TextureFormat tfmt))
            {
                // Disk entries are promoted into memory before applying, so the next identical
                // load is served from memory even if this apply fails.
                MemRawCache[hash] = raw;
                MemFormatCache[hash] = (w, h, tfmt);

                if (ApplyRawToTexture(tex, raw, w, h, tfmt, markNonReadable))
                {
                    Interlocked.Increment(ref CacheHits);
                    __result = true;
                    return false; // пропускаем оригинал
                }
            }

            return true; // не удалось — пусть Unity сам
        }

        // === Общая логика Postfix ===
        private static void PostfixInternal(Texture2D tex, byte[] data, bool markNonReadable, bool __result)
        {
            if (!__result || tex == null || data == null || data.Length == 0)
                return;

            long hash = FastHashUtil.ComputeHash(data);

            // Harmony still runs the postfix after a prefix skipped the original, so a cache hit
            // arrives here with a known hash and is neither re-read nor saved again.
            if (!MemRawCache.ContainsKey(hash))
            {
                try
                {
                    byte[] raw = tex.GetRawTextureData();
                    if (raw != null && raw.Length > 0)
                    {
                        MemRawCache[hash] = raw;
                        MemFormatCache[hash] = (tex.width, tex.height, tex.format);

                        DiskCacheUtil.Save(hash, raw, tex.width, tex.height, tex.format);
                        Interlocked.Increment(ref DecodedTextures);
                    }
                    // Uploads without mipmaps and drops the CPU copy, giving the non-readable
                    // result the caller asked for.
                    if (markNonReadable) tex.Apply(false, true);
                }
                catch
                {
                    // ignore
                }
            }
        }

        private static bool ApplyRawToTexture(Texture2D tex, byte[] raw, int w, int h, TextureFormat format, bool nonReadable)
        {
            try
            {
                // Resize sets the cached size and format first, so that LoadRawTextureData
                // receives a buffer whose length matches the texture.
                tex.Resize(w, h, format, false);
                tex.LoadRawTextureData(raw);
                // The nonReadable flag comes from the caller and is false for the two-argument
                // overload.
                tex.Apply(false, nonReadable);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
