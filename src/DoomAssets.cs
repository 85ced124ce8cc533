/*
 * Turns named entries of a WadArchive into Unity textures, sprites and audio clips on first
 * request and caches each by name, so later calls return the same object. Texture and Flat convert
 * top-down source rows into Unity's bottom-up pixel order. Info decodes and caches a patch and
 * records its ground row while the raw pixels still exist. Sprite builds on both Texture and Info.
 * Dispose destroys every cached Unity object and empties the caches, after which lookups decode
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace KerbalDoom
{
    public sealed class DoomAssets : IDisposable
    {
        public readonly WadArchive Wad;
        /// <summary>
        /// Holds both patch textures, keyed by plain name, and flats, keyed by "flat:" plus name,
        /// so a flat and a patch with the same name stay separate.
        /// </summary>
        readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        readonly Dictionary<string, WadArchive.Patch> patches = new Dictionary<string, WadArchive.Patch>();
        readonly Dictionary<string, int> groundRows = new Dictionary<string, int>();
        readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        readonly Dictionary<string, AudioClip> sounds = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Names, including "flat:" keys, that already failed; repeated lookups return null without
        /// decoding or logging again.
        /// </summary>
        readonly HashSet<string> unavailableTextures = new HashSet<string>();

        public DoomAssets(string path) { Wad = new WadArchive(path); }

        public Texture2D Texture(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Texture2D cached;
            if (textures.TryGetValue(name, out cached)) return cached;
            var patch = Info(name);
            if (patch == null) return null;
            // Patch pixels are 4 bytes each (R, G, B, A), with row 0 at the top.
            var pixels = new Color32[patch.Width * patch.Height];
            for (int y = 0; y < patch.Height; y++)
                for (int x = 0; x < patch.Width; x++)
                {
                    int source = ((y * patch.Width) + x) * 4;
                    // Unity stores row 0 at the bottom, so rows are flipped: with height 10,
                    // source row 0 lands in row 9.
                    pixels[((patch.Height - 1 - y) * patch.Width) + x] = new Color32(
                        patch.Pixels[source], patch.Pixels[source + 1], patch.Pixels[source + 2], patch.Pixels[source + 3]);
                }
            cached = new Texture2D(patch.Width, patch.Height, TextureFormat.RGBA32, false);
            cached.name = "KerbalDoom/" + name;
            cached.filterMode = FilterMode.Point;
            cached.wrapMode = TextureWrapMode.Clamp;
            cached.SetPixels32(pixels);
            // No mipmaps, and the CPU-side copy is released once the texture is uploaded.
            cached.Apply(false, true);
            textures[name] = cached;
            // Drops the raw bytes; the patch stays cached in Info for its size and offset, which
            // Sprite still reads.
            patch.Pixels = null;
            return cached;
        }

        public Texture2D TryTexture(string name)
        {
            // A HUD that asks for the same missing patch every frame costs only a set lookup after
            // the first miss.
            if (string.IsNullOrEmpty(name) || unavailableTextures.Contains(name)) return null;
            try
            {
                var texture = Texture(name);
                if (texture == null) unavailableTextures.Add(name);
                return texture;
            }
            catch (Exception e)
            {
                unavailableTextures.Add(name);
                Debug.LogWarning("[KerbalDoom] Optional UI patch unavailable: " + name + " (" + e.Message + ")");
                return null;
            }
        }

        public Texture2D Flat(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string key = "flat:" + name;
            Texture2D cached;
            if (textures.TryGetValue(key, out cached)) return cached;
            if (unavailableTextures.Contains(key)) return null;
            var raw = Wad.Read(name);
            var pal = Wad.Read("PLAYPAL");
            // A flat must be exactly 64×64 one-byte palette indices, and the palette must hold 256
            // RGB triples; any index times 3 plus 2 is at most 767, so the palette is never read
            // past its end.
            if (raw == null || raw.Length != 4096 || pal == null || pal.Length < 768)
            {
                unavailableTextures.Add(key);
                return null;
            }
            var pixels = new Color32[4096];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    int source = raw[y * 64 + x] * 3;
                    // Same vertical flip as Texture; flats are opaque, so alpha is 255.
                    pixels[(63 - y) * 64 + x] = new Color32(pal[source], pal[source + 1], pal[source + 2], 255);
                }
            cached = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            cached.name = "KerbalDoom/Flat/" + name;
            cached.filterMode = FilterMode.Point;
            // Repeat wrapping lets a flat tile across a larger surface.
            cached.wrapMode = TextureWrapMode.Repeat;
            cached.SetPixels32(pixels);
            cached.Apply(false, true);
            textures[key] = cached;
            return cached;
        }

        public WadArchive.Patch Info(string name)
        {
            WadArchive.Patch patch;
            if (!patches.TryGetValue(name, out patch))
            {
                patch = Wad.DecodePatch(name);
                // A failed decode is not cached, so the next call tries again.
                if (patch != null)
                {
                    patches[name] = patch;
                    // The ground row is computed here because Texture later nulls the patch's
                    // pixels.
                    groundRows[name] = CombatRules.BottomOpaqueRow(patch);
                }
            }
            return patch;
        }

        public Sprite Sprite(string name)
        {
            if (name == null) return null;
            Sprite cached;
            if (sprites.TryGetValue(name, out cached)) return cached;
            var texture = Texture(name);
            if (texture == null) return null;
            var patch = Info(name);
            // The horizontal pivot is the patch's left offset as a fraction of its width, clamped
            // to 0..1. The vertical pivot turns the top-down ground row into a bottom-up fraction:
            // with height 50 and ground row 47, (50 − 1 − 47) / 50 = 0.04.
            var pivot = new Vector2(Mathf.Clamp01(patch.Left / (float)patch.Width),
                                    (patch.Height - 1 - groundRows[name]) / (float)patch.Height);
            // Uses 32 texture pixels per world unit and a full-rect mesh over the whole texture.
            cached = UnityEngine.Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                                   pivot, 32f, 0, SpriteMeshType.FullRect);
            sprites[name] = cached;
            return cached;
        }

        public AudioClip Sound(string name)
        {
            AudioClip cached;
            if (sounds.TryGetValue(name, out cached)) return cached;
            var sound = Wad.DecodeSound(name);
            if (sound == null) return null;
            // A mono clip whose length is the sample count at the decoded rate.
            cached = AudioClip.Create("KerbalDoom/" + name, sound.Samples.Length, 1, sound.Rate, false);
            cached.SetData(sound.Samples, 0);
            sounds[name] = cached;
            return cached;
        }

        // Decodes enemy sprites, weapon patches and sound effects up front.
        public void Preload()
        {
            bool mirrored;
            foreach (var spec in MonsterSpec.All)
            {
                // Looks up frame A, rotation 1 for each monster; the mirrored flag is ignored. A
                // missing monster sprite aborts the preload, whereas a null from Texture or Sound
                // below is ignored.
                string name = Wad.FindSprite(spec.Prefix, 'A', 1, out mirrored);
                if (name == null) throw new InvalidDataException("DOOM II sprite missing: " + spec.Prefix);
                Sprite(name);
            }
            foreach (var name in new[] { "PISGA0", "SHTGA0", "SHT2A0", "CHGGA0", "MISGA0",
                                         "PLSGA0", "SAWGA0", "BFGGA0", "STBAR" })
                Texture(name);
            foreach (var name in new[] { "DSPISTOL", "DSSHOTGN", "DSDSHTGN", "DSRLAUNC",
                                         "DSPLASMA", "DSBAREXP", "DSPLPAIN", "DSPDIEHI" })
                Sound(name);
        }

        public void Dispose()
        {
            // Sprites are destroyed before the textures they reference.
            foreach (var sprite in sprites.Values) UnityEngine.Object.Destroy(sprite);
            foreach (var texture in textures.Values) UnityEngine.Object.Destroy(texture);
            foreach (var sound in sounds.Values) UnityEngine.Object.Destroy(sound);
            sprites.Clear(); textures.Clear(); sounds.Clear(); patches.Clear(); groundRows.Clear(); unavailableTextures.Clear();
        }
    }
}
