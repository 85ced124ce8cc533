/*
 * Unit tests that build small byte-level WAD images with the TestWad helpers and feed them to
 * WadArchive and DoomMapArchive, checking that decoding gives the expected values or throws
 * InvalidDataException. The later facts pin the results of WaveRules, SaveRules, CombatRules and
 * PartDamageState at chosen inputs, including the edges where values clamp or fall back. Each fact
 * builds its own archive or objects, so no state passes between tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static KerbalDoom.Tests.TestWad;

namespace KerbalDoom.Tests
{
    public class RulesTests
    {
        [Fact]
        public void WadArchiveRejectsBrokenFiles()
        {
            // Eight bytes is shorter than the twelve-byte header Build writes (four tag bytes,
            // lump count, directory offset), so construction must fail.
            Assert.Throws<InvalidDataException>(() => new WadArchive(new byte[8]));
            // Overwrites the IWAD tag that Build wrote into the first four bytes.
            byte[] bad = Build(new[] { L("A", new byte[4]) }); Encoding.ASCII.GetBytes("XWAD").CopyTo(bad, 0);
            Assert.Throws<InvalidDataException>(() => new WadArchive(bad));
            // Offset 8 holds the directory offset; pointing it at the file's own length puts the
            // sixteen-byte directory entry past the end.
            byte[] directory = Build(new[] { L("A", new byte[4]) }); BitConverter.GetBytes(directory.Length).CopyTo(directory, 8);
            Assert.Throws<InvalidDataException>(() => new WadArchive(directory));
            // Build lays this file out as header 0-11, lump data 12-15 and the directory at 16, so
            // 16 + 4 is the first entry's length field, and 1000 overruns the 32-byte file.
            byte[] lump = Build(new[] { L("A", new byte[4]) }); BitConverter.GetBytes(1000).CopyTo(lump, 16 + 4);
            Assert.Throws<InvalidDataException>(() => new WadArchive(lump));
        }

        [Fact]
        public void PatchPostsUseTheRelativeRowRule()
        {
            // One column of height 300: a post at row 200, then one whose start 50 is below the
            // last start, so it continues at 250.
            byte[] patch = { 1, 0, 44, 1, 0, 0, 0, 0, 12, 0, 0, 0, 200, 2, 0, 3, 4, 0, 50, 1, 0, 5, 0, 255 };
            WadArchive.Patch p = new WadArchive(Build(new[] { L("PLAYPAL", Palette()), L("P", patch) })).DecodePatch("P");
            Assert.Equal(300, p.Height);
            // The patch is one column wide, so pixel row r sits at r * 4 with alpha at +3; palette
            // index 3 reads back as 3 because Palette gives entry c the bytes c, c, c.
            Assert.Equal(255, p.Pixels[200 * 4 + 3]); Assert.Equal(3, p.Pixels[200 * 4]);
            // Row 250 is 200 + 50 from the second post, while row 202 lies just past the first
            // post's two pixels and stays transparent.
            Assert.Equal(255, p.Pixels[250 * 4 + 3]); Assert.Equal(0, p.Pixels[202 * 4 + 3]);
        }

        [Fact]
        public void SoundsAndMirroredSprites()
        {
            WadArchive wad = new WadArchive(Build(new[] { L("PLAYPAL", Palette()), L("DSX", Sound(0, 128, 255)), L("TROOA2A8", Patch(2, 2)) }));
            WadArchive.Sound s = wad.DecodeSound("DSX");
            // Unsigned samples 0, 128 and 255 come back as -1, 0 and 127/128, that is (b - 128) /
            // 128; 11025 is the rate Sound writes into the lump header.
            Assert.Equal(new[] { -1f, 0f, 127 / 128f }, s.Samples); Assert.Equal(11025, s.Rate);
            // The lump name carries two frame-rotation pairs: rotation 8 matches the second pair
            // and reports a flip, rotation 2 matches the first without one, and rotation 3 matches
            // neither.
            bool flip; Assert.Equal("TROOA2A8", wad.FindSprite("TROO", 'A', 8, out flip)); Assert.True(flip);
            Assert.Equal("TROOA2A8", wad.FindSprite("TROO", 'A', 2, out flip)); Assert.False(flip);
            Assert.Null(wad.FindSprite("TROO", 'A', 3, out flip));
        }

        [Fact]
        public void MapDataCellsAndSectors()
        {
            DoomMapData map = new DoomMapArchive(Build(Map("MAP07"))).Load("MAP07");
            // Six matches the six rooms and subsectors that Map builds.
            Assert.Equal(6, map.Cells.Count);
            // x 400 falls in the third room (288-512) and x 740 in the last (700-768).
            Assert.Equal(0, map.SectorAt(64, 64)); Assert.Equal(2, map.SectorAt(400, 64)); Assert.Equal(5, map.SectorAt(740, 10));
            // y 200 lies beyond the rooms' 128-unit depth.
            Assert.True(map.Contains(300, 100)); Assert.False(map.Contains(300, 200));
            Assert.Equal(0, map.MapFloorAt(64, 64));
            // Loading a map marker the archive lacks, or loading with the NODES lump removed, must
            // both throw.
            Assert.Throws<InvalidDataException>(() => new DoomMapArchive(Build(Map("MAP07"))).Load("MAP08"));
            Assert.Throws<InvalidDataException>(() => new DoomMapArchive(Build(Map("MAP07").Where(l => l.Key != "NODES"))).Load("MAP07"));
        }

        [Fact]
        public void MapDataRejectsBadIndexAndMissingStart()
        {
            var lumps = Map("MAP01").ToList();
            // THINGS records are five shorts, so byte 6 is the low byte of the first thing's type;
            // this turns the type 1 start into type 2 and leaves no start.
            byte[] things = lumps.First(l => l.Key == "THINGS").Value.ToArray(); things[6] = 2;
            Assert.Throws<InvalidDataException>(() => new DoomMapArchive(Build(lumps.Select(l => l.Key == "THINGS" ? L("THINGS", things) : l))).Load("MAP01"));
            // The first LINEDEFS short is the start vertex, and 99 exceeds the fourteen vertices
            // Map writes.
            byte[] lines = lumps.First(l => l.Key == "LINEDEFS").Value.ToArray(); lines[0] = 99;
            Assert.Throws<InvalidDataException>(() => new DoomMapArchive(Build(lumps.Select(l => l.Key == "LINEDEFS" ? L("LINEDEFS", lines) : l))).Load("MAP01"));
        }

        [Fact]
        public void WaveRules()
        {
            // Size grows from 5 at wave 0 to 23 at wave 10 and stays at 30 even for int.MaxValue.
            Assert.Equal(5, KerbalDoom.WaveRules.Size(0)); Assert.Equal(23, KerbalDoom.WaveRules.Size(10)); Assert.Equal(30, KerbalDoom.WaveRules.Size(int.MaxValue));
            Assert.True(KerbalDoom.WaveRules.Boss(5)); Assert.False(KerbalDoom.WaveRules.Boss(0));
            Assert.Equal(new[] { 4, 7, 8 }, new[] { 2, 4, 5 }.Select(KerbalDoom.WaveRules.EnemyTier));
            // 390 gets 10, which stops exactly at 400, while 450 is already past 400 and gets
            // nothing.
            Assert.Equal(10, KerbalDoom.WaveRules.ReloadAmount(390, 400, 100)); Assert.Equal(0, KerbalDoom.WaveRules.ReloadAmount(450, 400, 100));
            // Without the true flag the wave steps back one, but it never goes below zero.
            Assert.Equal(3, KerbalDoom.WaveRules.ResumeWave(4, false)); Assert.Equal(4, KerbalDoom.WaveRules.ResumeWave(4, true)); Assert.Equal(0, KerbalDoom.WaveRules.ResumeWave(0, false));
        }

        [Fact]
        public void SaveRulesClampAndFallBack()
        {
            // 9.5 clamps to the upper bound 6, while NaN and unparsable text both fall back to the
            // default 2.
            Assert.Equal(6f, SaveRules.Read("9.5", 2, .2f, 6)); Assert.Equal(2f, SaveRules.Read("NaN", 2, .2f, 6)); Assert.Equal(2f, SaveRules.Read("abc", 2, .2f, 6));
            // Format and Read must round-trip 0.1 exactly.
            Assert.Equal(0.1f, SaveRules.Read(SaveRules.Format(0.1f), 2, 0, 6));
        }

        [Fact]
        public void CombatRulesAndPartDamage()
        {
            // Kerbin and a true second argument are each refused; on Mun the last argument flips
            // the result between 39 (allowed) and 40 (refused).
            Assert.False(CombatRules.AmbientAllowed("Kerbin", false, true, true, false, 1));
            Assert.False(CombatRules.AmbientAllowed("Mun", true, true, true, false, 1));
            Assert.False(CombatRules.AmbientAllowed("Mun", false, true, true, false, 40));
            Assert.True(CombatRules.AmbientAllowed("Mun", false, true, true, false, 39));
            // 0.5 gives 120, and the result clamps to 60 for inputs below the range and to 1000
            // above it.
            Assert.Equal(120f, CombatRules.PartDurability(.5f)); Assert.Equal(60f, CombatRules.PartDurability(-3)); Assert.Equal(1000f, CombatRules.PartDurability(100));
            PartDamageState part = new PartDamageState(0);
            // A part built from 0 starts at 60 health; negative damage changes nothing, 70 damage
            // floors health at 0, and a destroyed part keeps returning true.
            Assert.False(part.Apply(-10)); Assert.Equal(60f, part.Health); Assert.True(part.Apply(70)); Assert.Equal(0f, part.Health); Assert.True(part.Apply(0));
            WadArchive.Patch ready = new WadArchive.Patch { Width = 40, Height = 20, Left = -10, Top = -100 };
            // With the last argument 2, the width doubles the patch's 40 to 80, and X works out to
            // 320 - 60 + 20 = 280.
            CombatRules.Placement p = CombatRules.WeaponPlacement(ready, ready, 640, 480, 64, 2);
            Assert.Equal(320 + (-10 - 20) * 2 + 20, p.X); Assert.Equal(80, p.Width);
        }
    }
}
