/*
 * Plays whole player jobs through the example host: each test builds a fresh Game, feeds host
 * commands such as scene, key, click, slider and frames in order, then checks the log, the drawn
 * GUI lines, saved files or private addon fields. Commands are order-dependent, because a click
 * only reaches a window or tab opened by an earlier key or click. Several tests open a second Game
 * to check the same job with different settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace KerbalDoom.Tests
{
    /// <summary>One test a job, run as a player runs it through the example host.</summary>
    public class JobTests
    {
        /// <summary>
        /// Starts without a settings file, so the main menu first reports that the WAD is missing,
        /// then reads it once the path is typed.
        /// </summary>
        [Fact]
        public void MainMenuSettingsAreEditedAndSaved()
        {
            using (Game g = new Game(settings: false))
            {
                g.Run("scene mainmenu", "click KERBAL DOOM", "screen");
                Assert.Contains("DOOM2.WAD не найден", g.Output);
                g.Run("type " + g.Wad, "click Прочитать WAD", "frames 1");
                string drawn = string.Join("\n", GUI.Drawn);
                Assert.Contains("texture: KerbalDoom/M_DOOM", drawn); Assert.Contains("Сохраняются общие настройки", drawn); Assert.DoesNotContain("WAD не найден", drawn);
                // Slider 1 becomes 4.5, the second text field becomes F7, and the random-encounter
                // option is toggled before saving.
                g.Run("slider 1 4.5", "type #2 F7", "click Случайные встречи", "click Сохранить");
                ConfigNode saved = ConfigNode.Load(g.Settings).GetNode("KERBAL_DOOM");
                Assert.Equal(g.Wad, saved.GetValue("wadPath"));
                // toggleKey was never typed and stays at its default F8, and the single click
                // switches ambient spawns from on to false.
                Assert.Equal(("F8", "F7", "4.5", "false"), (saved.GetValue("toggleKey"), saved.GetValue("menuKey"), saved.GetValue("sensitivity"), saved.GetValue("ambientSpawns")));
                // Kept so the next save can be shown to raise the revision.
                long revision = long.Parse(saved.GetValue("globalRevision"));
                // Restoring the defaults brings sensitivity back to 2; closing the window removes
                // it from the next drawn frame.
                g.Run("click Стандартные параметры", "click Сохранить", "click Закрыть", "frames 1");
                saved = ConfigNode.Load(g.Settings).GetNode("KERBAL_DOOM");
                Assert.Equal("2", saved.GetValue("sensitivity")); Assert.True(long.Parse(saved.GetValue("globalRevision")) > revision);
                Assert.DoesNotContain("window: KERBAL DOOM — НАСТРОЙКИ", string.Join("\n", GUI.Drawn));
                // Overwriting the WAD with text makes the next read fail with an error line in the
                // window.
                File.WriteAllText(g.Wad, "broken");
                g.Run("click KERBAL DOOM", "click Прочитать WAD", "frames 1");
                Assert.Contains("Не удалось прочитать WAD", string.Join("\n", GUI.Drawn));
            }
        }

        /// <summary>
        /// A save's values apply only if its globalRevision is not older than the global file's:
        /// with 50 against 50 the saved sensitivity 3 wins, with 49 against 50 the global 4 is
        /// used.
        /// </summary>
        [Fact]
        public void FlightStartReadsGlobalAndSavedSettings()
        {
            using (Game g = new Game(settings: false))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(g.Settings));
                File.WriteAllText(g.Settings, "KERBAL_DOOM\n{\n wadPath = " + g.Wad + "\n toggleKey = F9\n menuKey = Insert\n sensitivity = 4\n globalRevision = 50\n}\n");
                g.Run("scene flight");
                // The load line echoes the keys taken from the file, F9 and Insert, instead of the
                // defaults.
                Assert.Contains("[KerbalDoom] LOADED v0.4.0; native HUD, IVA/air, WAD effects/maps; F9 combat, Insert menu", g.Output);
                Assert.Equal(4f, DoomScenario.Instance.Sensitivity);
                File.WriteAllText(Path.Combine(g.Root, "old.sfs"), "SCENARIO\n{\n name = DoomScenario\n sensitivity = 3\n globalRevision = 50\n}\n");
                g.Host.Scene("flight", ConfigNode.Load(Path.Combine(g.Root, "old.sfs")));
                Assert.Equal(3f, g.Field<float>("sensitivity"));
                File.WriteAllText(Path.Combine(g.Root, "old.sfs"), "SCENARIO\n{\n name = DoomScenario\n sensitivity = 3\n globalRevision = 49\n}\n");
                g.Host.Scene("flight", ConfigNode.Load(Path.Combine(g.Root, "old.sfs")));
                Assert.Equal(4f, g.Field<float>("sensitivity"));
            }
        }

        /// <summary>
        /// F8 takes the flight camera, input lock and mouse, and a second F8 hands all of them
        /// back.
        /// </summary>
        [Fact]
        public void DoomModeTakesAndRestoresTheCamera()
        {
            using (Game g = new Game())
            {
                g.Run("scene flight", "key F8", "screen");
                Transform camera = FlightCamera.fetch.transform;
                // The expected height is 0.72 + 0.5 = 1.22, checked to two decimals, with the view
                // along +z.
                Assert.Equal(0.72f + 0.5f, camera.position.y, 2); Assert.Equal(new Vector3(0, 0, 1), camera.forward);
                Assert.Contains("KerbalDoom.Mode", InputLockManager.lockStack.Keys); Assert.False(KSP.UI.UIMasterController.Instance.IsUIShowing);
                Assert.False(FlightCamera.fetch.updating); Assert.True(CameraMouseLook.MouseLocked);
                Assert.Contains("texture: KerbalDoom/STBAR", string.Join("\n", GUI.Drawn));
                // After the look command the camera faces almost along +x.
                g.Run("look 45 0");
                Assert.True(FlightCamera.fetch.transform.forward.x > 0.99f);
                g.Run("key F8");
                Assert.Empty(InputLockManager.lockStack); Assert.True(KSP.UI.UIMasterController.Instance.IsUIShowing); Assert.True(FlightCamera.fetch.updating); Assert.False(CameraMouseLook.MouseLocked);
                // Re-entering through the DOOM button and then switching vessel drops back to
                // normal control with a log line.
                g.Run("click DOOM  [F8]", "switch Mun Base");
                Assert.Contains("DOOM: возврат к обычному управлению", g.Output);
            }
            // Without settings there is no WAD path, so F8 only prints a hint.
            using (Game g = new Game(settings: false))
            {
                g.Run("scene flight", "key F8");
                Assert.Contains("укажи путь к DOOM2.WAD", g.Output);
            }
        }

        /// <summary>
        /// Each spawned monster sits at y 0.08 and 20 m from (4, 0, 0), the distance set by slider
        /// 1; a wall in the way leaves no place to spawn.
        /// </summary>
        [Fact]
        public void SpawningPlacesMonstersOnTheGround()
        {
            using (Game g = new Game())
            {
                g.Run("scene flight", "key F7", "click 5", "slider 1 20", "click +  Зомби-солдат");
                Assert.Contains("SPAWN POSS count=5 total=5", g.Output);
                // Precision 0 rounds the distance to whole metres.
                foreach (DoomEnemy e in g.Enemies) { Assert.Equal(0.08f, e.Position.World.y, 2); Assert.Equal(20f, Vector3.Distance(e.Position.World, new Vector3(4, 0, 0)), 0); }
                g.Run("click Убрать всех");
                Assert.Empty(g.Enemies);
                // A box 200 wide and high and 20 deep, centred at (0, 50, 20), blocks the spawn
                // area for the next Imp.
                BoxCollider wall = new GameObject("wall").AddComponent<BoxCollider>(); wall.size = new Vector3(200, 200, 20); wall.transform.position = new Vector3(0, 50, 20);
                g.Run("click +  Имп", "screen");
                Assert.Contains("Нет свободного места", string.Join("\n", GUI.Drawn));
            }
        }

        /// <summary>
        /// Arms the kerbal with the test kit, spawns an Imp, then fires weapon 2 for 400 frames.
        /// </summary>
        [Fact]
        public void ShotsKillMonstersWhoDropLoot()
        {
            using (Game g = new Game())
            {
                g.Run("scene flight", "key F7", "click Снаряжение", "click Тест: положить стартовый набор", "click Спавн", "click +  Имп", "key F7", "key F8", "key Alpha2", "hold Mouse0", "frames 400", "release Mouse0");
                // The log names the killed monster and its death sound.
                Assert.Contains("KILL TROO", g.Output); Assert.Contains("DSBGDTH1", g.Output);
                Assert.Equal(1, g.Addon.Kills);
                Assert.InRange(g.Field<int[]>("ammo")[1], 0, 19);
                // Walking 15 m collects the dropped item, which empties the pickup list and plays
                // the pickup sound.
                g.Run("walk 15", "status");
                Assert.Empty(g.Field<System.Collections.IList>("pickups"));
                Assert.Contains("DSITEMUP", g.Output);
            }
        }

        /// <summary>
        /// A zombie soldier left to act for 300 frames lowers the marine's health; a Pinky beside
        /// Mun Base, with settings slider 4 at 3, destroys a part within 1500 frames.
        /// </summary>
        [Fact]
        public void MonstersHurtTheMarineAndBreakParts()
        {
            using (Game g = new Game())
            {
                g.Run("scene flight", "key F7", "click +  Зомби-солдат", "key F7", "frames 300");
                Assert.True(g.Field<int>("health") < 100);
                g.Run("switch Mun Base", "key F7", "click Настройки", "slider 4 3", "click Спавн", "click Убрать всех", "click +  Демон Pinky", "key F7", "frames 1500");
                Assert.Contains("PART_DESTROYED", g.Output);
            }
        }

        /// <summary>
        /// Gear is bought into the stock inventory until it is full, ammo is reloaded out of it,
        /// and a missing medkit is reported.
        /// </summary>
        [Fact]
        public void EquipmentComesFromTheStockInventory()
        {
            using (Game g = new Game())
            {
                // The later clicks find no room, and the kerbal ends up holding a single pistol.
                g.Run("scene flight", "key F7", "click Снаряжение", "click + в инвентарь", "click + упаковка", "click + в инвентарь", "click + в инвентарь", "click + в инвентарь");
                Assert.Contains("Недостаточно места в инвентаре", g.Output);
                Assert.Equal(1, DoomInventory.Count(g.Host.Kerbal, "kdPistol"));
                // R moves the bullets item into ammo slot 0, which reaches 100, and the item
                // leaves the inventory.
                g.Run("key F7", "key F8", "key R");
                Assert.Equal(100, g.Field<int[]>("ammo")[0]); Assert.Equal(0, DoomInventory.Count(g.Host.Kerbal, "kdBullets"));
                g.Addon.HurtPlayer(60);
                g.Run("key F8", "key F7", "click Снаряжение", "click Аптечка", "click Тест: положить стартовый набор");
                Assert.Contains("Предмета нет в инвентаре кербала", g.Output);
                // Once Mun Base is active, the same button puts the pistol into the ship's
                // inventory.
                g.Run("switch Mun Base", "click + в инвентарь");
                Assert.Equal(1, DoomInventory.Count(g.Host.Ship, "kdPistol"));
            }
        }

        /// <summary>
        /// Defending Mun Base raises wave 1 within 760 frames, with monsters 29 to 66 m from the
        /// origin.
        /// </summary>
        [Fact]
        public void ShipDefenceRunsWaves()
        {
            using (Game g = new Game())
            {
                g.Run("scene flight", "key F7", "click Волны", "click Защищать: Mun Base", "key F7", "frames 760");
                Assert.Contains("ВОЛНА 1: ", g.Output);
                foreach (DoomEnemy e in g.Enemies) { float d = Vector3.Distance(e.Position.World, Vector3.zero); Assert.InRange(d, 29f, 66f); }
                // Damage of 10000 kills each monster at once, so the wave counts as beaten within
                // 2 frames.
                foreach (DoomEnemy e in g.Enemies.ToArray()) e.Damage(10000, g.Addon);
                g.Run("frames 2");
                // Beating wave 1 gives one medkit and sets the best wave to 1.
                Assert.Contains("Волна 1 отбита!", g.Output); Assert.Equal(1, DoomInventory.Count(g.Host.Kerbal, "kdMedkit"));
                Assert.Equal(1, DoomScenario.Instance.BestWave);
                // Moving the kerbal to x 700 ends the defence; a later defence ends when the
                // ship's root part explodes.
                g.Host.Kerbal.transform.position = new Vector3(700, .5f, 0); g.Run("frames 2");
                Assert.Contains("Защита остановлена", g.Output); Assert.False(DoomScenario.Instance.Defending);
                g.Host.Kerbal.transform.position = new Vector3(4, .5f, 0); g.Run("key F7", "click Волны", "click Защищать: Mun Base", "key F7");
                g.Host.Ship.rootPart.explode(); g.Run("frames 2");
                Assert.Contains("Защита закончена: корабль потерян", g.Output);
            }
        }

        /// <summary>
        /// Flight-window settings are written into the scenario node, sensitivity 4 and encounter
        /// limit 20 from sliders 1 and 5, ambient as "False".
        /// </summary>
        [Fact]
        public void FlightSettingsGoIntoTheSave()
        {
            using (Game g = new Game())
            {
                g.Run("scene flight", "key F7", "click Настройки", "slider 1 4", "slider 5 20", "click Случайные встречи");
                ConfigNode node = new ConfigNode(); DoomScenario.Instance.OnSave(node);
                Assert.Equal(("4", "20", "False"), (node.GetValue("sensitivity"), node.GetValue("encounterLimit"), node.GetValue("ambient")));
            }
        }

        /// <summary>
        /// The extra settings shorten the landing grace and spawn interval so encounters appear
        /// within 300 frames.
        /// </summary>
        [Fact]
        public void EncountersAppearOnTheMunOnly()
        {
            using (Game g = new Game(extra: "landingGrace = 5\nspawnInterval = 10"))
            {
                g.Run("scene flight", "frames 300");
                Assert.Contains("AMBIENT Mun spawned=3", g.Output);
                // Ambient monsters appear 44 to 91 m from the kerbal.
                foreach (DoomEnemy e in g.Enemies) Assert.InRange(Vector3.Distance(e.Position.World, new Vector3(4, 0, 0)), 44f, 91f);
                // Kerbin gets no encounter even after 800 frames.
                g.Run("goto Kerbin", "walk 2", "frames 800");
                Assert.Contains("walked 2.0 m", g.Output); Assert.DoesNotContain("AMBIENT Kerbin", g.Output);
                g.Run("goto Mun", "frames 300");
                Assert.True(g.Host.Ship.loaded && Vector3.Distance(g.Host.Ship.transform.position, g.Host.Kerbal.transform.position) < 7f);
                // Exactly two Mun encounter lines appear, one per visit, each with 1 to 3
                // monsters.
                Assert.Equal(2, Regex.Matches(g.Output, "AMBIENT Mun spawned=[1-3]").Count);
            }
        }

        /// <summary>
        /// Loads MAP01 beside the kerbal with invulnerability on, walks it to take a key and a
        /// shotgun, finishes it, then returns everyone.
        /// </summary>
        [Fact]
        public void MapsAreBuiltEnteredAndCompleted()
        {
            using (Game g = new Game())
            {
                g.Run("scene flight", "key F7", "click Спавн", "click Бессмертие", "click Карты DOOM", "screen", "click MAP01", "click Загрузить карту рядом");
                Assert.Contains("choice: [MAP01]", g.Output); Assert.Contains("MAP01 загружена", g.Output);
                g.Run("click Войти кербалом", "frames 2");
                Assert.Contains(g.Enemies, e => e.Spec.Prefix == "TROO");
                g.Run("walk 9", "key E", "frames 120", "walk 7.5");
                // The first E and walk give one key and a shotgun in the kerbal's inventory.
                Assert.Equal(1, g.Field<DoomMapWorld>("mapWorld").Keys); Assert.Equal(1, DoomInventory.Count(g.Host.Kerbal, "kdShotgun"));
                g.Run("walk 3", "key E", "frames 120", "walk 9");
                Assert.Contains("MAP01 пройдена", g.Output);
                g.Run("key F7", "click Вернуть всех");
                // Returning clears the map and puts the kerbal back at (4, 0.5, 0).
                Assert.Null(g.Field<DoomMapWorld>("mapWorld")); Assert.Equal(new Vector3(4, .5f, 0), g.Host.Kerbal.transform.position);
                Assert.DoesNotContain("EXCEPTION", g.Output);
            }
        }

        /// <summary>
        /// Marine stats, an active defence and an entered map survive a save and reload.
        /// </summary>
        [Fact]
        public void SaveAndLoadKeepMarinesWavesAndMaps()
        {
            using (Game g = new Game())
            {
                g.Run("scene flight", "key F7", "click Тест: HP", "click Волны", "click Защищать", "save");
                string path = Path.Combine(g.Root, "saves/default/persistent.sfs"), save = File.ReadAllText(path);
                // Editing armor to 900 in the file loads back as 200, as the assert below shows.
                File.WriteAllText(path, save.Replace("armor = 100", "armor = 900"));
                g.Run("load", "frames 2");
                MarineState m = DoomScenario.Instance.Marine("Jebediah Kerman");
                Assert.Equal((100, 200, 400), (m.Health, m.Armor, m.Ammo[0]));
                Assert.True(DoomScenario.Instance.Defending); Assert.Contains("Защита корабля: следующая волна через 15 секунд", g.Output);
                g.Run("key F7", "click Карты DOOM", "click Загрузить карту рядом", "click Войти кербалом", "save");
                // The save holds a RETURN entry while the kerbal is inside a map.
                Assert.Contains("RETURN", File.ReadAllText(path));
                g.Run("load", "frames 2");
                Assert.Contains("Восстановлена карта MAP01", g.Output);
                g.Run("key F7", "click Карты DOOM", "click Вернуть всех");
                // After the reload, returning still puts the kerbal near x 4, y 0.5.
                Assert.Equal(4f, g.Host.Kerbal.transform.position.x, 1); Assert.Equal(.5f, g.Host.Kerbal.transform.position.y, 1);
            }
        }

        /// <summary>
        /// F posts a quip and IDDQD is recognised once; the second IDDQD after 750 frames adds no
        /// new IDDQD line.
        /// </summary>
        [Fact]
        public void EasterEggsPostQuips()
        {
            using (Game g = new Game())
            {
                g.Run("scene flight", "key F8", "key F", "text IDDQD", "frames 750", "text IDDQD");
                Assert.Contains("F. Уважение экипажу", g.Output); Assert.Contains("IDDQD распознано", g.Output);
                Assert.Single(g.Output.Split('\n'), l => l.StartsWith("[KerbalDoom] IDDQD"));
            }
            // With easterEggs set to false, F posts nothing.
            using (Game g = new Game(extra: "easterEggs = false"))
            {
                g.Run("scene flight", "key F8", "key F");
                Assert.DoesNotContain("Уважение", g.Output);
            }
        }
    }
}
