/*
 * Reads game data from a WAD archive held in memory, and writes and reads saved floats in a
 * culture-independent form. The WadArchive constructor checks the header and directory, maps each
 * lump name to its offset and length, and then builds a sprite index from lump names that encode a
 * frame and a rotation. Later calls look lumps up by name: Read copies the raw bytes, DecodePatch
 * turns a picture into RGBA pixels through PLAYPAL, DecodeSound turns a DMX sound into floats, and
 * FindSprite resolves a frame and view angle to a lump name and a mirror flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
namespace KerbalDoom
{
    public static class SaveRules
    {
        /// <summary>
        /// The "R" round-trip format with the invariant culture keeps the exact float and uses '.'
        /// as the separator, so Read gets the same value back.
        /// </summary>
        public static string Format(float value) { return value.ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Unparsable text, NaN and infinities return fallback as given, without clamping. Other
        /// values are clamped, so Read("250", 1, 0, 100) yields 100.
        /// </summary>
        public static float Read(string text, float fallback, float min, float max)
        {
            float value;
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return Math.Max(min, Math.Min(max, value));
        }
    }
    public sealed class WadArchive
    {
        private struct Entry { public int Offset, Length; }
        public sealed class Patch { public int Width, Height, Left, Top; public byte[] Pixels; }
        public sealed class Sound { public int Rate; public float[] Samples; }
        private readonly byte[] data;
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> spriteNames = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<string> flippedSprites = new HashSet<string>(StringComparer.Ordinal);
        public IEnumerable<string> Names { get { return entries.Keys; } }
        public WadArchive(string path) : this(File.ReadAllBytes(path)) { }
        public WadArchive(byte[] bytes)
        {
            data = bytes;
            if (data == null || data.Length < 12) throw new InvalidDataException("Truncated WAD header");
            string type = Encoding.ASCII.GetString(data, 0, 4);
            if (type != "IWAD" && type != "PWAD") throw new InvalidDataException("Not a WAD file");
            int count = I32(4), offset = I32(8);
            // The long product keeps count * 16 from overflowing, so every directory entry read
            // below lies inside the array.
            if (count < 0 || count > 100000 || offset < 12 || offset + count * 16L > data.Length) throw new InvalidDataException("Invalid WAD directory");
            for (int i = 0; i < count; i++)
            {
                int p = offset + i * 16, off = I32(p), len = I32(p + 4);
                if (off < 0 || len < 0 || off + (long)len > data.Length) throw new InvalidDataException("Lump outside WAD");
                // Each directory entry is 16 bytes: offset, length, and an 8-byte name padded with
                // NULs. If a name repeats, it overwrites the earlier entry, so the last one in the
                // directory wins.
                string name = Encoding.ASCII.GetString(data, p + 8, 8).TrimEnd('\0'); entries[name] = new Entry { Offset = off, Length = len };
            }
            // Builds six-character keys from a four-letter prefix, a frame letter and a rotation
            // digit. A two-view name such as TROOA2A8 adds TROOA2 as drawn and TROOA8 as mirrored.
            // When two lumps share a key, whichever is visited later owns it and sets or clears
            // its flip flag.
            foreach (string raw in entries.Keys)
            {
                if (!(raw.Length == 6 || raw.Length == 8) || raw[5] < '0' || raw[5] > '8') continue;
                string key = raw.Substring(0, 6); spriteNames[key] = raw; flippedSprites.Remove(key);
                if (raw.Length == 8 && raw[7] >= '0' && raw[7] <= '8') { key = raw.Substring(0, 4) + raw.Substring(6, 2); spriteNames[key] = raw; flippedSprites.Add(key); }
            }
        }
        private int I32(int p) { return BitConverter.ToInt32(data, p); }
        public bool Contains(string name) { return entries.ContainsKey(name); }
        public byte[] Read(string name)
        {
            Entry entry;
            if (!entries.TryGetValue(name, out entry)) return null;
            byte[] bytes = new byte[entry.Length]; Buffer.BlockCopy(data, entry.Offset, bytes, 0, entry.Length); return bytes;
        }
        public Patch DecodePatch(string name)
        {
            // Only the first 768 bytes of PLAYPAL, one 256-colour RGB palette, are used. The patch
            // header holds unsigned 16-bit width and height and signed 16-bit left and top
            // offsets, followed by one 32-bit column offset per column.
            byte[] patch = Read(name), palette = Read("PLAYPAL");
            if (patch == null) return null;
            if (palette == null || palette.Length < 768 || patch.Length < 8) throw new InvalidDataException("Invalid palette/patch " + name);
            int width = BitConverter.ToUInt16(patch, 0), height = BitConverter.ToUInt16(patch, 2);
            if (width < 1 || height < 1 || width > 2048 || height > 2048 || patch.Length < 8 + 4 * width) throw new InvalidDataException("Invalid patch dimensions " + name);
            Patch result = new Patch { Width = width, Height = height, Left = BitConverter.ToInt16(patch, 4), Top = BitConverter.ToInt16(patch, 6), Pixels = new byte[width * height * 4] };
            for (int x = 0; x < width; x++)
            {
                int s = BitConverter.ToInt32(patch, 8 + x * 4), top = -1, guard = 0;
                if (s < 8 + width * 4 || s >= patch.Length) throw new InvalidDataException("Invalid column " + name);
                while (true)
                {
                    // Each post holds a start row, a pixel count, a pad byte, the pixels and
                    // another pad byte. A start row of 255 ends the column. The guard caps a
                    // column at height + 256 posts, so a column with no terminator cannot loop
                    // forever.
                    if (s >= patch.Length || ++guard > height + 256) throw new InvalidDataException("Unterminated column " + name); int y = patch[s++];
                    if (y == 255) break; if (s + 2 > patch.Length) throw new InvalidDataException("Truncated post " + name);
                    int count = patch[s++]; s++; if (s + count >= patch.Length) throw new InvalidDataException("Truncated pixels " + name);
                    // A start row that is not below the previous one is read as relative to it,
                    // which lets posts reach past row 254: after a post at 200, a start of 50
                    // becomes 250. Rows at or past height are dropped, and pixels that no post
                    // covers keep alpha 0.
                    if (y <= top) y += top; top = y;
                    for (int i = 0; i < count; i++)
                    {
                        int row = y + i; int rgb = patch[s + i] * 3;
                        if (row < height) { int o = (row * width + x) * 4; result.Pixels[o] = palette[rgb]; result.Pixels[o + 1] = palette[rgb + 1]; result.Pixels[o + 2] = palette[rgb + 2]; result.Pixels[o + 3] = 255; }
                    }
                    s += count + 1;
                }
            }
            return result;
        }
        public Sound DecodeSound(string name)
        {
            byte[] raw = Read(name);
            if (raw == null) return null;
            // DMX layout: format 3, sample rate, sample count, then unsigned 8-bit samples. The
            // decoder skips 16 bytes after the 8-byte header and drops 32 from the count, so the
            // count must be at least 33 to leave one sample. Sample 128 maps to 0, 0 maps to -1
            // and 255 maps to 0.992.
            if (raw.Length < 8 || BitConverter.ToUInt16(raw, 0) != 3) throw new InvalidDataException("Not a DMX sound: " + name);
            int rate = BitConverter.ToUInt16(raw, 2), count = BitConverter.ToInt32(raw, 4);
            if (rate < 1000 || rate > 96000 || count < 33 || count > raw.Length - 8) throw new InvalidDataException("Invalid sound length: " + name);
            float[] samples = new float[count - 32];
            for (int i = 0; i < samples.Length; i++) samples[i] = (raw[24 + i] - 128) / 128f;
            return new Sound { Rate = rate, Samples = samples };
        }
        public string FindSprite(string prefix, char frame, int rotation, out bool flip)
        {
            // A rotation-0 lump serves every view angle and is never mirrored. Otherwise the
            // rotation is turned into a digit character and looked up in the index the constructor
            // built.
            flip = false; string normal = prefix + frame + "0"; if (Contains(normal)) return normal;
            string key = prefix + frame + (char)('0' + rotation); string match;
            if (!spriteNames.TryGetValue(key, out match)) return null;
            flip = flippedSprites.Contains(key); return match;
        }
    }
}
