/*
 * Tests the texture cache behind ImageConversion.LoadImage. The first load of some bytes is
 * decoded by the engine, counted in DecodedTextures, and written to a .bin file named by the
 * bytes' hash. A repeat of the same bytes is filled from memory and counted in CacheHits. A file
 * saved with DiskCacheUtil is used even for bytes the engine cannot decode. Non-image bytes and
 * truncated files make LoadImage return false.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using RoundsDashLoader.Patches;
using RoundsDashLoader.Utils;
using UnityEngine;
using Xunit;

namespace RoundsDashLoader.Tests
{
    [Collection("Host")]
    public class TextureCacheTests
    {
        /// <summary>
        /// A 3x2 RGBA PNG.
        /// </summary>
        private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAYAAACddGYaAAAAG0lEQVR42mNgYDjxPwCIFwAxA0MFkAPEC4AYAJ91DfPDaCQRAAAAAElFTkSuQmCC");

        /// <summary>
        /// Formats the hash as 16 uppercase, zero-padded hex digits, and the tests rely on this
        /// matching the path that DiskCacheUtil.Save writes to.
        /// </summary>
        private static string CacheFile(byte[] data)
        {
            return Path.Combine(Paths.CachePath, "RoundsDashLoader", "textures", $"{FastHashUtil.ComputeHash(data):X16}.bin");
        }

        [Fact]
        public void LoadImage_decodes_once_then_fills_textures_from_memory_and_disk()
        {
            // The Guid makes the bytes new on each run, so no memory entry or leftover file can
            // exist for them.
            byte[] keptByEarlierRun = Encoding.ASCII.GetBytes("no image, decoded by an earlier run " + Guid.NewGuid());
            // Removing the file first makes the load below decode the image instead of reading it
            // from disk.
            File.Delete(CacheFile(Png));
            try
            {
                int hits = TextureCachePatch.CacheHits, decodes = TextureCachePatch.DecodedTextures;
                Texture2D first = new Texture2D(2, 2);
                Assert.True(ImageConversion.LoadImage(first, Png));
                Assert.Equal((3, 2, hits, decodes + 1), (first.width, first.height, TextureCachePatch.CacheHits, TextureCachePatch.DecodedTextures));
                Assert.True(File.Exists(CacheFile(Png)));

                Texture2D repeat = new Texture2D(2, 2);
                // The same bytes, even with markNonReadable set, must count as a hit without a new
                // decode.
                Assert.True(ImageConversion.LoadImage(repeat, Png, true));
                Assert.Equal((hits + 1, decodes + 1), (TextureCachePatch.CacheHits, TextureCachePatch.DecodedTextures));
                Assert.Equal(first.GetRawTextureData(), repeat.GetRawTextureData());

                // Saves the decoded pixels under the hash of bytes that are no image, as if an
                // earlier run had decoded them, so the load can only succeed by reading the disk.
                DiskCacheUtil.Save(FastHashUtil.ComputeHash(keptByEarlierRun), first.GetRawTextureData(), 3, 2, TextureFormat.RGBA32);
                Texture2D fromDisk = new Texture2D(2, 2);
                Assert.True(ImageConversion.LoadImage(fromDisk, keptByEarlierRun));
                Assert.Equal(first.GetRawTextureData(), fromDisk.GetRawTextureData());
            }
            finally
            {
                File.Delete(CacheFile(Png));
                File.Delete(CacheFile(keptByEarlierRun));
            }
        }

        [Fact]
        public void Bytes_that_are_no_image_and_truncated_cache_files_are_left_to_the_engine()
        {
            byte[] notAnImage = Encoding.ASCII.GetBytes("notes " + Guid.NewGuid());
            try
            {
                // The engine rejects these bytes, and no cache file may be written for the
                // failure.
                Assert.False(ImageConversion.LoadImage(new Texture2D(2, 2), notAnImage));
                Assert.False(File.Exists(CacheFile(notAnImage)));

                DiskCacheUtil.Save(FastHashUtil.ComputeHash(notAnImage), new byte[5], 1, 1, TextureFormat.RGBA32);
                using (FileStream file = File.Open(CacheFile(notAnImage), FileMode.Open))
                {
                    // Cutting off the last byte leaves a file that is too short, and the load
                    // below must fall back to the engine, which returns false.
                    file.SetLength(file.Length - 1);
                }
                Assert.False(ImageConversion.LoadImage(new Texture2D(2, 2), notAnImage));
            }
            finally
            {
                File.Delete(CacheFile(notAnImage));
            }
        }
    }
}
