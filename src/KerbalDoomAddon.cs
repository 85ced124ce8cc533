/*
 * Declares the addon as a flight-scene component and holds its saved and gameplay-extension state:
 * settings mirrored to DoomScenario, per-kerbal marine state, ship-defense waves, loot drops and
 * short-lived effects. Settings flow from DoomGlobalSettings into the scenario when the scenario
 * has none or an older revision, then into fields, and PersistSettings writes them back.
 * SyncMarine swaps health, armor, weapon and ammo whenever the observed kerbal changes, saving the
 * previous one first. TickExpansion runs each unsuspended frame to resume or advance defense
 * waves, collect pickups, age effects and fall back to an owned weapon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbalDoom
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    [DefaultExecutionOrder(1000)]
    public sealed partial class KerbalDoomAddon : MonoBehaviour
    {
        /// <summary>
        /// Control lock ids: one held during combat, one while the menu is open.
        /// </summary>
        const string ModeLock = "KerbalDoom.Mode";
        const string MenuLock = "KerbalDoom.Menu";
        public static KerbalDoomAddon Instance;
        /// <summary>
        /// Marine state is kept here by kerbal key when no scenario exists.
        /// </summary>
        private string marineKey = ""; private readonly Dictionary<string, MarineState> fallbackMarines = new Dictionary<string, MarineState>();
        DoomScenario boundScenario; int menuTab;
        /// <summary>
        /// Defaults only; RestoreSettings overwrites them from the scenario.
        /// </summary>
        private float sensitivity = 2f, movementSpeed = 1f, weaponSize = 1f, shipDamage = 1f, encounterInterval = 35f, landingGrace = 30f;
        /// <summary>
        /// wavePending true means between waves, with waveRest counting down to the next spawn;
        /// resumeChecked stops the saved defense from being looked for again.
        /// </summary>
        bool defending, resumeChecked, wavePending = true; Vessel defendedShip; int wave, bestWave; float waveRest = 15f;
        readonly List<DoomEnemy> waveEnemies = new List<DoomEnemy>();
        readonly List<DoomPickup> pickups = new List<DoomPickup>();
        readonly List<DoomEffect> effects = new List<DoomEffect>();
        Vector2 equipmentScroll;
        int lastSecond = -1;
        /// <summary>
        /// Used to spot a vessel switch or a touchdown, each of which delays ambient spawns.
        /// </summary>
        Guid encounterObserver; bool observerWasLanded;

        void RestoreSettings()
        {
            DoomScenario s = DoomScenario.Instance;
            if (s == null) return;
            DoomGlobalSettings global = DoomGlobalSettings.Current;
            // Global values overwrite the scenario's when it has none or the global revision is
            // newer, e.g. revision 3 against a saved 2.
            if (!s.HasSettings || global.Revision > s.GlobalRevision)
            {
                s.Ambient = global.AmbientSpawns; s.EncounterLimit = global.AmbientLimit; s.Sensitivity = global.Sensitivity;
                s.Movement = global.Movement; s.WeaponSize = global.WeaponSize; s.ShipDamage = global.ShipDamage;
                s.SpawnInterval = global.SpawnInterval; s.LandingGrace = global.LandingGrace; s.HasSettings = true;
                s.GlobalRevision = global.Revision;
            }
            sensitivity = s.Sensitivity; movementSpeed = s.Movement; weaponSize = s.WeaponSize; shipDamage = s.ShipDamage;
            encounterInterval = s.SpawnInterval; landingGrace = s.LandingGrace; ambientEnabled = s.Ambient; ambientLimit = s.EncounterLimit; bestWave = s.BestWave;
        }
        /// <summary>
        /// Wave state is written only once resumeChecked or defending is set, so a saved defense is
        /// not replaced by defaults before TickExpansion resumes it.
        /// </summary>
        void PersistSettings()
        {
            DoomScenario s = DoomScenario.Instance; if (s == null) return;
            s.Sensitivity = sensitivity; s.Movement = movementSpeed; s.WeaponSize = weaponSize; s.ShipDamage = shipDamage;
            s.SpawnInterval = encounterInterval; s.LandingGrace = landingGrace; s.Ambient = ambientEnabled; s.EncounterLimit = ambientLimit; s.BestWave = bestWave;
            if (resumeChecked || defending) { s.Wave = wave; s.Defending = defending; s.DefendedVessel = defendedShip == null ? "" : defendedShip.id.ToString(); s.WavePending = wavePending; }
        }
        /// <summary>
        /// Uses the scenario's marine for the key when there is a scenario, else an in-memory one
        /// made on demand.
        /// </summary>
        MarineState CurrentMarine() { if (DoomScenario.Instance != null) return DoomScenario.Instance.Marine(marineKey); MarineState s; if (!fallbackMarines.TryGetValue(marineKey, out s)) { s = new MarineState(); fallbackMarines[marineKey] = s; } return s; }
        public void SaveMarine()
        {
            // Without a kerbal key there is no marine to save.
            if (string.IsNullOrEmpty(marineKey)) return;
            MarineState marine = CurrentMarine();
            // Health is clamped to 1–100, so a saved marine never comes back at zero.
            marine.Health = Mathf.Clamp(health, 1, 100); marine.Armor = armor; marine.Weapon = weapon;
            Array.Copy(ammo, marine.Ammo, 4); PersistSettings();
        }
        void SyncMarine()
        {
            // A new scenario clears the key, which forces the marine below to reload and settings
            // to reapply.
            if (DoomScenario.Instance != boundScenario) { boundScenario = DoomScenario.Instance; marineKey = ""; RestoreSettings(); }
            string key = DoomInventory.KerbalKey(Observer);
            if (key == marineKey) return;
            // The previous marine is saved before the key changes.
            SaveMarine(); marineKey = key; if (string.IsNullOrEmpty(key)) return;
            MarineState marine = CurrentMarine();
            health = marine.Health; armor = marine.Armor; weapon = marine.Weapon; Array.Copy(marine.Ammo, ammo, 4);
        }
        /// <summary>
        /// In combat the combat vessel's inventory counts; otherwise the observed vessel's.
        /// </summary>
        bool HasWeapon(int index) { return DoomInventory.Owns(player != null ? player : Observer, index); }
        bool ReloadFromInventory()
        {
            if (Observer == null) return false;
            int slot = WeaponSpec.All[weapon].AmmoSlot;
            // Weapons with no cost count as loaded.
            if (WeaponSpec.All[weapon].Cost == 0) return true;
            int amount = WaveRules.ReloadAmount(ammo[slot], DoomInventory.AmmoCaps[slot], DoomInventory.PackAmounts[slot]);
            // Nothing is added unless a pack of the slot's ammo is actually removed from the
            // inventory.
            if (amount == 0 || !DoomInventory.Consume(Observer, DoomInventory.Ammo[slot])) return false;
            ammo[slot] += amount; SaveMarine(); Play("DSWPNUP", 0.5f); return true;
        }
        void UseSupply(string item)
        {
            // Nothing is used when health is already 100 or armor 200.
            if (Observer == null || (item == "kdMedkit" && health >= 100) || (item == "kdArmor" && armor >= 200)) return;
            if (!DoomInventory.Consume(Observer, item)) { Notice("Предмета нет в инвентаре кербала"); return; }
            // A medkit adds 50 health and armor 100, capped at 100 and 200: armor 150 becomes 200.
            if (item == "kdMedkit") health = Mathf.Min(100, health + 50); else armor = Mathf.Min(200, armor + 100);
            SaveMarine(); Play("DSITEMUP", 0.5f);
        }
        void GiveStarter()
        {
            if (Observer == null) return;
            int added = 0; string[] items = { "kdPistol", "kdShotgun", "kdBullets", "kdShells", "kdMedkit" };
            foreach (string item in items)
                if ((item != "kdPistol" && item != "kdShotgun" || DoomInventory.Count(Observer, item) == 0) && DoomInventory.Give(Observer, item)) added++;
            Notice("Добавлено в штатный инвентарь: " + added + ". Оружие: 1/2, патроны: R, аптечка: H");
        }
        void TickExpansion(float dt)
        {
            // Switching vessel, or a non-EVA vessel touching down, pushes the next ambient spawn
            // at least landingGrace seconds away.
            if (Observer.id != encounterObserver || (!Observer.isEVA && Observer.Landed && !observerWasLanded)) nextAmbient = Mathf.Max(nextAmbient, landingGrace);
            encounterObserver = Observer.id; observerWasLanded = Observer.Landed;
            if (!resumeChecked && DoomScenario.Instance != null)
            {
                DoomScenario s = DoomScenario.Instance;
                if (!s.Defending) resumeChecked = true;
                else foreach (Vessel ship in FlightGlobals.VesselsLoaded)
                        if (ship != null && ship.id.ToString() == s.DefendedVessel)
                        {
                            defendedShip = ship; defending = true;
                            // WaveRules works out from the saved wave and pending flag which wave
                            // counts as done.
                            wave = WaveRules.ResumeWave(s.Wave, s.WavePending);
                            wavePending = true; waveRest = 15f; resumeChecked = true;
                            Notice("Защита корабля: следующая волна через 15 секунд"); break;
                        }
            }
            TickDefense(dt);
            for (int i = pickups.Count - 1; i >= 0; i--)
            {
                DoomPickup pickup = pickups[i]; pickup.Age += dt;
                // Drops vanish after 180 s, or when their object is gone.
                if (pickup.Age > 180f || pickup.Root == null) { pickup.Dispose(); pickups.RemoveAt(i); }
                else if (Observer.isEVA && (pickup.Position.World - Observer.transform.position).sqrMagnitude < 2.5f && DoomInventory.Give(Observer, pickup.Item))
                { Play("DSITEMUP", 0.4f); pickup.Dispose(); pickups.RemoveAt(i); }
            }
            for (int i = effects.Count - 1; i >= 0; i--)
                if (!effects[i].Tick(dt)) { effects[i].Dispose(); effects.RemoveAt(i); }
            // Once per clock second in combat, a weapon no longer owned is swapped for the first
            // owned one.
            if (active && assets != null && ClockSecondChanged() && !HasWeapon(weapon))
                for (int i = 0; i < WeaponSpec.All.Length; i++) if (HasWeapon(i)) { weapon = i; break; }
        }
        bool ClockSecondChanged() { int second = (int)clock; if (second == lastSecond) return false; lastSecond = second; return true; }
        public void OnEnemyKilled(DoomEnemy enemy)
        {
            // No drops past 64 pickups or without assets.
            if (pickups.Count >= 64 || assets == null) return;
            string item;
            float roll = UnityEngine.Random.value;
            // One roll: under 0.15 is a medkit, 0.15–0.25 armor, otherwise ammo suited to the
            // enemy's sprite prefix.
            if (roll < 0.15f) item = "kdMedkit";
            else if (roll < 0.25f) item = "kdArmor";
            else if (enemy.Spec.Prefix == "SPOS") item = "kdShells";
            else if (enemy.Spec.Prefix == "CYBR") item = "kdCells";
            else item = "kdBullets";
            Vector3 pos = enemy.Position.World;
            // Drops from flying monsters are moved 1.5 m down toward the ground.
            if (enemy.Spec.Flying) pos -= UpAt(pos) * 1.5f;
            pickups.Add(new DoomPickup(worldBody, pos + UpAt(pos) * 0.15f, item, assets, spriteMaterial));
        }
        void DrawPickups(Transform camera) { foreach (DoomPickup pickup in pickups) pickup.Draw(camera, UpAt(pickup.Position.World)); }
        public void PlayAt(string name, Vector3 position, float volume)
        {
            if (assets == null || string.IsNullOrEmpty(name)) return;
            AudioClip clip = assets.Sound(name); if (clip == null) return;
            // A temporary object carries a 3D source fading linearly from 3 to 140 m and is
            // destroyed 0.1 s after the clip ends.
            GameObject root = new GameObject("KerbalDoom/SpatialSound"); root.transform.position = position;
            AudioSource source = root.AddComponent<AudioSource>(); source.clip = clip; source.spatialBlend = 1f;
            source.minDistance = 3f; source.maxDistance = 140f; source.rolloffMode = AudioRolloffMode.Linear;
            source.volume = volume * GameSettings.SHIP_VOLUME; source.Play(); UnityEngine.Object.Destroy(root, clip.length + 0.1f);
        }
        void AddEffect(Vector3 start, Vector3 end, float life, float radius, Color color, string kind = null)
        { if (effects.Count < 96 && worldBody != null) effects.Add(kind == null ? new DoomEffect(worldBody, start, end, life, radius, color) : new DoomEffect(worldBody, start, end, life, radius, color, assets, kind, spriteMaterial)); }
        /// <summary>
        /// The tracer starts 0.3 m ahead of the aim point.
        /// </summary>
        void ShotEffect(Vector3 from, Vector3 to) { AddEffect(from + Aim.forward * 0.3f, to, 0.065f, 0f, new Color(1f, 0.85f, 0.4f)); }
        void ImpactEffect(Vector3 position, bool blood = false) { AddEffect(position, position, 0.22f, 0.2f, Color.white, blood ? "blood" : "puff"); }
        void ProjectileImpactEffect(Vector3 position, string kind, float radius) { AddEffect(position, position, 0.4f, Mathf.Min(radius, 3f), Color.white, kind); }
        public Vector3 OpenDirection(Vector3 pos, Vector3 goal, Vector3 up, float radius, float height, bool left)
        {
            // Tries headings turned ±35°, ±70° and ±110° from the goal, the requested side first;
            // a heading counts as open only if both low and high casts over radius + 1.1 m are
            // clear. Vector3.zero means none is.
            foreach (float angle in new[] { 35f, -35f, 70f, -70f, 110f, -110f }) { Vector3 d = Quaternion.AngleAxis(left ? angle : -angle, up) * goal; RaycastHit hit; if (!WorldCast(pos + up * 0.45f, d, radius + 1.1f, out hit) && !WorldCast(pos + up * height * 0.8f, d, radius + 1.1f, out hit)) return d; }
            return Vector3.zero;
        }
        void ClearExpansionActors()
        { foreach (DoomPickup p in pickups) p.Dispose(); pickups.Clear(); foreach (DoomEffect e in effects) e.Dispose(); effects.Clear(); waveEnemies.Clear(); if (defending) { if (!wavePending) wave = Math.Max(0, wave - 1); wavePending = true; waveRest = 15f; } }

        void StartDefense(Vessel ship)
        {
            if (ship == null || ship.isEVA || !ship.Landed) { Notice("Выбери приземлённый корабль"); return; }
            if (!LoadAssets()) return;
            // Wave 0 with a 15 s rest, saved at once so a reload can resume it.
            defendedShip = ship; defending = true; wave = 0; wavePending = true; waveRest = 15f; waveEnemies.Clear(); resumeChecked = true; PersistSettings();
            Notice("Защита: " + ship.vesselName + ". Первая волна через 15 секунд после закрытия меню");
        }
        void StopDefense() { defending = false; waveEnemies.Clear(); PersistSettings(); }
        void TickDefense(float dt)
        {
            if (!defending) return;
            // Defense ends if the ship or its root part is gone or dead.
            if (defendedShip == null || defendedShip.rootPart == null || defendedShip.rootPart.State == PartStates.DEAD)
            { StopDefense(); Notice("Защита закончена: корабль потерян"); return; }
            // While the ship is unloaded or on another body, defense waits without ending.
            if (defendedShip.packed || !defendedShip.loaded || defendedShip.mainBody != worldBody) return;
            Vector3 delta = Observer.transform.position - defendedShip.transform.position;
            // Defense ends if the observer moves over 600 m from the ship.
            if (delta.sqrMagnitude > 600f * 600f) { StopDefense(); Notice("Защита остановлена: ты покинул район корабля"); return; }
            if (!wavePending)
            {
                // The wave is still running while any of its enemies is alive and has a scene
                // object.
                foreach (DoomEnemy enemy in waveEnemies) if (enemy.Root != null && !enemy.Dead) return;
                bestWave = Math.Max(bestWave, wave);
                wavePending = true; waveRest = 20f; PersistSettings();
                Notice("Волна " + wave + " отбита! 20 секунд на подготовку");
                // Clearing a wave on EVA gives a medkit, bullets and shells.
                if (Observer.isEVA) { DoomInventory.Give(Observer, "kdMedkit"); DoomInventory.Give(Observer, "kdBullets"); DoomInventory.Give(Observer, "kdShells"); }
            }
            waveRest -= dt; if (waveRest > 0f) return; if (!LoadAssets()) { StopDefense(); return; }
            waveEnemies.Clear();
            int nextWave = wave + 1; Vector3 c = defendedShip.transform.position; Vector3 up = UpAt(c);
            Vector3 tangent = Vector3.Cross(up, Vector3.right).normalized; if (tangent.sqrMagnitude < 0.01f) tangent = Vector3.Cross(up, Vector3.forward).normalized;
            int count = WaveRules.Size(nextWave);
            // Up to count × 8 spawn tries, e.g. 48 for 6 enemies, stopping at the global 64
            // enemies.
            for (int attempt = 0; attempt < count * 8 && waveEnemies.Count < count && enemies.Count < 64; attempt++)
            {
                // The first enemy of a boss wave is the last MonsterSpec; the rest come from the
                // first EnemyTier types.
                int type = WaveRules.Boss(nextWave) && waveEnemies.Count == 0
                    ? MonsterSpec.All.Length - 1 : UnityEngine.Random.Range(0, WaveRules.EnemyTier(nextWave));
                Vector3 offset = Quaternion.AngleAxis(UnityEngine.Random.Range(0, 360), up) * tangent * UnityEngine.Random.Range(30, 65);
                // TrySpawnAt appends, so the last list entry is the monster just spawned.
                if (TrySpawnAt(type, c + offset, up)) waveEnemies.Add(enemies[enemies.Count - 1]);
            }
            // If nothing could spawn, the wave number stays and another try comes in 5 s.
            if (waveEnemies.Count == 0) { waveRest = 5f; return; }
            wave = nextWave; wavePending = false; PersistSettings();
            Notice("ВОЛНА " + wave + (WaveRules.Boss(wave) ? " — КИБЕРДЕМОН" : "") + ": " + waveEnemies.Count + " врагов");
        }
        void DrawTargetInfo(float width, float height)
        {
            if (FlightCamera.fetch == null) return;
            RaycastHit hit; DoomEnemy enemy; Transform aim = Aim;
            if (Cast(aim.position, aim.forward, 180f, out hit, out enemy, false, true))
            {
                string info = ""; if (enemy != null) info = enemy.Spec.Name + " — " + Math.Max(0, enemy.Health) + " / " + enemy.Spec.Health + " HP";
                else if (hit.collider != null) { Part p = hit.collider.GetComponentInParent<Part>(); if (p != null && p.partInfo != null) { PartDamageState s; info = p.partInfo.title + " — " + (partHealth.TryGetValue(p, out s) ? Mathf.CeilToInt(s.Health) : Mathf.CeilToInt(CombatRules.PartDurability(p.mass))) + " HP"; } }
                GUI.Label(new Rect(width * 0.5f - 180f, height * 0.5f + 20f, 360f, 28f), info, small);
            }
            if (defending) GUI.Label(new Rect(20f, 25f, 550f, 40f), "ЗАЩИТА: " + defendedShip.vesselName + " • ВОЛНА " + wave + (wavePending ? " • подготовка " + Mathf.CeilToInt(waveRest) + " с" : ""), text);
        }
        void DrawExpansionMenu()
        {
            if (menuTab == 1) DrawEquipment();
            if (menuTab == 2)
            {
                GUILayout.Label("ЗАЩИТА КОРАБЛЯ", title); GUILayout.Label("Рекорд: " + bestWave + " волн. Кибердемон — каждая пятая волна.", text);
                if (defending) { GUILayout.Label("Корабль: " + (defendedShip == null ? "потерян" : defendedShip.vesselName) + "\nВолна: " + wave + (wavePending ? " • подготовка" : " • бой"), text); if (GUILayout.Button("Остановить защиту", button)) StopDefense(); }
                else { GUILayout.Label("Выбери аппарат рядом. Сначала загрузите оружие и припасы в инвентарь кербала.", text);
                    // Offered ships are landed, unpacked, on this body and within 300 m of the
                    // observer.
                    foreach (Vessel ship in FlightGlobals.VesselsLoaded) if (ship != null && !ship.isEVA && ship.Landed && !ship.packed && ship.mainBody == worldBody && (ship.transform.position - Observer.transform.position).sqrMagnitude < 300f * 300f) if (GUILayout.Button("Защищать: " + ship.vesselName, button)) StartDefense(ship);
                }
            }
            if (menuTab == 3)
            {
                GUILayout.Label("НАСТРОЙКИ", title); GUILayout.Label("Чувствительность: " + sensitivity.ToString("F1"), text); sensitivity = GUILayout.HorizontalSlider(sensitivity, 0.2f, 6f);
                GUILayout.Label("Скорость: " + movementSpeed.ToString("F1") + "× (ходьба 4,5 / бег 8,5 м/с)", small); movementSpeed = GUILayout.HorizontalSlider(movementSpeed, 0.5f, 3f);
                GUILayout.Label("Размер оружия: " + weaponSize.ToString("F1"), text); weaponSize = GUILayout.HorizontalSlider(weaponSize, 0.5f, 1.5f);
                GUILayout.Label("Урон кораблям: " + shipDamage.ToString("F1") + "× (0 = без разрушений)", small); shipDamage = GUILayout.HorizontalSlider(shipDamage, 0f, 3f);
                ambientEnabled = GUILayout.Toggle(ambientEnabled, "Случайные встречи вне Кербина");
                GUILayout.Label("Предел врагов: " + ambientLimit, text); ambientLimit = Mathf.RoundToInt(GUILayout.HorizontalSlider(ambientLimit, 1f, 40f));
                GUILayout.Label("Интервал волн: " + Mathf.RoundToInt(encounterInterval) + " с", text); encounterInterval = GUILayout.HorizontalSlider(encounterInterval, 10f, 120f);
                GUILayout.Label("Подготовка после посадки: " + Mathf.RoundToInt(landingGrace) + " с", text); landingGrace = GUILayout.HorizontalSlider(landingGrace, 5f, 120f);
                // Runs every GUI pass on this tab, so slider changes are saved right away.
                PersistSettings();
            }
            if (GUILayout.Button("Продолжить  [F7]", button)) SetMenu(false);
        }
        void DrawEquipment()
        {
            GUILayout.Label("ШТАТНЫЙ ИНВЕНТАРЬ", title);
            GUILayout.Label("В VAB/SPH: раздел «Груз» → DOOM. Переноси предметы штатным интерфейсом KSP в кабину или кербалу.", small);
            if (Observer == null) return;
            if (!Observer.isEVA) GUILayout.Label("IVA: оружие и припасы берутся из штатных контейнеров этого аппарата.", small);
            equipmentScroll = GUILayout.BeginScrollView(equipmentScroll, GUILayout.Height(220f));
            for (int i = 0; i < WeaponSpec.All.Length; i++)
            {
                GUILayout.BeginHorizontal();
                Texture2D icon = DoomInventoryIcons.GetTexture(DoomInventory.Weapons[i]);
                if (icon != null) GUILayout.Label(icon, GUILayout.Width(30f), GUILayout.Height(30f));
                GUILayout.Label((i + 1) + ". " + WeaponSpec.All[i].Name + (HasWeapon(i) ? " ✓" : " — нет"), small);
                // An owned weapon is selected; otherwise one is added to the inventory.
                if (GUILayout.Button(HasWeapon(i) ? "Взять" : "+ в инвентарь", button, GUILayout.Width(125f)))
                    if (HasWeapon(i)) weapon = i;
                    else if (!DoomInventory.Give(Observer, DoomInventory.Weapons[i])) Notice("Недостаточно места в инвентаре");
                GUILayout.EndHorizontal();
            }
            string[] ammoNames = { "Пули", "Дробь", "Ракеты", "Ячейки" };
            for (int i = 0; i < 4; i++)
            {
                GUILayout.BeginHorizontal();
                // Shows loaded ammo beside the number of packs the inventory holds.
                GUILayout.Label(ammoNames[i] + ": " + ammo[i] + " • упаковок: " + DoomInventory.Count(Observer, DoomInventory.Ammo[i]), small);
                if (GUILayout.Button("+ упаковка", button, GUILayout.Width(125f))) DoomInventory.Give(Observer, DoomInventory.Ammo[i]);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Аптечка (" + DoomInventory.Count(Observer, "kdMedkit") + ")", button)) UseSupply("kdMedkit");
            if (GUILayout.Button("Броня (" + DoomInventory.Count(Observer, "kdArmor") + ")", button)) UseSupply("kdArmor");
            GUILayout.EndHorizontal();
            if (GUILayout.Button("Тест: положить стартовый набор", button)) GiveStarter();
            GUILayout.Label("Кнопки «+» — тестовая выдача. Обычный путь: загрузка предметов в редакторе. R расходует упаковку патронов, H — аптечку.", small);
        }
    }
}
