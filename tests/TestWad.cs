/*
 * Builds in-memory WAD images byte by byte for tests. Build packs named lumps behind a twelve-byte
 * header and appends a directory of sixteen-byte entries. Palette, Patch, Sound and Map produce
 * lump contents in the little-endian record layouts that the archive readers parse. Game gathers a
 * lump for every name the jobs read, plus a map, into one WAD. Map assembles a six-room level
 * whose sectors, sides, lines, segs, subsectors and nodes all refer to each other by index, so
 * changing one table usually means adjusting the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace KerbalDoom.Tests
{
    /// <summary>Writes WADs from named lumps, and the lumps the jobs read.</summary>
    static class TestWad
    {
        /// <summary>
        /// Lumps keep their enumeration order. For one four-byte lump "A" the result is 32 bytes:
        /// header 0-11, data 12-15, and an entry at 16 holding offset 12, length 4 and the
        /// null-padded name.
        /// </summary>
        public static byte[] Build(IEnumerable<KeyValuePair<string, byte[]>> lumps, string type = "IWAD")
        {
            MemoryStream data = new MemoryStream(); List<(int, int, string)> dir = new List<(int, int, string)>();
            // Each offset is recorded before its lump is queued, as 12 plus the bytes already
            // queued.
            foreach (var l in lumps) { dir.Add((12 + (int)data.Length, l.Value.Length, l.Key)); data.Write(l.Value, 0, l.Value.Length); }
            MemoryStream wad = new MemoryStream(); BinaryWriter w = new BinaryWriter(wad);
            // The directory offset equals the header size plus all lump data, so the directory
            // directly follows the data.
            w.Write(Encoding.ASCII.GetBytes(type)); w.Write(dir.Count); w.Write(12 + (int)data.Length); w.Write(data.ToArray());
            // BinaryWriter writes the ints little-endian, and names are padded with nulls to eight
            // bytes.
            foreach (var (offset, length, name) in dir) { w.Write(offset); w.Write(length); w.Write(Encoding.ASCII.GetBytes(name.PadRight(8, '\0'))); }
            return wad.ToArray();
        }
        public static KeyValuePair<string, byte[]> L(string name, byte[] data) => new KeyValuePair<string, byte[]>(name, data);
        /// <summary>
        /// The three bytes of entry c share the same i / 3, so entry c is c, c, c and every index
        /// decodes to a grey level equal to itself.
        /// </summary>
        public static byte[] Palette() { byte[] p = new byte[768]; for (int i = 0; i < 768; i++) p[i] = (byte)(i / 3); return p; }
        /// <summary>A patch filled with palette index colour, one post per column.</summary>
        public static byte[] Patch(int width, int height, byte colour = 7, short left = 0, short top = 0)
        {
            MemoryStream m = new MemoryStream(); BinaryWriter w = new BinaryWriter(m);
            w.Write((ushort)width); w.Write((ushort)height); w.Write(left); w.Write(top);
            // Column data starts after the eight-byte header and one four-byte offset per column;
            // each column then takes height + 5 bytes.
            int column = 8 + 4 * width, size = height + 5;
            for (int x = 0; x < width; x++) w.Write(column + x * size);
            // One post per column: start row 0, length, a pad byte, the pixels, a closing pad
            // byte, then 255 to end the column.
            for (int x = 0; x < width; x++) { w.Write((byte)0); w.Write((byte)height); w.Write((byte)0); for (int y = 0; y < height; y++) w.Write(colour); w.Write((byte)0); w.Write((byte)255); }
            return m.ToArray();
        }
        public static byte[] Sound(params byte[] samples)
        {
            // The header holds format 3 and rate 11025 as ushorts, then an int count of the
            // samples plus 32.
            byte[] s = new byte[8 + 32 + samples.Length]; BitConverter.GetBytes((ushort)3).CopyTo(s, 0); BitConverter.GetBytes((ushort)11025).CopyTo(s, 2);
            // Samples start at 24, so 16 zero bytes sit between the 8-byte header and the samples
            // and 16 more follow them; the count's extra 32 covers both.
            BitConverter.GetBytes(samples.Length + 32).CopyTo(s, 4); samples.CopyTo(s, 24); return s;
        }
        static readonly string[] Monsters = { "POSS", "SPOS", "TROO", "SARG", "HEAD", "SKEL", "CPOS", "BOS2", "CYBR" };
        /// <summary>Every lump the jobs read: palette, monster frames, weapons, status bar, HUD font, sounds, pickups and a map.</summary>
        public static byte[] Game()
        {
            List<KeyValuePair<string, byte[]>> l = new List<KeyValuePair<string, byte[]>> { L("PLAYPAL", Palette()) };
            // Each frame name ends in rotation 0.
            foreach (string m in Monsters) foreach (char f in "ABCDEFGHIJKLMNOPQ") l.Add(L(m + f + "0", Patch(16, 32, 9, 8, 30)));
            foreach (string w in new[] { "PISG", "SHTG", "SHT2", "CHGG", "MISG", "PLSG", "SAWG", "BFGG" }) l.Add(L(w + "A0", Patch(40, 30, 5, -140, -140)));
            // STBAR is 320x32, and the other status and title graphics are 20x10.
            foreach (string p in new[] { "STBAR", "STARMS", "STTPRCNT", "STFST00", "STFST01", "STFST02", "STFOUCH0", "STKEYS0", "M_DOOM" }) l.Add(L(p, Patch(p == "STBAR" ? 320 : 20, p == "STBAR" ? 32 : 10)));
            for (int d = 0; d < 10; d++) { l.Add(L("STTNUM" + d, Patch(14, 16))); l.Add(L("STYSNUM" + d, Patch(4, 6))); l.Add(L("STGNUM" + d, Patch(4, 6))); }
            // HUD font glyphs for character codes 33 to 95, named with three-digit codes such as
            // STCFN033.
            for (int c = 33; c <= 95; c++) l.Add(L("STCFN" + c.ToString("000"), Patch(6, 7)));
            foreach (string s in new[] { "SHOTA0", "SGN2A0", "MGUNA0", "LAUNA0", "PLASA0", "CSAWA0", "BFUGA0", "CLIPA0", "SHELA0", "ROCKA0", "CELLA0", "MEDIA0", "ARM1A0", "BKEYA0", "PUFFA0", "BLUDA0", "BAL1A0", "MISLA1" }) l.Add(L(s, Patch(8, 8)));
            // 4096 zero bytes, the size of a 64x64 flat.
            l.Add(L("GRNROCK", new byte[4096]));
            foreach (string s in new[] { "DSPISTOL", "DSSHOTGN", "DSDSHTGN", "DSRLAUNC", "DSPLASMA", "DSBAREXP", "DSPLPAIN", "DSPDIEHI", "DSFIRSHT", "DSBGDTH1", "DSWPNUP", "DSITEMUP", "DSSWTCHN", "DSNOWAY", "DSSAWHIT", "DSBFG", "DSCYBDTH", "DSPODTH1" }) l.Add(L(s, Sound(128, 255, 0)));
            l.Add(L("PNAMES", new byte[4]));
            l.AddRange(Map("MAP01"));
            return Build(l);
        }
        /// <summary>
        /// Concatenates every row's shorts in order, with nothing between rows, so the record size
        /// comes from the row length.
        /// </summary>
        static byte[] Records(IEnumerable<short[]> rows) { MemoryStream m = new MemoryStream(); BinaryWriter w = new BinaryWriter(m); foreach (short[] r in rows) foreach (short v in r) w.Write(v); return m.ToArray(); }
        static byte[] Name(string n) => Encoding.ASCII.GetBytes(n.PadRight(8, '\0'));
        /// <summary>
        /// Six rooms in a row along x (0..768, y 0..128): start room, a door (x 256), a room with a
        /// blue key and a shotgun, a blue-locked door (x 512), a room with an imp, and an exit line at x 700
        /// (with lift, a walk-over lift line there instead, lowering the last room from 64).
        /// </summary>
        public static IEnumerable<KeyValuePair<string, byte[]>> Map(string name, bool lift = false)
        {
            // Seven x boundaries make six rooms; vertex 2i is (xs[i], 0) and vertex 2i + 1 is
            // (xs[i], 128).
            int[] xs = { 0, 256, 288, 512, 544, 700, 768 }; int rooms = xs.Length - 1;
            // Each thing is x, y, angle, type, flags; types 1, 5, 2001 and 3001 give the start,
            // blue key, shotgun and imp from the summary.
            var things = new List<short[]> { new short[] { 64, 64, 0, 1, 7 }, new short[] { 400, 64, 0, 5, 7 }, new short[] { 450, 70, 0, 2001, 7 }, new short[] { 640, 64, 180, 3001, 7 } };
            var vertices = xs.SelectMany(x => new[] { new short[] { (short)x, 0 }, new short[] { (short)x, 128 } }).ToList();
            MemoryStream sectors = new MemoryStream(), sides = new MemoryStream(); BinaryWriter sw = new BinaryWriter(sectors), dw = new BinaryWriter(sides);
            // Door rooms 1 and 3 start shut, with ceiling 0 on floor 0. Only the lifted last room
            // gets floor 64 and tag 1, which matches the tag 1 that Line gives special 88.
            for (int s = 0; s < rooms; s++) { bool door = s == 1 || s == 3; sw.Write((short)(lift && s == 5 ? 64 : 0)); sw.Write((short)(door ? 0 : 128)); sw.Write(Name("FLOOR0_1")); sw.Write(Name("CEIL1_1")); sw.Write((short)160); sw.Write((short)0); sw.Write((short)(lift && s == 5 ? 1 : 0)); }
            // A sidedef is x and y offsets, upper, lower "-", middle, then the sector index.
            void Side(int sector, string middle, string upper) { dw.Write((short)0); dw.Write((short)0); dw.Write(Name(upper)); dw.Write(Name("-")); dw.Write(Name(middle)); dw.Write((short)sector); }
            var lines = new List<short[]>(); var segs = new List<short[]>(); int sideCount = 0;
            int Line(int a, int b, int special, int right, int left, string middle, string upper)
            {
                // Each call appends one or two sidedefs and takes their indices from sideCount, so
                // SIDEDEFS order matches the indices in LINEDEFS.
                Side(right, middle, upper); int r = sideCount++, l = -1; if (left >= 0) { Side(left, "-", upper); l = sideCount++; }
                // Flags are 4 for two-sided and 1 for one-sided lines, and a missing left side is
                // stored as 0xffff; the new line's index is returned.
                lines.Add(new short[] { (short)a, (short)b, (short)(left >= 0 ? 4 : 1), (short)special, (short)(special == 88 ? 1 : 0), (short)r, unchecked((short)(l < 0 ? 0xffff : l)) }); return lines.Count - 1;
            }
            int[] boundary = new int[xs.Length];
            // Inner boundary i runs from (xs[i], 128) down to (xs[i], 0), so its right side faces
            // room i - 1 and its left side faces room i. The specials 1, 26, and 52 or 88 mark the
            // door, the blue door, and the exit or lift line.
            for (int i = 0; i < xs.Length; i++)
                boundary[i] = i == 0 ? Line(0, 1, 0, 0, -1, "STARTAN2", "-") : i == xs.Length - 1 ? Line(2 * i + 1, 2 * i, 0, rooms - 1, -1, "STARTAN2", "-")
                    : Line(2 * i + 1, 2 * i, i == 1 ? 1 : i == 3 ? 26 : i == 5 ? (lift ? 88 : 52) : 0, i - 1, i, "-", "BIGDOOR1");
            var subsectors = new List<short[]>();
            for (int s = 0; s < rooms; s++)
            {
                // Top and bottom walls run so that their right sides face into room s, giving each
                // room a clockwise outline.
                int top = Line(2 * s + 1, 2 * s + 3, 0, s, -1, "STARTAN2", "-"), bottom = Line(2 * s + 2, 2 * s, 0, s, -1, "STARTAN2", "-"); int first = segs.Count;
                // Direction is 1 for rooms after the first, because their west boundary runs from
                // vertex 2s + 1 to 2s, against this seg, leaving the room on that line's left
                // side.
                segs.Add(new short[] { (short)(2 * s), (short)(2 * s + 1), 0, (short)boundary[s], (short)(s == 0 ? 0 : 1), 0 });
                segs.Add(new short[] { (short)(2 * s + 1), (short)(2 * s + 3), 0, (short)top, 0, 0 });
                segs.Add(new short[] { (short)(2 * s + 3), (short)(2 * s + 2), 0, (short)boundary[s + 1], 0, 0 });
                segs.Add(new short[] { (short)(2 * s + 2), (short)(2 * s), 0, (short)bottom, 0, 0 });
                // Each subsector holds exactly four segs, starting at first.
                subsectors.Add(new short[] { 4, (short)first });
            }
            var nodes = new List<short[]>();
            // Node k splits at x = xs[k + 1] along +y. Its right child is subsector k + 1 (0x8000
            // marks a subsector), and its left child is node k - 1, or subsector 0 when k is 0.
            // From the last node, (400, 64) goes west at 700, 544 and 512, then east at 288,
            // reaching subsector 2.
            for (int k = 0; k < rooms - 1; k++)
                nodes.Add(new short[] { (short)xs[k + 1], 0, 0, 128, 0, 0, 0, 0, 0, 0, 0, 0, unchecked((short)(0x8000 | (k + 1))), unchecked((short)(k == 0 ? 0x8000 : k - 1)) });
            // The zero-length lump named after the map marks the start of the map lumps that
            // follow it.
            return new[] { L(name, new byte[0]), L("THINGS", Records(things)), L("LINEDEFS", Records(lines)), L("SIDEDEFS", sides.ToArray()), L("VERTEXES", Records(vertices)),
                L("SEGS", Records(segs)), L("SSECTORS", Records(subsectors)), L("NODES", Records(nodes)), L("SECTORS", sectors.ToArray()) };
        }
    }
}
