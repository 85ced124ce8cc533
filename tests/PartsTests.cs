/*
 * Checks the rules underneath the jobs one unit at a time: settings clamping and saving, scenario
 * save and load, stock-inventory stacking, map doors, keys, lifts and saved map state, easter-egg
 * triggers, WAD asset decoding, weapon reach and status-bar layout. Most tests still build a Game
 * for the temp folder and host, then call plug-in types directly. The World helper writes a small
 * map WAD over the test WAD and builds a DoomMapWorld on the Mun, so map tests share its layout
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static KerbalDoom.Tests.TestWad;

namespace KerbalDoom.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class PartsTests
    {
        [Fact]
        public void GlobalSettingsClampNormaliseAndKeepUnreadableFiles()
        {
            // Sensitivity 99 is clamped to 6, the unknown key falls back to F8, "f7" becomes F7,
            // ambientLimit 0 is raised to 1, and revision 12 is kept.
            using (Game g = new Game(extra: "sensitivity = 99\ntoggleKey = Bogus\nmenuKey = f7\nambientLimit = 0\nglobalRevision = 12"))
            {
                DoomGlobalSettings s = DoomGlobalSettings.Load();
                Assert.Equal((6f, "F8", "F7", 1, 12L), (s.Sensitivity, s.ToggleKey, s.MenuKey, s.AmbientLimit, s.Revision));
                // F9 and f9 name the same key; after saving, both keys hold the defaults F8 and
                // F7, and the NaN grace is written as 30.
                s.ToggleKey = "F9"; s.MenuKey = "f9"; s.LandingGrace = float.NaN; s.Save();
                ConfigNode saved = ConfigNode.Load(g.Settings).GetNode("KERBAL_DOOM");
                Assert.Equal(("F8", "F7", "30"), (saved.GetValue("toggleKey"), saved.GetValue("menuKey"), saved.GetValue("landingGrace")));
                // Saving stamps the revision with the current UTC ticks and makes this instance
                // the current settings.
                Assert.True(s.Revision > DateTime.UtcNow.Ticks - TimeSpan.TicksPerMinute); Assert.Same(s, DoomGlobalSettings.Current);
                // An unclosed node makes Save throw and leaves the file exactly as it was.
                File.WriteAllText(g.Settings, "KERBAL_DOOM\n{\n");
                Assert.Throws<InvalidDataException>(() => s.Save());
                Assert.Equal("KERBAL_DOOM\n{\n", File.ReadAllText(g.Settings));
            }
        }

        /// <summary>
        /// Values written by OnSave load back unchanged, the imported map is held as a copy, and
        /// out-of-range edits are clamped.
        /// </summary>
        [Fact]
        public void ScenarioRoundTripClampsAndCopies()
        {
            using (Game g = new Game())
            {
                DoomScenario a = new GameObject("a").AddComponent<DoomScenario>();
                MarineState m = a.Marine("Val"); m.Health = 55; m.Armor = 20; m.Weapon = 3; m.Ammo[2] = 7;
                a.BestWave = 4; a.Defending = true; a.DefendedVessel = "x"; a.WavePending = false; a.ImportedMap = new ConfigNode("DOOM_MAP"); a.ImportedMap.AddValue("map", "MAP02");
                ConfigNode node = new ConfigNode("SCENARIO"); a.OnSave(node);
                DoomScenario b = new GameObject("b").AddComponent<DoomScenario>(); b.OnLoad(node);
                MarineState r = b.Marine("Val");
                Assert.Equal((55, 20, 3, 7, 4, true, "x", false), (r.Health, r.Armor, r.Weapon, r.Ammo[2], b.BestWave, b.Defending, b.DefendedVessel, b.WavePending));
                // Editing the source node after loading leaves b's map at MAP02.
                node.GetNode("DOOM_MAP").SetValue("map", "MAP09");
                Assert.Equal("MAP02", b.ImportedMap.GetValue("map"));
                // Health 0 becomes 1, ammo0 9999 becomes 400, weapon 12 becomes 7, wave -4 becomes
                // 0 and sensitivity 40 becomes 6. The unnamed MARINE is dropped, leaving one
                // marine, and WavePending defaults to true.
                ConfigNode edited = ConfigNode.Parse("MARINE\n{\nname = Val\nhealth = 0\nammo0 = 9999\nweapon = 12\n}\nMARINE\n{\nhealth = 5\n}\nwave = -4\nsensitivity = 40\n");
                DoomScenario c = new GameObject("c").AddComponent<DoomScenario>(); c.OnLoad(edited);
                r = c.Marine("Val");
                Assert.Equal((1, 400, 7, 0, 6f, true, 1), (r.Health, r.Ammo[0], r.Weapon, c.Wave, c.Sensitivity, c.WavePending, c.Marines.Count));
                Assert.Null(c.ImportedMap);
            }
        }

        [Fact]
        public void InventoryStacksFillsAndConsumes()
        {
            using (Game g = new Game())
            {
                g.Run("scene flight");
                Vessel ship = g.Host.Ship; ModuleInventoryPart[] c = DoomInventory.Containers(ship).ToArray();
                // Two gives of the same item stack in slot 0 of the first container: stack 2, one
                // slot used.
                Assert.True(DoomInventory.Give(ship, "kdBullets")); Assert.True(DoomInventory.Give(ship, "kdBullets"));
                Assert.Equal((2, 1), (c[0].GetStackAmountAtSlot(0), c[0].slotParts.Count(p => p != null)));
                Assert.False(DoomInventory.Give(ship, "kdNothing"));
                // A medkit placed at slot 4 of the second container is found and consumed once;
                // the second consume fails.
                c[1].StoreCargoPartAtSlot("kdMedkit", 4);
                Assert.True(DoomInventory.Consume(ship, "kdMedkit")); Assert.Equal(0, DoomInventory.Count(ship, "kdMedkit")); Assert.False(DoomInventory.Consume(ship, "kdMedkit"));
                Assert.False(DoomInventory.Owns(ship, 7)); Assert.False(DoomInventory.Owns(ship, -1));
                Vessel kerbal = g.Host.Kerbal;
                // After these four weapons the kerbal's inventory takes no chaingun, and Owns
                // reports weapon 7.
                foreach (string w in new[] { "kdRocketLauncher", "kdBfg", "kdPlasma", "kdPistol" }) DoomInventory.Give(kerbal, w);
                Assert.False(DoomInventory.Give(kerbal, "kdChaingun"));
                // A kerbal's key is its name and a ship's key is "IVA:" plus its id.
                Assert.True(DoomInventory.Owns(kerbal, 7)); Assert.Equal("Jebediah Kerman", DoomInventory.KerbalKey(kerbal)); Assert.Equal("IVA:" + ship.id, DoomInventory.KerbalKey(ship));
            }
        }

        /// <summary>
        /// Overwrites the test WAD with a palette, an empty PNAMES lump and MAP01, with or without
        /// a lift, then builds the map on the Mun at (0, 30, 0) facing +z.
        /// </summary>
        static DoomMapWorld World(Game g, bool lift)
        {
            File.WriteAllBytes(g.Wad, Build(new[] { L("PLAYPAL", Palette()), L("PNAMES", new byte[4]) }.Concat(Map("MAP01", lift))));
            g.Run("scene flight");
            return new DoomMapWorld(g.Wad, "MAP01", g.Host.Mun, new Vector3(0, 30, 0), Vector3.forward);
        }

        [Fact]
        public void MapDoorsKeysAndSavedState()
        {
            using (Game g = new Game())
            {
                DoomMapWorld map = World(g, false);
                // Using the door at map (500, 64) without a key reports that the blue key is
                // needed.
                map.Tick(.02f, map.MapToWorld(500, 64) + Vector3.up, true, true);
                Assert.Equal("Нужен синий ключ", map.Status);
                map.Tick(.02f, map.MapToWorld(240, 64) + Vector3.up, true, true);
                Assert.Equal("Дверь открывается", map.Status);
                // 100 ticks of 0.02 s give the door at (240, 64) 2 s to move before the state is
                // captured.
                for (int i = 0; i < 100; i++) map.Tick(.02f, map.MapToWorld(240, 64) + Vector3.up, true, false);
                string state = map.CaptureState();
                // The state begins with version v1, key count 0 and completed 0, followed by one
                // entry per moving sector.
                Assert.StartsWith("v1|0|0|1:124:124:0", state);
                map.Tick(.02f, map.MapToWorld(400, 64) + Vector3.up * .5f, true, false);
                // Passing (400, 64) takes one key; SetKeys(15) is reduced to 7.
                Assert.Equal(1, map.Keys); map.SetKeys(15); Assert.Equal(7, map.Keys);
                map.Dispose();
                DoomMapWorld again = World(g, false);
                // An unknown version v2 is ignored, so keys stay 0 and the map is not completed.
                again.RestoreState("v2|1|1|");
                Assert.Equal((0, false), (again.Keys, again.Completed));
                // Out-of-range numbers are clamped: 900 becomes 124, -5 becomes 0 and 99 becomes
                // 5, while the entry with "x" is skipped.
                again.RestoreState("v1|1|1|1:900:-5:99;3:x:0:0");
                Assert.Equal((1, true), (again.Keys, again.Completed));
                Assert.StartsWith("v1|1|1|1:124:0:5", again.CaptureState());
            }
        }

        /// <summary>
        /// Crossing x 700 on the way from 690 to 710 starts the lift at (740, 64).
        /// </summary>
        [Fact]
        public void WalkOverLiftLowersAndReturns()
        {
            using (Game g = new Game())
            {
                DoomMapWorld map = World(g, true);
                Assert.Equal(64, map.MapFloorAt(740, 64));
                map.Tick(.02f, map.MapToWorld(690, 64) + Vector3.up, true, false);
                map.Tick(.02f, map.MapToWorld(710, 64) + Vector3.up, true, false);
                Assert.Equal("Платформа движется", map.Status);
                // 100 ticks of 0.02 s give 2 s, enough to lower the lift floor from 64 to 0.
                for (int i = 0; i < 100; i++) map.Tick(.02f, map.MapToWorld(600, 64), true, false);
                Assert.Equal(0, map.MapFloorAt(740, 64), 3);
                // 400 more ticks, 8 s, bring it back to 64, and the map is still not completed.
                for (int i = 0; i < 400; i++) map.Tick(.02f, map.MapToWorld(600, 64), true, false);
                Assert.Equal(64, map.MapFloorAt(740, 64), 3); Assert.False(map.Completed);
            }
        }

        [Fact]
        public void EasterEggRulesAndCooldown()
        {
            using (Game g = new Game())
            {
                // Reset clears the trigger history and the clock starts at 100 s, so the calls
                // below run from a known state.
                List<string> quips = new List<string>(); DoomEasterEggs.Reset(); Time.realtimeSinceStartup = 100f;
                DoomEasterEggs.Tick(true, 0, 0, quips.Add);
                Assert.Empty(quips);
                // Only the second call, with 0 and 42, posts a quip: the quip for "42".
                DoomEasterEggs.Tick(true, 3, 41, quips.Add); DoomEasterEggs.Tick(true, 0, 42, quips.Add);
                Assert.Equal(new[] { DoomEasterEggs.Quip("42") }, quips);
                // At 120 s the calls with false and with 5 post nothing, while the later call with
                // true, 0 and 69 posts the "69" quip.
                Time.realtimeSinceStartup = 120f; DoomEasterEggs.Tick(false, 0, 69, quips.Add); DoomEasterEggs.Tick(true, 5, 42, quips.Add);
                Assert.Single(quips);
                DoomEasterEggs.Tick(true, 0, 69, quips.Add);
                Assert.Equal(DoomEasterEggs.Quip("69"), quips.Last());
                // The main-menu quip is one of these five lines.
                Assert.Contains(DoomEasterEggs.Quip("mainmenu"), new[] { "Да, эта ракета запускает DOOM.", "All your orbit are belong to us.", "Ответ: 42. Вопрос всё ещё на орбите.", "404: аэродинамика не найдена. Демоны найдены.", "За пределами атмосферы никто не услышит твой ping." });
            }
        }

        [Fact]
        public void AssetsDecodeCacheAndRefuseIncompleteWads()
        {
            using (Game g = new Game())
            {
                DoomAssets assets = new DoomAssets(g.Wad);
                Texture2D t = assets.Texture("TROOA0");
                // The texture is named with the "KerbalDoom/" prefix and is cached, so a second
                // request returns the same object.
                Assert.Equal((16, 32, "KerbalDoom/TROOA0"), (t.width, t.height, t.name)); Assert.Same(t, assets.Texture("TROOA0"));
                // The pivot (8, 0) is the middle of the 16-pixel width at the bottom edge.
                Assert.Equal(new Vector2(8, 0), assets.Sprite("TROOA0").pivot);
                // Missing names give null, and STBAR is not returned as a flat, while GRNROCK is
                // 64 wide.
                Assert.Null(assets.TryTexture("NOPE")); Assert.Null(assets.Flat("STBAR")); Assert.Equal(64, assets.Flat("GRNROCK").width);
                // Three samples at 11025 Hz last 3 / 11025 s.
                Assert.Equal(3f / 11025f, assets.Sound("DSPISTOL").length, 6);
                // A WAD holding only the palette and one POSS frame fails Preload with a message
                // ending in "SPOS".
                File.WriteAllBytes(g.Wad, Build(new[] { L("PLAYPAL", Palette()), L("POSSA0", Patch(4, 4)) }));
                Assert.EndsWith("SPOS", Assert.Throws<InvalidDataException>(() => new DoomAssets(g.Wad).Preload()).Message);
            }
        }

        [Fact]
        public void ChainsawReachesShortAndRocketsSplash()
        {
            using (Game g = new Game())
            {
                // Five soldiers are placed 6 m away and the test HP button is used before entering
                // combat.
                g.Run("scene flight", "key F7", "click 5", "slider 1 6", "click +  Зомби-солдат", "click Тест: HP", "key F7", "key F8");
                DoomInventory.Give(g.Host.Kerbal, "kdChainsaw"); DoomInventory.Give(g.Host.Kerbal, "kdRocketLauncher");
                // Weapon 7 fires for 30 frames, yet every soldier keeps health 20.
                g.Run("frames 50", "key Alpha7", "hold Mouse0", "frames 30", "release Mouse0");
                Assert.All(g.Enemies, e => Assert.Equal(20, e.Health));
                // One rocket leaves ammo slot 2 at 49 and kills at least two soldiers.
                g.Run("key Alpha5", "hold Mouse0", "frames 30", "release Mouse0");
                Assert.Equal(49, g.Field<int[]>("ammo")[2]);
                Assert.True(g.Enemies.Count(e => e.Dead) >= 2);
            }
        }

        [Fact]
        public void MapsAreRefusedHighAboveTheGround()
        {
            using (Game g = new Game())
            {
                g.Run("scene flight");
                // A kerbal 600 above the terrain and not landed is refused a map.
                g.Host.Kerbal.Landed = false; g.Host.Kerbal.heightFromTerrain = 600;
                g.Run("key F7", "click Карты DOOM", "click Загрузить карту рядом");
                Assert.Contains("Для ходьбы по карте выбери поверхность", g.Output); Assert.Null(g.Field<DoomMapWorld>("mapWorld"));
            }
        }

        [Fact]
        public void StatusBarDrawsRocketsAboveCells()
        {
            using (Game g = new Game())
            {
                g.Run("scene flight", "key F8");
                // Rocket and cell counts of 3 and 4 give distinct digit textures to find.
                int[] ammo = g.Field<int[]>("ammo"); ammo[2] = 3; ammo[3] = 4;
                g.Run("frames 1");
                // 1280x720 draws the bar at 3x from y 624: rockets on row 17, cells on row 23.
                Assert.Contains(GUI.Drawn, d => d.StartsWith("texture: KerbalDoom/STYSNUM3 (x:1012, y:675"));
                // The cells row lies at 624 + 23 × 3 = 693, in the same column as the rockets.
                Assert.Contains(GUI.Drawn, d => d.StartsWith("texture: KerbalDoom/STYSNUM4 (x:1012, y:693"));
            }
        }
    }
}
