using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace RoundsDashLoader.Utils
{
    /// <summary>
    /// Utility for file-based, game-restart-persistent caching of expensive assets.
    /// </summary>
    public static class DiskCacheUtil
    {
        private static string cacheDir;
        private static bool initialized = false;

        /// <summary>
        /// Runs once; if directory creation throws, initialized stays false and TryLoad and Save do
        /// nothing.
        /// </summary>
        public static void Initialize()
        {
            if (initialized) return;
            try
            {
                cacheDir = Path.Combine(Paths.CachePath, "RoundsDashLoader", "textures");
                if (!Directory.Exists(cacheDir))
                {
                    Directory.CreateDirectory(cacheDir);
                }
                initialized = true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[RoundsDashLoader] Could not initialize disk cache directory: {ex.Message}");
            }
        }

        /// <summary>
        /// Tries to load decoded PNG/texture attributes and raw pixel bytes from cache.
        /// </summary>
        public static bool TryLoad(long hash, out byte[] rawBytes, out int width, out int height, out TextureFormat format)
        {
            rawBytes = null;
            width = 0;
            height = 0;
            format = TextureFormat.RGBA32;

            if (!initialized || string.IsNullOrEmpty(cacheDir)) return false;

            // X16 pads the hash to 16 hex digits, so a hash of 255 becomes 00000000000000FF.bin
            // and each hash maps to one file.
            string filePath = Path.Combine(cacheDir, $"{hash:X16}.bin");
            if (!File.Exists(filePath)) return false;

            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 8192))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // Reads fields in the same order Save writes them: width, height, format,
                    // length, then the pixels.
                    width = br.ReadInt32();
                    height = br.ReadInt32();
                    format = (TextureFormat)br.ReadInt32();
                    int len = br.ReadInt32();
                    rawBytes = br.ReadBytes(len);
                    // A truncated file returns fewer bytes than len and counts as a miss; the out
                    // values may still hold partial data.
                    return rawBytes != null && rawBytes.Length == len;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Saves decoded raw pixel bytes and dimensions to cache.
        /// </summary>
        public static void Save(long hash, byte[] rawBytes, int width, int height, TextureFormat format)
        {
            // Empty or null pixel data is never written, so every cache file holds at least one
            // byte.
            if (!initialized || string.IsNullOrEmpty(cacheDir) || rawBytes == null || rawBytes.Length == 0) return;

            string filePath = Path.Combine(cacheDir, $"{hash:X16}.bin");
            try
            {
                // FileMode.Create overwrites an older entry for the same hash.
                using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192))
                using (BinaryWriter bw = new BinaryWriter(fs))
                {
                    bw.Write(width);
                    bw.Write(height);
                    bw.Write((int)format);
                    bw.Write(rawBytes.Length);
                    bw.Write(rawBytes);
                }
            }
            catch
            {
                // Silently discard cache write errors
            }
        }
    }
}
