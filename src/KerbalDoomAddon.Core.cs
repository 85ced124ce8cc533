/*
 * Runs the combat mode on Unity's per-frame callbacks. Update reads keys, switches combat and the
 * menu on and off, advances the timers and handles weapon choice and firing. FixedUpdate ticks
 * enemies and moves projectiles by raycasts, and LateUpdate turns enemy, projectile, pickup and
 * effect sprites toward the aim transform. Toggle and StopMode bracket combat: they take and give
 * back the camera bridge, control locks, mouse capture and stock UI visibility. Cast is the one
 * ray query behind shots, projectiles, line-of-sight, ground probes and target info, and
 * DamagePart sends part hits either to player health or to per-part durability in partHealth.
 */
using KSP.UI;
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
namespace KerbalDoom {
    public sealed partial class KerbalDoomAddon {
        DoomAssets assets; CameraBridge cameraBridge;
        Material spriteMaterial, fireMaterial, plasmaMaterial, bfgMaterial;
        AudioSource audioSource; Vessel player; CelestialBody worldBody;
        /// <summary>
        /// graceUntil is compared with clock, not real time, so the ten-second grace after a defeat
        /// stops counting while the game is suspended.
        /// </summary>
        bool uiWasVisible, uiHidden, stockWasPaused; float graceUntil; bool assetsFailed;
        bool active, menu, oldMouseLook, captured, godMode, infiniteAmmo, menuHadMouseLook;
        /// <summary>
        /// nextShot, hurtFlash and hitMarker run on clock, which only advances in unsuspended
        /// frames; statusUntil runs on Time.realtimeSinceStartup, so status text expires even while
        /// paused.
        /// </summary>
        string wadPath; int armor; float nextShot, hurtFlash, hitMarker, clock, statusUntil;
        public int Kills;
        readonly List<DoomEnemy> enemies = new List<DoomEnemy>();
        readonly List<DoomProjectile> projectiles = new List<DoomProjectile>();
        /// <summary>
        /// Durability per damaged part, created on first hit and removed when the part explodes or
        /// the world body changes.
        /// </summary>
        readonly Dictionary<Part, PartDamageState> partHealth = new Dictionary<Part, PartDamageState>();
        /// <summary>
        /// nextAmbient is a countdown in seconds consumed by TickAmbient; hadFocus mirrors
        /// OnApplicationFocus and feeds Suspended.
        /// </summary>
        bool ambientEnabled = true; float nextAmbient = 5f; int ambientLimit = 12; bool hadFocus = true;
        KeyCode toggleKey = KeyCode.F8, menuKey = KeyCode.F7;
        int health = 100, weapon = 1, spawnCount = 1;
        /// <summary>
        /// Ammo per slot, indexed by WeaponSpec.AmmoSlot; SaveMarine and SyncMarine copy exactly
        /// these four entries to and from the per-kerbal state.
        /// </summary>
        readonly int[] ammo = { 200, 50, 30, 200 };
        /// <summary>
        /// shotAge starts large so DrawWeapon shows the idle frame until the first shot resets it
        /// to zero.
        /// </summary>
        float shotAge = 100f, spawnDistance = 15f; string status = "";
        Vessel Observer { get { return FlightGlobals.ActiveVessel; } }
        /// <summary>
        /// Falls back to the stock flight camera when combat is off or the bridge has no aim
        /// transform, so aiming, target info and sprite billboards always have a transform.
        /// </summary>
        Transform Aim { get { return active && cameraBridge != null && cameraBridge.AimTransform != null ? cameraBridge.AimTransform : FlightCamera.fetch.mainCamera.transform; } }
        /// <summary>
        /// Gate for anything touching the physical world: the active vessel must be loaded,
        /// unpacked, orbiting a body, and the map view must be closed.
        /// </summary>
        bool WorldReady { get { return Observer != null && Observer.loaded && !Observer.packed && Observer.mainBody != null && !MapView.MapIsEnabled; } }
        /// <summary>
        /// Raised 0.6 m along the local radial up from the vessel origin, roughly to chest height
        /// of an EVA kerbal.
        /// </summary>
        public Vector3 PlayerPosition { get { return Observer.transform.position + UpAt(Observer.transform.position) * 0.6f; } }
        /// <summary>
        /// Any of these freezes combat: Update returns before advancing clock, and FixedUpdate
        /// stops ticking enemies and projectiles.
        /// </summary>
        bool Suspended { get { return menu || FlightDriver.Pause || !hadFocus || MapView.MapIsEnabled; } }
        string ConfigPath { get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/KerbalDoom/PluginData/settings.cfg"); } }
        /// <summary>
        /// Sets the singleton, reads global settings, then lets RestoreSettings replace them with
        /// per-save values from the scenario.
        /// </summary>
        void Start() {
            Instance = this;
            DoomGlobalSettings global = DoomGlobalSettings.Load();
            // Load has already replaced an unknown key name with its default, so Enum.Parse does not
            // throw here.
            DoomEasterEggs.Reset(); wadPath = global.WadPath; toggleKey = (KeyCode)Enum.Parse(typeof(KeyCode), global.ToggleKey, true);
            // spatialBlend 0 makes this a 2D source, so Play is heard at the same level regardless
            // of where the sound comes from.
            menuKey = (KeyCode)Enum.Parse(typeof(KeyCode), global.MenuKey, true); ambientEnabled = global.AmbientSpawns; ambientLimit = global.AmbientLimit; audioSource = gameObject.AddComponent<AudioSource>(); audioSource.spatialBlend = 0f;
            RestoreSettings();
            Debug.Log("[KerbalDoom] LOADED v0.4.0; native HUD, IVA/air, WAD effects/maps; " + toggleKey + " combat, " + menuKey + " menu");
        }
        /// <summary>
        /// Shows the message in three places: HUD status text for 7 s of real time, a stock screen
        /// message for 5 s, and the log.
        /// </summary>
        void Notice(string message) { status = message; statusUntil = Time.realtimeSinceStartup + 7f; ScreenMessages.PostScreenMessage(message, 5f, ScreenMessageStyle.UPPER_LEFT); Debug.Log("[KerbalDoom] " + message); }
        /// <summary>
        /// Returns true once assets are cached; on any failure the partly built assets are disposed
        /// and left null, so the next call tries again from scratch.
        /// </summary>
        bool LoadAssets() {
            if (assets != null) return true;
            if (string.IsNullOrEmpty(wadPath) || !File.Exists(wadPath)) { Notice("Kerbal DOOM: укажи путь к DOOM2.WAD в GameData/KerbalDoom/PluginData/settings.cfg"); return false; }
            try {
                assets = new DoomAssets(wadPath); assets.Preload(); Shader sh = Shader.Find("Sprites/Default"), sm = Shader.Find("Unlit/Color");
                // Throwing here sends a missing shader through the same catch path, so no
                // half-made materials remain and assets is cleared.
                if (sh == null || sm == null) throw new InvalidOperationException("Unity shaders unavailable"); spriteMaterial = new Material(sh);
                fireMaterial = new Material(sm); fireMaterial.color = new Color(1f, 0.28f, 0.04f); plasmaMaterial = new Material(sm); plasmaMaterial.color = new Color(0.2f, 0.65f, 1f);
                bfgMaterial = new Material(sm); bfgMaterial.color = new Color(0.2f, 1f, 0.1f);
                Debug.Log("[KerbalDoom] WAD_READY " + Path.GetFileName(wadPath)); return true;
            } catch (Exception e) { if (assets != null) assets.Dispose(); assets = null; Notice("Kerbal DOOM: ошибка WAD: " + e.Message); Debug.LogException(e); return false; }
        }
        /// <summary>
        /// A second press leaves combat; entering needs a loaded unpacked vessel, a connected
        /// camera bridge and loaded assets, checked in that order, each failure ending with a
        /// notice.
        /// </summary>
        void Toggle() {
            if (active) { StopMode("Режим DOOM выключен"); return; }
            Vessel vessel = FlightGlobals.ActiveVessel; if (vessel == null || vessel.packed || !vessel.loaded || MapView.MapIsEnabled) { Notice("DOOM: нужен загруженный аппарат или кербал; закрой карту и останови перемотку"); return; }
            cameraBridge = new CameraBridge(); if (!cameraBridge.Connect()) { Notice("Камера KSP ещё не готова"); return; }
            // The menu is closed before combat starts, and the current stock mouse-look state is
            // kept so StopMode can give it back.
            if (!LoadAssets()) return; if (menu) SetMenu(false); player = vessel; oldMouseLook = CameraMouseLook.MouseLocked;
            // active is set first so the catch can undo everything through StopMode. While a map
            // is loaded the speed multiplier is capped at 9.5/8.5, about 1.12. nextShot = clock
            // allows firing at once, and the warp rate is set to index 0.
            try { active = true; cameraBridge.Sensitivity = sensitivity; cameraBridge.Speed = mapWorld == null ? movementSpeed : Mathf.Min(movementSpeed, 9.5f / 8.5f); cameraBridge.Enter(player); nextShot = clock; shotAge = 100f; menu = false; TimeWarp.SetRate(0, true, true);
                // uiWasVisible is read before SetStockUi hides the stock UI, so StopMode restores
                // the visibility the player had.
                InputLockManager.SetControlLock(ControlTypes.PAUSE | ControlTypes.EVA_INPUT, ModeLock); SetCapture(true); uiWasVisible = KSP.UI.UIMasterController.Instance != null && KSP.UI.UIMasterController.Instance.IsUIShowing; SetStockUi(false);
                Notice("DOOM: ЛКМ — огонь; 1–8 — оружие; " + (vessel.isEVA ? "R — патроны; H — аптечка; " : "патроны — автоматически; R — штатный RCS; ") + menuKey + " — меню");
                Debug.Log("[KerbalDoom] MODE_ENTER " + vessel.vesselName);
            } catch (Exception e) { StopMode("Не удалось включить камеру DOOM"); Debug.LogException(e); }
        }
        /// <summary>
        /// Saves the marine first, removes both control locks whether or not combat was on, and
        /// restores camera, mouse look and UI only if combat was active; player is always cleared.
        /// </summary>
        void StopMode(string reason) {
            SaveMarine(); bool was = active; active = false; menu = false; InputLockManager.RemoveControlLock(MenuLock); InputLockManager.RemoveControlLock(ModeLock);
            // A camera restore exception is only logged, so mouse look and stock UI are still
            // restored after it.
            if (was) { try { if (cameraBridge != null) cameraBridge.Exit(player); } catch (Exception e) { Debug.LogWarning("[KerbalDoom] Camera restore: " + e.Message); } CameraMouseLook.SetMouseLook(oldMouseLook); captured = oldMouseLook;
                if (uiHidden) SetStockUi(uiWasVisible); uiHidden = false; if (!string.IsNullOrEmpty(reason)) Notice(reason); Debug.Log("[KerbalDoom] MODE_EXIT; encounters continue; camera/UI/controls restored"); }
            player = null;
        }
        /// <summary>
        /// In a cockpit view the Unity cursor is locked directly and stock mouse look is forced
        /// off; otherwise stock mouse look is switched, skipping the call when both flags already
        /// match.
        /// </summary>
        void SetCapture(bool value) {
            if (active && cameraBridge != null && cameraBridge.Cockpit) {
                if (CameraMouseLook.MouseLocked) CameraMouseLook.SetMouseLook(false); Cursor.lockState = value ? CursorLockMode.Locked : CursorLockMode.None; Cursor.visible = !value;
                captured = value; return;
            }
            if (captured == value && CameraMouseLook.MouseLocked == value) return;
            CameraMouseLook.SetMouseLook(value); captured = value; }
        /// <summary>
        /// Opening records whether mouse look was on, so closing the menu outside combat
        /// re-captures only if it was. The menu lock blocks camera and UI controls while open, and
        /// capture comes back only when unpaused and focused.
        /// </summary>
        void SetMenu(bool value) { if (value && !menu) menuHadMouseLook = CameraMouseLook.MouseLocked; menu = value; if (value) InputLockManager.SetControlLock(ControlTypes.CAMERACONTROLS | ControlTypes.UI, MenuLock); else InputLockManager.RemoveControlLock(MenuLock); SetCapture(!value && !FlightDriver.Pause && hadFocus && (active || menuHadMouseLook)); }
        /// <summary>
        /// uiHidden is set only when this code hides the UI, so StopMode restores visibility only
        /// in that case.
        /// </summary>
        void SetStockUi(bool visible) { if (UIMasterController.Instance == null) return; if (visible) GameEvents.onShowUI.Fire(); else { GameEvents.onHideUI.Fire(); uiHidden = true; } }
        void Update() {
            // Runs first so health, armor and ammo belong to the kerbal now observed before any
            // combat logic reads them.
            SyncMarine();
            // On a change of body, the imported map is saved and dropped, mapRestoreChecked is
            // reset so TickMap looks for a saved map on the new body, and ambient spawns wait
            // landingGrace seconds.
            if (WorldReady && worldBody != Observer.mainBody) {
                if (mapWorld != null) { SaveImportedMap(); DisposeMap(); mapRestoreChecked = false; }
                if (active) StopMode(null);
                ClearActors(); partHealth.Clear(); worldBody = Observer.mainBody; nextAmbient = landingGrace; }
            if (!FlightDriver.Pause && hadFocus && Input.GetKeyDown(toggleKey)) Toggle();
            // Combat ends as soon as the observed vessel is no longer the one combat started on,
            // or it unloads, packs or the map opens.
            if (active && (Observer != player || player == null || player.packed || !player.loaded || MapView.MapIsEnabled)) { StopMode("DOOM: возврат к обычному управлению"); return; }
            if (WorldReady && !FlightDriver.Pause && Input.GetKeyDown(menuKey)) SetMenu(!menu);
            if (menu && Input.GetKeyDown(KeyCode.Escape)) SetMenu(false);
            // stockWasPaused remembers a stock pause, so the stock UI, which may reappear during a
            // pause, is hidden again on the first unsuspended frame.
            if (active) { SetCapture(!Suspended); if (FlightDriver.Pause) stockWasPaused = true; if (!Suspended) {
                MaintainCamera();
                if (active && KSP.UI.UIMasterController.Instance != null && (stockWasPaused || KSP.UI.UIMasterController.Instance.IsUIShowing)) SetStockUi(false);
                stockWasPaused = false; } }
            if (Suspended || !WorldReady) return;
            // dt is capped at 0.1 s, so a 0.5 s hitch advances clock, cooldowns and effects by
            // only 0.1 s.
            float dt = Mathf.Min(Time.deltaTime, 0.1f); clock += dt; shotAge += dt; hurtFlash = Mathf.Max(0f, hurtFlash - dt); hitMarker = Mathf.Max(0f, hitMarker - dt); TickExpansion(dt);
            // Easter eggs, the map and ambient spawns run with or without combat; ambient spawns
            // stop while defending a ship or while a map is loaded. Input below runs only in
            // combat.
            DoomEasterEggs.Tick(active && !menu, ammo[WeaponSpec.All[weapon].AmmoSlot], Kills, Notice); TickMap(dt); if (!defending && mapWorld == null) TickAmbient(dt); if (!active) return;
            // MaintainCamera can call StopMode on an exception, so active is checked again before
            // reading input.
            cameraBridge.Sensitivity = sensitivity; cameraBridge.Speed = mapWorld == null ? movementSpeed : Mathf.Min(movementSpeed, 9.5f / 8.5f); cameraBridge.Look(dt, true); MaintainCamera(); if (!active) return;
            // Keys 1, 2, … map to weapon indices 0, 1, …; only owned weapons can be picked, and
            // shotAge is reset so the new weapon shows its idle frame.
            for (int i = 0; i < WeaponSpec.All.Length; i++) if (Input.GetKeyDown(KeyCode.Alpha1 + i)) {
                    if (HasWeapon(i)) { weapon = i; shotAge = 100f; } else Notice("Оружие нужно положить в инвентарь кербала");
            }
            if (player.isEVA && Input.GetKeyDown(KeyCode.R)) ReloadFromInventory();
            if (player.isEVA && Input.GetKeyDown(KeyCode.H)) UseSupply("kdMedkit");
            // Holding the button fires again each time clock passes nextShot, so the weapon's
            // Interval sets the rate of fire.
            if (Input.GetMouseButton(0) && clock >= nextShot) Shoot();
        }
        void FixedUpdate() {
            // The body check also stops ticking in the gap before Update has cleared actors that
            // belong to the old body.
            if (Suspended || !WorldReady || worldBody != Observer.mainBody || assets == null) return;
            float dt = Mathf.Min(Time.fixedDeltaTime, 0.1f); if (active) cameraBridge.Move();
            // Iterates a copy because an enemy is removed from the list inside the loop.
            DoomEnemy[] live = enemies.ToArray(); foreach (DoomEnemy enemy in live) { enemy.Tick(dt, this);
                // && binds tighter than ||, so an enemy is removed when it has been dead over 15
                // s, or, with no map loaded, when it is over 650 m from the observer and not
                // within 350 m of a defended ship.
                if (enemy.Dead && enemy.DeathAge > 15f || mapWorld == null && (enemy.Position.World - Observer.transform.position).sqrMagnitude > 650f * 650f && (!defending || defendedShip == null || (enemy.Position.World - defendedShip.transform.position).sqrMagnitude > 350f * 350f)) { enemy.Dispose(); enemies.Remove(enemy); } }
            // Walks backwards so RemoveAt does not shift entries that have not yet been visited.
            for (int i = projectiles.Count - 1; i >= 0; i--) {
                DoomProjectile projectile = projectiles[i]; projectile.Age += dt; Vector3 start = projectile.Position.World, end = start + projectile.Direction * projectile.Speed * dt;
                // Homing turns the heading toward the target's nearest collider point by at most
                // 1.5 rad per second, about 0.03 rad in a 0.02 s step; end is recomputed from the
                // new heading.
                if (projectile.Homing && projectile.Target != null && projectile.Target.Part != null && projectile.Target.Vessel != null && !projectile.Target.Vessel.packed) { projectile.Direction = Vector3.RotateTowards(projectile.Direction, (TargetPosition(projectile.Target.Part, start) - start).normalized, dt * 1.5f, 0f); end = start + projectile.Direction * projectile.Speed * dt; }
                // Player shots hit enemies and pass through the player vessel; hostile shots pass
                // through enemies and can hit the player vessel.
                RaycastHit hit; DoomEnemy enemy; bool blocked = Cast(start, projectile.Direction, projectile.Speed * dt, out hit, out enemy, !projectile.Friendly, projectile.Friendly);
                // A projectile ends on impact or after 5 s of flight.
                if (blocked || projectile.Age > 5f) {
                    // Direct damage goes to an enemy only for player shots, but any hit part takes
                    // it. The impact point is moved 0.2 m back so line checks start outside the
                    // surface. Splash falls off linearly: 110 damage, radius 5, distance 2.5 gives
                    // ceil(110 × 0.5) = 55.
                    if (blocked) { if (projectile.Friendly && enemy != null) { enemy.Damage(projectile.Damage, this); hitMarker = 0.12f; } Part part = hit.collider == null ? null : hit.collider.GetComponentInParent<Part>(); if (part != null) DamagePart(part, projectile.Damage); if (projectile.BlastRadius > 0f) { Vector3 impact = hit.point - projectile.Direction * 0.2f; foreach (DoomEnemy splash in enemies.ToArray()) { float d = Vector3.Distance(splash.Position.World + UpAt(splash.Position.World) * splash.Spec.Height * 0.5f, impact); if (!splash.Dead && d < projectile.BlastRadius && ClearLine(impact, splash.Position.World + UpAt(splash.Position.World) * 0.8f)) splash.Damage(Mathf.CeilToInt(projectile.ExplosionDamage * (1f - d / projectile.BlastRadius)), this); } DamagePartsInBlast(impact, projectile.BlastRadius, projectile.ExplosionDamage); ProjectileImpactEffect(impact, projectile.ImpactKind, projectile.BlastRadius); Play("DSBAREXP", 0.65f); } }
                    // A non-explosive projectile leaves a small impact sprite of radius 0.4
                    // instead of a blast.
                    if (blocked && projectile.BlastRadius == 0f) ProjectileImpactEffect(hit.point, projectile.ImpactKind, 0.4f);
                    projectile.Dispose(); projectiles.RemoveAt(i);
                } else { projectile.Position.Set(end); projectile.Visual.transform.position = end; }
            }
        }
        void LateUpdate() {
            // Runs after Update and the camera code, so the camera is enforced once more before
            // sprites are faced toward the aim transform.
            if (!WorldReady || assets == null || FlightCamera.fetch == null) return; if (active && !Suspended) MaintainCamera(); Transform camera = Aim;
            foreach (DoomEnemy enemy in enemies) enemy.Draw(assets, camera, UpAt(enemy.Position.World));
            foreach (DoomProjectile projectile in projectiles) projectile.Draw(camera, UpAt(projectile.Position.World));
            DrawPickups(camera); foreach (DoomEffect effect in effects) effect.Draw(camera, UpAt(effect.WorldPosition));
        }
        void MaintainCamera() {
            // Any camera exception ends combat, so control returns to the stock camera.
            try { cameraBridge.Ensure(player); }
            catch (Exception e) { StopMode("DOOM: ошибка камеры, управление восстановлено"); Debug.LogException(e); }
        }
        /// <summary>
        /// Losing focus releases the mouse; Suspended keeps it released until focus returns.
        /// </summary>
        void OnApplicationFocus(bool value) { hadFocus = value; if (active && !value) SetCapture(false); }
        /// <summary>
        /// Radial up from the body centre, worked out in double precision; worldBody must already
        /// be set, which Update does once WorldReady holds.
        /// </summary>
        public Vector3 UpAt(Vector3 position) { return (Vector3)((Vector3d)position - worldBody.position).normalized; }
        DoomEnemy FindEnemy(Collider collider) { foreach(DoomEnemy e in enemies) if (e.Collider==collider) return e; return null; }
        /// <summary>
        /// Hits from RaycastAll come in no set order, so the nearest hit that passes the filters is
        /// kept. Trigger colliders count only if they belong to an enemy, dead enemies never block,
        /// and the player vessel is skipped when ignorePlayer is set.
        /// </summary>
        bool Cast(Vector3 start, Vector3 direction, float range, out RaycastHit nearest, out DoomEnemy enemy, bool ignoreEnemies, bool ignorePlayer = true) {
            nearest = default(RaycastHit); enemy = null; float best = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(start, direction, range, ~((1 << 2) | (1 << 9) | (1 << 10)), QueryTriggerInteraction.Collide)) {
                if (hit.collider == null || hit.distance >= best) continue; DoomEnemy e = FindEnemy(hit.collider); if (hit.collider.isTrigger && e == null || e != null && (ignoreEnemies || e.Dead)) continue;
                Part p = hit.collider.GetComponentInParent<Part>(); if (ignorePlayer && player != null && p != null && p.vessel == player) continue; best = hit.distance; nearest = hit; enemy = e;
            } return best < float.MaxValue;
        }
        /// <summary>
        /// World geometry only: enemies are ignored, but the player vessel still blocks.
        /// </summary>
        public bool WorldCast(Vector3 start, Vector3 direction, float range, out RaycastHit hit) { DoomEnemy e; return Cast(start, direction, range, out hit, out e, true, false); }
        /// <summary>
        /// Stops 0.2 m short of the target so the target's own surface does not count as a block; a
        /// target 10 m away is tested over 9.8 m.
        /// </summary>
        public bool ClearLine(Vector3 start, Vector3 target) { RaycastHit hit; Vector3 delta = target - start; return !WorldCast(start, delta.normalized, Mathf.Max(0f, delta.magnitude - 0.2f), out hit); }
        /// <summary>
        /// Accepts ground only where the surface normal is within about 57° of up (dot &gt; 0.55);
        /// on a miss point is left at start.
        /// </summary>
        public bool Ground(Vector3 start, Vector3 up, float distance, out Vector3 point) {
            RaycastHit hit; if (WorldCast(start, -up, distance, out hit) && Vector3.Dot(hit.normal, up) > 0.55f) { point = hit.point; return true; } point = start; return false;
        }
        void Shoot() {
            // With no weapon, firing is locked out for 0.5 s so the notice does not repeat every
            // frame.
            if (!HasWeapon(weapon)) { nextShot = clock + 0.5f; Notice("Нет оружия в инвентаре. Открой F7 → Снаряжение"); return; }
            // An empty magazine first tries to open an inventory pack; only if that fails does the
            // 0.3 s lockout and empty click happen.
            WeaponSpec spec = WeaponSpec.All[weapon]; if (!infiniteAmmo && ammo[spec.AmmoSlot] < spec.Cost && !ReloadFromInventory()) { nextShot = clock + 0.3f; Play("DSNOWAY", 0.3f); return; }
            if (!infiniteAmmo) ammo[spec.AmmoSlot] -= spec.Cost; nextShot = clock + spec.Interval; shotAge = 0f; Play(spec.Sound, 0.65f); cameraBridge.Recoil = weapon == 2 ? 5f : weapon == 1 || weapon == 4 ? 3f : 0.6f; Transform aim = Aim;
            // Projectile weapons: index 7 uses damage 300 and blast 10, index 4 uses 90 at speed
            // 45 with blast 5, and the rest use 20 at speed 65 with no blast; SpawnProjectile
            // derives look and explosion strength from these numbers.
            if (spec.Projectile) { SpawnProjectile(aim.position + aim.forward * 0.2f, aim.forward, true, weapon == 7 ? 300 : (weapon == 4 ? 90 : 20), weapon == 4 ? 45f : 65f, weapon == 7 ? 10f : (weapon == 4 ? 5f : 0f)); return; }
            for (int i = 0; i < spec.Pellets; i++) {
                // Each pellet is turned by up to ±Spread sideways and ±0.45·Spread vertically
                // around the aim axes.
                Vector3 dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-spec.Spread, spec.Spread), aim.up) * Quaternion.AngleAxis(UnityEngine.Random.Range(-spec.Spread * .45f, spec.Spread * .45f), aim.right) * aim.forward;
                RaycastHit hit; DoomEnemy e;
                // Weapon 6 reaches only 2.7 m; the others reach 200 m.
                if (Cast(aim.position, dir, weapon == 6 ? 2.7f : 200f, out hit, out e, false)) {
                    // Random.Range with ints excludes the upper bound, so weapon 6 deals 15–29 and
                    // the others 5, 10 or 15.
                    int damage = weapon == 6 ? UnityEngine.Random.Range(15, 30) : UnityEngine.Random.Range(1, 4) * 5;
                    if (e != null) { e.Damage(damage, this); hitMarker = .15f; } else if (hit.collider != null) DamagePart(hit.collider.GetComponentInParent<Part>(), damage);
                    // Only the first pellet draws a tracer and impact sprite, which limits effects
                    // for multi-pellet shots.
                    if (i == 0) { ShotEffect(aim.position, hit.point); ImpactEffect(hit.point, e != null); }
                } else if (i == 0 && weapon != 6) ShotEffect(aim.position, aim.position + dir * 100f);
            }
        }
        public void SpawnProjectile(Vector3 pos, Vector3 dir, bool friendly, int damage, float speed, float blastRadius, bool homing = false, DoomTarget target = null, string kind = null) {
            // New projectiles beyond 128 are dropped. Material comes from the parameters: player
            // shots with damage ≥ 300 use the BFG material, player shots without blast the plasma
            // material, everything else the fire material.
            if (projectiles.Count >= 128) return; DoomProjectile p = new DoomProjectile(worldBody, pos, dir, friendly, damage, speed, blastRadius, friendly && damage >= 300 ? bfgMaterial : friendly && blastRadius == 0f ? plasmaMaterial : fireMaterial);
            // Explosion strength is 500 for damage ≥ 300, 90 for hostile shots of damage ≥ 40,
            // otherwise 110; the sprite kind is likewise derived unless one is passed in.
            p.Homing = homing; p.Target = target; p.ExplosionDamage = damage >= 300 ? 500 : (damage >= 40 && !friendly ? 90 : 110); p.Configure(assets, kind ?? (friendly ? damage >= 300 ? "bfg" : blastRadius > 0f ? "rocket" : "plasma" : blastRadius > 0f ? "rocket" : homing ? "revenant" : "imp"), spriteMaterial); projectiles.Add(p);
        }
        public void HurtPlayer(int damage) {
            // Armor takes up to a third of each hit: 30 damage with 5 armor absorbs 5 and costs 25
            // health. Defeat resets health to 100 and grants 10 s of clock time without damage.
            if (godMode) return; if (clock < graceUntil) return; int absorbed = Mathf.Min(armor, damage / 3); armor -= absorbed; health -= damage - absorbed; hurtFlash = .25f; Play("DSPLPAIN", .5f); if (health <= 0) { Play("DSPDIEHI", .65f); if (active) StopMode("Поражение! Кербал жив; 10 секунд на отступление"); else Notice("DOOM: поражение! 10 секунд на отступление"); health = 100; graceUntil = clock + 10f; }
        }
        /// <summary>
        /// Volume follows the stock ship volume setting.
        /// </summary>
        public void Play(string name,float volume) { if (assets==null||audioSource==null||string.IsNullOrEmpty(name)) return; AudioClip clip=assets.Sound(name); if (clip!=null) audioSource.PlayOneShot(clip,volume*GameSettings.SHIP_VOLUME); }
        void TickAmbient(float dt) {
            if (!ambientEnabled || assetsFailed) return; Vessel v=Observer;
            // CombatRules decides from body, home-world, terrain and flight state whether ambient
            // encounters may happen here.
            if (!CombatRules.AmbientAllowed(worldBody.bodyName,worldBody==FlightGlobals.GetHomeBody(),worldBody.pqsController!=null,v.Landed,v.Splashed,v.heightFromTerrain)) return;
            // The interval is randomised by ±20%, so 35 s gives 28–42 s. An asset failure sets
            // assetsFailed, which stops further ambient attempts.
            nextAmbient-=dt; if (nextAmbient>0f || AliveCount()>=ambientLimit) return; nextAmbient=encounterInterval*UnityEngine.Random.Range(.8f,1.2f); if (!LoadAssets()) { assetsFailed=true; return; }
            // Spawn directions are built around the vessel's forward flattened onto the ground
            // plane, with two fixed fallbacks when that vector is nearly vertical.
            int spawned=0; Vector3 center=v.transform.position, up=UpAt(center), forward=Vector3.ProjectOnPlane(v.transform.forward,up).normalized; if (forward.sqrMagnitude<.01f) forward=Vector3.Cross(up,Vector3.right).normalized; if (forward.sqrMagnitude<.01f) forward=Vector3.Cross(up,Vector3.forward).normalized;
            // Up to 20 tries for at most 3 monsters in a ring 45–90 m out; the exclusive upper
            // bound leaves the last MonsterSpec out of ambient spawns.
            for (int attempt=0; attempt<20 && spawned<3 && AliveCount()<ambientLimit; attempt++) { Vector3 dir=Quaternion.AngleAxis(UnityEngine.Random.Range(0,360),up)*forward; int type=UnityEngine.Random.Range(0,MonsterSpec.All.Length-1); if (TrySpawnAt(type,center+dir*UnityEngine.Random.Range(45,90),up)) spawned++; }
            Debug.Log("[KerbalDoom] AMBIENT "+worldBody.bodyName+" spawned="+spawned+" alive="+AliveCount()+" combat="+active);
        }
        bool TrySpawnAt(int type, Vector3 position, Vector3 up) {
            // Capped at 64 enemies. Ground is searched from 45 m above the point down 110 m, so
            // the point may sit up to 65 m above the ground.
            if (enemies.Count>=64) return false; Vector3 ground; if (!Ground(position+up*45f,up,110f,out ground)) return false;
            MonsterSpec spec=MonsterSpec.All[type]; Vector3 root=ground+up*(spec.Flying?1.5f:.08f);
            // Rejects a spot closer to a live enemy than the two radii plus 0.2 m.
            foreach (DoomEnemy existing in enemies) if(!existing.Dead && Vector3.Distance(existing.Position.World,root)<existing.Spec.Radius+spec.Radius+.2f) return false;
            // Rejects a spot whose monster capsule would overlap any non-trigger collider.
            foreach (Collider c in Physics.OverlapCapsule(root+up*spec.Radius,root+up*(spec.Height-spec.Radius),spec.Radius,~((1 << 2) | (1 << 9) | (1 << 10)),QueryTriggerInteraction.Ignore)) if(c!=null) return false;
            enemies.Add(new DoomEnemy(spec,worldBody,root,spriteMaterial)); return true;
        }
        public DoomTarget FindTarget(Vector3 position) {
            // While defending, every enemy targets the defended ship's root part, ahead of any
            // nearer vessel.
            if (defending && defendedShip != null && defendedShip.loaded && !defendedShip.packed && defendedShip.mainBody == worldBody && defendedShip.rootPart != null) return new DoomTarget { Vessel = defendedShip, Part = defendedShip.rootPart, Position = TargetPosition(defendedShip.rootPart, position) };
            // Scores are squared distances, so only parts within 260 m can be chosen.
            DoomTarget best = null; float bestScore = 260f * 260f;
            foreach (Vessel v in FlightGlobals.VesselsLoaded) {
                // With no map loaded, only landed vessels and EVA kerbals are targets; vessels
                // over 350 m away are skipped.
                if (v == null || v.packed || !v.loaded || v.mainBody != worldBody) continue; if (mapWorld == null && !v.Landed && !v.isEVA) continue; if ((v.transform.position-position).sqrMagnitude>350f*350f) continue;
                foreach (Part p in v.parts) {
                    // EVA kerbals have their squared distance scaled by 0.65: a kerbal at 100 m
                    // scores 6500, ahead of a part at 90 m scoring 8100.
                    if (p == null || p.State == PartStates.DEAD) continue; Vector3 point = p.rb != null ? p.rb.worldCenterOfMass : p.transform.position; float score = (point-position).sqrMagnitude * (v.isEVA ? .65f : 1f);
                    if (score < bestScore) { bestScore = score; best = new DoomTarget { Vessel = v, Part = p, Position = point }; }
                }
            }
            // Refined only for the winner, so the collider search in TargetPosition runs once.
            if (best != null) best.Position = TargetPosition(best.Part, position);
            return best;
        }
        public Vector3 TargetPosition(Part part, Vector3 from) {
            // Starts at the centre of mass or origin and moves to the nearest point on the part's
            // own enabled solid colliders; colliders of child parts are excluded by the parent
            // check.
            Vector3 point = part.rb != null ? part.rb.worldCenterOfMass : part.transform.position; float bestScore = float.MaxValue;
            foreach (Collider c in part.GetComponentsInChildren<Collider>()) {
                if (!c.enabled || c.isTrigger || c.GetComponentInParent<Part>()!=part) continue;
                Vector3 p = c.ClosestPoint(from); float score = (p-from).sqrMagnitude; if (score<bestScore) { point=p; bestScore=score; }
            }
            return point;
        }
        public bool CanHitTarget(Vector3 start, DoomTarget target) {
            // Casts 0.4 m past the aim point so the target surface itself is reached.
            Vector3 delta = target.Position-start; RaycastHit hit; if (!WorldCast(start,delta.normalized,delta.magnitude+.4f,out hit)) return false;
            Part p = hit.collider == null ? null : hit.collider.GetComponentInParent<Part>(); if (p == null || p.vessel != target.Vessel) return false;
            // On success the target is updated in place to the part and point actually hit.
            target.Part = p; target.Position = hit.point; return true;
        }
        public void AttackTarget(DoomTarget target, int damage) { if (target != null && target.Part != null) DamagePart(target.Part, damage); }
        void DamagePart(Part part, int damage) {
            // Damage is ignored for dead, vessel-less or packed parts and for zero or negative
            // amounts.
            if (part == null || part.State == PartStates.DEAD || part.vessel == null || part.vessel.packed || damage <= 0) return;
            // Hits on the observed EVA kerbal go to marine health, not to part durability.
            if (part.vessel == Observer && Observer.isEVA) { HurtPlayer(damage); return; }
            // shipDamage scales ship damage, and 0 disables it: 20 × 0.5 = 10, while 1 × 0.4
            // rounds to 0 and is dropped.
            damage = Mathf.RoundToInt(damage * shipDamage); if (damage <= 0) return;
            // Durability is created on first hit from the part's mass.
            PartDamageState state; if (!partHealth.TryGetValue(part, out state)) { state = new PartDamageState(part.mass); partHealth[part] = state; }
            bool destroyed = state.Apply(damage); if (active) hitMarker = .15f; if (!destroyed) return;
            // The entry is removed before explode, so a destroyed part leaves nothing in
            // partHealth.
            partHealth.Remove(part); Debug.Log("[KerbalDoom] PART_DESTROYED "+part.name+" vessel="+part.vessel.vesselName); part.explode();
        }
        void DamagePartsInBlast(Vector3 impact, float radius, int damage) {
            // Gathers all parts first, so vessel part lists are not read while DamagePart may be
            // destroying parts.
            List<Part> parts = new List<Part>(); foreach (Vessel v in FlightGlobals.VesselsLoaded) if (v != null && v.loaded && !v.packed && v.mainBody == worldBody) parts.AddRange(v.parts);
            // Each part is measured at its nearest collider point and damaged with linear falloff,
            // but only if nothing blocks the line or the first thing hit is that part.
            foreach (Part part in parts) { if (part == null) continue; Vector3 point = TargetPosition(part, impact); float d = Vector3.Distance(point, impact); if (d >= radius) continue; Vector3 direction = point - impact; RaycastHit hit; bool blocked = WorldCast(impact, direction.normalized, Mathf.Max(0f, d - .05f), out hit); if (!blocked || hit.collider != null && hit.collider.GetComponentInParent<Part>() == part) DamagePart(part, Mathf.CeilToInt(damage * (1f - d / radius))); }
        }
        void Spawn(int type) {
            // The flattened camera heading is used first, with the vessel's forward as fallback
            // when looking straight up or down.
            if (!WorldReady || !LoadAssets()) return; int spawned=0; Vector3 center=Observer.transform.position, up=UpAt(center); Vector3 forward=Vector3.ProjectOnPlane(FlightCamera.fetch.mainCamera.transform.forward,up).normalized; if (forward.sqrMagnitude<.01f) forward=Vector3.ProjectOnPlane(Observer.transform.forward,up).normalized;
            // Monsters are fanned across −55° to +55°: five give −55, −27.5, 0, 27.5 and 55
            // degrees at spawnDistance.
            for (int i=0;i<spawnCount && enemies.Count<64;i++) { float angle = spawnCount == 1 ? 0f : -55f + 110f * i / Math.Max(1, spawnCount - 1); Vector3 pos=center+Quaternion.AngleAxis(angle,up)*forward*spawnDistance; if (TrySpawnAt(type,pos,up)) spawned++; }
            // Writes status directly, so the result shows in the menu without a stock screen
            // message.
            status = spawned > 0 ? "Добавлено: " + spawned + " — " + MonsterSpec.All[type].Name : "Нет свободного места. Измени дистанцию или направление."; statusUntil=Time.realtimeSinceStartup+6f; Debug.Log("[KerbalDoom] SPAWN "+MonsterSpec.All[type].Prefix+" count="+spawned+" total="+enemies.Count);
        }
        /// <summary>
        /// ClearExpansionActors also rewinds an interrupted defense wave.
        /// </summary>
        void ClearActors() { foreach(DoomEnemy e in enemies) e.Dispose(); enemies.Clear(); foreach(DoomProjectile p in projectiles) p.Dispose(); projectiles.Clear(); ClearExpansionActors(); }
        /// <summary>
        /// The marine and settings are saved before teardown; then combat is stopped, map and
        /// actors disposed, and the materials this class made destroyed.
        /// </summary>
        void OnDestroy() { SaveMarine(); PersistSettings(); StopMode(null); DisposeMap(); ClearActors(); partHealth.Clear(); if (assets!=null) assets.Dispose(); if(spriteMaterial!=null) Destroy(spriteMaterial); if(fireMaterial!=null) Destroy(fireMaterial); if(plasmaMaterial!=null) Destroy(plasmaMaterial); if(bfgMaterial!=null) Destroy(bfgMaterial); if(Instance==this) Instance=null; }
    }
}
