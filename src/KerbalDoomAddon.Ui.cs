/*
 * Draws the immediate-mode GUI and runs imported DOOM maps. Each GUI pass loads assets if the menu
 * needs them, then draws either the DOOM button or, in combat, the weapon sprite, hurt flash,
 * crosshair and HUD, plus a menu window whose tabs lead to the spawn, map and expansion pages. The
 * map part builds a DoomMapWorld next to the vessel and moves vessels into it, keeping their
 * origin in mapReturns. It spawns monsters and loot from the map's things as the player nears
 * them. Anchor, orientation, progress, used things and return points are written to DoomScenario
 * so the map can be rebuilt after a reload or on returning to its body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
namespace KerbalDoom {
    public sealed partial class KerbalDoomAddon {
        GUIStyle text, small, title, number, button; Vector2 menuScroll;
        /// <summary>
        /// Position and size are in the scaled GUI units set up in DrawModUi.
        /// </summary>
        Rect window = new Rect(20f, 45f, 520f, 620f);
        /// <summary>
        /// mapRestoreChecked makes TickMap look for a saved map only until one is restored or none
        /// is found.
        /// </summary>
        DoomMapWorld mapWorld; BodyPoint mapAnchor; string[] mapNames; int selectedMap; Vector3 mapForward; bool mapRestoreChecked, mapCompletedNotice;
        string mapName = ""; int mapSkill = 1; float mapScale = .04f;
        /// <summary>
        /// Indices into the map's Things that are used up and must not spawn again.
        /// </summary>
        readonly HashSet<int> consumedMapThings = new HashSet<int>();
        /// <summary>
        /// Live map monster → index of the thing it came from.
        /// </summary>
        readonly Dictionary<DoomEnemy, int> mapActors = new Dictionary<DoomEnemy, int>();
        /// <summary>
        /// Thing index → sprite object of loot not yet picked up.
        /// </summary>
        readonly Dictionary<int, GameObject> mapLoot = new Dictionary<int, GameObject>();
        /// <summary>
        /// Where each moved vessel came from, keyed by vessel id, so it can be put back.
        /// </summary>
        readonly Dictionary<Guid, MapReturn> mapReturns = new Dictionary<Guid, MapReturn>();
        sealed class MapReturn { public Vessel Vessel; public BodyPoint Point; public Quaternion Rotation; }
        /// <summary>
        /// Built once, on the first GUI call, because GUI.skin is only usable inside OnGUI.
        /// </summary>
        void Styles() { if(text!=null) return; text=new GUIStyle(GUI.skin.label){fontSize=15,wordWrap=true}; text.normal.textColor=new Color(.87f,.84f,.73f); small=new GUIStyle(text){fontSize=12}; title=new GUIStyle(text){fontSize=23,fontStyle=FontStyle.Bold}; title.normal.textColor=new Color(1f,.32f,.16f); number=new GUIStyle(text){fontSize=26,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter}; number.normal.textColor=new Color(1f,.25f,.12f); button=new GUIStyle(GUI.skin.button){fontSize=14,fixedHeight=29f}; }
        void OnGUI() {
            // Setting assetsFailed on failure stops the WAD from being reopened on every GUI event
            // while the menu is open.
            if (menu && assets == null && !assetsFailed) assetsFailed = !LoadAssets();
            DoomUi.Begin(assets);
            // End runs in finally so DoomUi state is restored even if drawing throws.
            try { DrawModUi(); } finally { DoomUi.End(); }
        }
        void DrawModUi() {
            Styles();
            if (menu) button = new GUIStyle(GUI.skin.button) { fontSize = 14, fixedHeight = 29f };
            // GUI is laid out on a 720-unit-high canvas with scale at least 0.65; a 1920×1080
            // screen gives scale 1.5 and a 1280×720 canvas.
            Matrix4x4 save=GUI.matrix; float scale=Mathf.Max(.65f,Screen.height/720f); float w=Screen.width/scale,h=Screen.height/scale;
            // The window is kept at least 4 units inside the canvas after a resize.
            window.x=Mathf.Clamp(window.x,4f,Mathf.Max(4f,w-window.width-4f)); window.y=Mathf.Clamp(window.y,4f,Mathf.Max(4f,h-window.height-4f));
            GUI.matrix=Matrix4x4.Scale(new Vector3(scale,scale,1f));
            // Outside combat only the DOOM button and the spawn window are drawn, and the matrix
            // is restored before the early return.
            if (!active) { Vessel observer=FlightGlobals.ActiveVessel; if (observer!=null && !MapView.MapIsEnabled && GUI.Button(new Rect(w-190f,90f,175f,34f),"DOOM  ["+toggleKey+"]",button)) Toggle();
                // Both branches use window id 618204, so the spawn and invasion menus are the same
                // window.
                if (menu && WorldReady) window=GUI.Window(618204,window,DrawMenu,"KERBAL DOOM — СПАВН",GUI.skin.window); GUI.matrix=save; return; }
            GUI.depth=-20;
            // Weapon, flash, crosshair and HUD are hidden during a stock pause.
            if (!FlightDriver.Pause) {
                DrawWeapon(w,h);
                if (hurtFlash>0f) { GUI.color=new Color(1f,0f,0f,hurtFlash*.8f); GUI.DrawTexture(new Rect(0,0,w,h),Texture2D.whiteTexture); GUI.color=Color.white; }
                // The crosshair turns red while hitMarker is counting down after a hit.
                float x=w*.5f,y=h*.5f; GUI.color=hitMarker>0f?Color.red:new Color(.75f,1f,.7f,.8f); GUI.DrawTexture(new Rect(x-7,y,15,1),Texture2D.whiteTexture); GUI.DrawTexture(new Rect(x,y-7,1,15),Texture2D.whiteTexture); GUI.color=Color.white; DrawHud(w,h);
            }
            if (menu) window=GUI.Window(618204,window,DrawMenu,"KERBAL DOOM — ВТОРЖЕНИЕ",GUI.skin.window); GUI.matrix=save;
        }
        void DrawWeapon(float width,float height) {
            if (!HasWeapon(weapon)) return;
            // The firing frame is picked by progress through the interval: frames "ABC", interval
            // 0.3 and shotAge 0.15 give index 1, frame 'B'.
            WeaponSpec spec=WeaponSpec.All[weapon]; char frame='A'; if (shotAge<spec.Interval) { string frames=spec.FireFrames; frame=frames[Mathf.Min(frames.Length-1,(int)(shotAge/spec.Interval*frames.Length))]; }
            // A missing firing frame falls back to the idle patch; the muzzle flash shows during
            // the first 0.09 s of a shot.
            string patch=spec.Prefix+frame+"0"; if (!assets.Wad.Contains(patch)) patch=spec.Prefix+"A0"; float scale=Mathf.Min(height/240f,width/320f)*weaponSize,barHeight=DoomHud.BarHeight(width,height); DrawPatch(patch,width*.5f,height-barHeight,scale,true); if (shotAge<.09f && !string.IsNullOrEmpty(spec.Flash)) DrawPatch(spec.Flash+"A0",width*.5f,height-barHeight,scale,true);
        }
        /// <summary>
        /// Weapon patches are placed relative to the current weapon's idle frame, so every firing
        /// frame lines up with it.
        /// </summary>
        void DrawPatch(string name,float x,float y,float pixel,bool weaponPatch) {
            Texture2D texture=assets.Texture(name); if (texture==null) return;
            WadArchive.Patch info=assets.Info(name), reference=assets.Info(WeaponSpec.All[weapon].Prefix+"A0");
            // Works out the status bar height again from the screen, since only x (half the width)
            // and the bar top are passed in.
            float barHeight=DoomHud.BarHeight(x*2f,Screen.height/Mathf.Max(.65f,Screen.height/720f));
            CombatRules.Placement p=CombatRules.WeaponPlacement(info,reference,x*2f,y+barHeight,barHeight,pixel);
            Rect r=weaponPatch?new Rect(p.X,p.Y,p.Width,p.Height):new Rect(x,y,texture.width*pixel,texture.height*pixel); GUI.DrawTexture(r,texture,ScaleMode.StretchToFill,true);
        }
        void DrawHud(float width,float height) {
            bool[] owned=new bool[WeaponSpec.All.Length];
            for (int i=0;i<owned.Length;i++) owned[i]=HasWeapon(i);
            // Key state comes from the loaded map, or 0 without one.
            DoomHud.Draw(assets,width,height,health,armor,weapon,ammo,infiniteAmmo,Kills,hurtFlash,owned,mapWorld==null?0:mapWorld.Keys,0);
            if (Time.realtimeSinceStartup<statusUntil) DoomUi.DrawText(assets,status,new Rect(24,18,width-48,70),2);
            DrawTargetInfo(width,height);
        }
        int AliveCount() { int c=0; foreach(DoomEnemy e in enemies) if(!e.Dead) c++; return c; }
        void DrawMenu(int id) {
            DoomUi.DrawTitle(assets, GUILayoutUtility.GetRect(200, 62, GUILayout.ExpandWidth(true)));
            // Tab 4 is the map page and tabs 1–3 the expansion pages; each branch still makes the
            // top 420×23 strip draggable before returning.
            menuTab=GUILayout.Toolbar(menuTab,new[]{"Спавн","Снаряжение","Волны","Настройки","Карты DOOM"}); if (menuTab==4) { DrawMapMenu(); GUI.DragWindow(new Rect(0,0,420,23)); return; } if (menuTab!=0) { DrawExpansionMenu(); GUI.DragWindow(new Rect(0,0,420,23)); return; }
            GUILayout.Label("НЕЖИТЬ НА ПОВЕРХНОСТИ",title); GUILayout.Label("Бой приостановлен, пока открыто это меню.",small); GUILayout.Label("Автоспавн: другие миры, кроме Кербина. F8 не удаляет врагов.",small);
            GUILayout.BeginHorizontal(); GUILayout.Label("Количество: "+spawnCount,text,GUILayout.Width(145)); if(GUILayout.Button("1",button)) spawnCount=1; if(GUILayout.Button("5",button)) spawnCount=5; if(GUILayout.Button("10",button)) spawnCount=10; GUILayout.EndHorizontal();
            GUILayout.Label("Дистанция: "+Mathf.RoundToInt(spawnDistance)+" м",text); spawnDistance=GUILayout.HorizontalSlider(spawnDistance,6f,50f);
            menuScroll=GUILayout.BeginScrollView(menuScroll,GUILayout.Height(195));
            for(int i=0;i<MonsterSpec.All.Length;i++) if(GUILayout.Button("+  "+MonsterSpec.All[i].Name+"  ["+MonsterSpec.All[i].Health+" HP]",button)) Spawn(i);
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal(); godMode=GUILayout.Toggle(godMode,"Бессмертие"); infiniteAmmo=GUILayout.Toggle(infiniteAmmo,"Бесконечные патроны"); GUILayout.EndHorizontal();
            // The refill button sets fixed test values. The clear button stops defense before
            // clearing, so no new wave starts.
            GUILayout.BeginHorizontal(); if(GUILayout.Button("Тест: HP + боезапас",button)) { health=100; armor=100; ammo[0]=400; ammo[1]=100; ammo[2]=50; ammo[3]=400; } if(GUILayout.Button("Убрать всех",button)) { StopDefense(); ClearActors(); } GUILayout.EndHorizontal();
            GUILayout.Label(Time.realtimeSinceStartup<statusUntil?status:"Живых: "+AliveCount()+" / 64. Спавн перед направлением взгляда.",small,GUILayout.Height(36));
            if(GUILayout.Button("В БОЙ  ["+menuKey+"]",button)) SetMenu(false); GUI.DragWindow(new Rect(0,0,420,23));
        }
        /// <summary>
        /// Names are listed once; on failure an empty array is kept so the WAD is not reread every
        /// GUI frame.
        /// </summary>
        void EnsureMapNames() {
            if (mapNames != null) return;
            try { mapNames = new DoomMapArchive(wadPath).Maps.ToArray(); }
            catch (Exception e) { mapNames = new string[0]; Notice("Карты WAD: " + e.Message); }
        }
        void BuildImportedMap() {
            if (!WorldReady || !LoadAssets()) return;
            // A map can only be built when landed or below 500 m above terrain.
            if (!Observer.Landed && Observer.heightFromTerrain > 500f) { Notice("Для ходьбы по карте выбери поверхность или низкий полёт. Обычный режим DOOM доступен и на орбите."); return; }
            EnsureMapNames(); if (mapNames.Length == 0) return;
            // A new map is refused while vessels from an earlier one are still away.
            if (mapReturns.Count != 0) { Notice("Сначала верни перенесённые аппараты и кербалов из предыдущей карты"); return; }
            ConfigNode existing = DoomScenario.Instance == null ? null : DoomScenario.Instance.ImportedMap;
            // A saved map on this body with unreturned vessels is rebuilt instead of replaced; one
            // on another body blocks building until those vessels return.
            if (existing != null && mapWorld == null && existing.GetNodes("RETURN").Length != 0 && existing.GetValue("body") == worldBody.bodyName) { RestoreImportedMap(existing); Notice("Восстановлена предыдущая карта. Сначала верни её участников."); return; }
            if (existing != null && existing.GetValue("body") != worldBody.bodyName && existing.GetNodes("RETURN").Length != 0) { Notice("Сначала верни аппараты из карты на " + existing.GetValue("body")); return; }
            // Defense, actors and any current map are dropped before building.
            StopDefense(); ClearActors(); DisposeMap();
            Vector3 anchor = Observer.transform.position, up = UpAt(anchor);
            mapForward = Vector3.ProjectOnPlane(Aim.forward, up).normalized; if (mapForward.sqrMagnitude < .01f) mapForward = Vector3.Cross(up, Vector3.right).normalized;
            // The anchor starts 55 m ahead along the flattened view direction and 24 m up.
            anchor += mapForward * 55f + up * 24f;
            try {
                mapName = mapNames[Mathf.Clamp(selectedMap, 0, mapNames.Length - 1)];
                DoomMapData data = new DoomMapArchive(wadPath).Load(mapName);
                int lowest = int.MaxValue; foreach (DoomMapData.Sector sector in data.Sectors) lowest = Math.Min(lowest, sector.Floor);
                // Height of the player start floor above the lowest sector floor, in metres: 128
                // units at scale 0.04 gives 5.12 m.
                float startHeight = (float)((data.MapFloorAt(data.PlayerStart.X, data.PlayerStart.Y) - lowest) * mapScale);
                // Distance from the player start to the farthest bounding-box corner: offsets of
                // 3000 and 2000 units give about 3606 × 0.04 ≈ 144 m.
                float radius = (float)Math.Sqrt(Math.Pow(Math.Max(Math.Abs(data.MinX - data.PlayerStart.X), Math.Abs(data.MaxX - data.PlayerStart.X)), 2) + Math.Pow(Math.Max(Math.Abs(data.MinY - data.PlayerStart.Y), Math.Abs(data.MaxY - data.PlayerStart.Y)), 2)) * mapScale;
                double localMaximum = worldBody.GetAltitude(Observer.transform.position);
                double localMinimum = localMaximum;
                // Terrain is sampled at eight points 45° apart on that radius around the anchor.
                for (int i = 0; i < 8; i++) {
                    Vector3 point = anchor + Quaternion.AngleAxis(i * 45f, up) * mapForward * radius;
                    double terrain = worldBody.TerrainAltitude(worldBody.GetLatitude(point), worldBody.GetLongitude(point));
                    localMaximum = Math.Max(localMaximum, terrain); localMinimum = Math.Min(localMinimum, terrain);
                }
                int highest = lowest;
                foreach (DoomMapData.Sector sector in data.Sectors) highest = Math.Max(highest, sector.Floor);
                // Relief adds the terrain spread to the map's floor spread; over 850 m the build
                // is refused.
                double localRelief = localMaximum - localMinimum + (highest - lowest) * mapScale;
                if (localRelief > 850.0) { Notice("Слишком неровный рельеф для карты. Выбери ровную площадку — KSP ограничивает распознавание высоких платформ."); return; }
                double lowestPlatform = worldBody.GetAltitude(anchor);
                // Lifts the anchor so its altitude is at least highest terrain + startHeight + 12
                // m: terrain 100, start 5.12 and anchor at 110 give a 7.12 m lift.
                if (localMaximum + startHeight + 12.0 > lowestPlatform) anchor += up * (float)(localMaximum + startHeight + 12.0 - lowestPlatform);
                mapAnchor = new BodyPoint(worldBody, anchor); mapWorld = new DoomMapWorld(wadPath, mapName, worldBody, anchor, mapForward, mapScale);
                // A new map starts with no used things and no map monsters.
                mapRestoreChecked = true; mapCompletedNotice = false; consumedMapThings.Clear(); mapActors.Clear();
                // Saved at once so the map survives a reload.
                SaveImportedMap(); Notice(mapName + " загружена рядом с аппаратом. «Войти» переносит только выбранного кербала/аппарат.");
                if (DoomGlobalSettings.Current.EasterEggs) status = DoomEasterEggs.Quip("map");
            } catch (Exception e) { DisposeMap(); Notice("Не удалось загрузить карту: " + e.Message); Debug.LogException(e); }
        }
        void EnterImportedMap() {
            if (mapWorld == null || !WorldReady) return;
            // Vessels must be landed to move; EVA kerbals can always enter.
            Vessel vessel = Observer; if (!vessel.isEVA && !vessel.Landed) { Notice("Для переноса аппарата сначала посади его; режим DOOM в воздухе доступен без переноса"); return; }
            Vector3 up = UpAt(mapWorld.PlayerStartWorld); float clearance = vessel.isEVA ? .25f : VesselGroundClearance(vessel, up);
            // Clearance over 5 m means a vessel too tall for the corridors.
            if (!vessel.isEVA && clearance > 5f) { Notice("Для оригинальных коридоров нужен небольшой аппарат или ровер"); return; }
            Vector3 target = mapWorld.PlayerStartWorld + up * clearance;
            if (!vessel.isEVA && !VesselFits(vessel, target, up)) { Notice("Аппарат не помещается у старта карты. Оставь его снаружи и войди кербалом."); return; }
            // The first origin is kept, so entering twice still returns the vessel to where it
            // stood before the first entry.
            if (!mapReturns.ContainsKey(vessel.id)) mapReturns[vessel.id] = new MapReturn { Vessel = vessel, Point = new BodyPoint(vessel.mainBody, vessel.transform.position), Rotation = vessel.transform.rotation };
            // Combat is stopped before teleporting and turned back on by Toggle below, which
            // rebinds the camera to the moved vessel.
            if (active) StopMode(null);
            vessel.SetPosition(target); vessel.SetWorldVelocity(Vector3d.zero); if (vessel.isEVA) vessel.SetRotation(Quaternion.LookRotation(mapWorld.PlayerForward, up));
            SetMenu(false); Toggle(); SaveImportedMap();
        }
        static float VesselGroundClearance(Vessel vessel, Vector3 up) {
            // For each solid collider, the box extents projected onto up give the box's reach
            // along up, so its lowest point relative to the vessel origin is found. minimum starts
            // at 0, so the result is at least 0.2; a collider bottom 1.3 m below the origin gives
            // 1.5.
            float minimum = 0f; foreach (Part part in vessel.parts) { if (part == null) continue; foreach (Collider c in part.GetComponentsInChildren<Collider>()) { if (!c.enabled || c.isTrigger || c.GetComponentInParent<Part>() != part) continue; Bounds b = c.bounds; float extent = Mathf.Abs(up.x)*b.extents.x+Mathf.Abs(up.y)*b.extents.y+Mathf.Abs(up.z)*b.extents.z; minimum = Mathf.Min(minimum, Vector3.Dot(b.center-vessel.transform.position,up)-extent); } }
            return -minimum + .2f;
        }
        bool VesselFits(Vessel vessel, Vector3 target, Vector3 up) {
            // Starts as a 1 m box on the vessel origin and is replaced by the first collider box,
            // then grows to hold all of them.
            bool found=false; Bounds combined=new Bounds(vessel.transform.position,Vector3.one);
            foreach (Part part in vessel.parts) { if (part==null) continue; foreach (Collider c in part.GetComponentsInChildren<Collider>()) { if (!c.enabled||c.isTrigger||c.GetComponentInParent<Part>()!=part) continue; if (!found) { combined=c.bounds; found=true; } else combined.Encapsulate(c.bounds); } }
            Vector3 center=combined.center + target - vessel.transform.position;
            // The axis-aligned box at 95% size, shifted to the target, fails on any collider not
            // belonging to this vessel.
            foreach (Collider c in Physics.OverlapBox(center,combined.extents*.95f,Quaternion.identity,~((1 << 2) | (1 << 9) | (1 << 10)),QueryTriggerInteraction.Ignore)) { Part p=c.GetComponentInParent<Part>(); if (p==null||p.vessel!=vessel) return false; }
            return true;
        }
        void ReturnFromMap(bool all) {
            if (active) StopMode(null);
            // Iterates a copy because entries are removed inside the loop.
            foreach (MapReturn item in new List<MapReturn>(mapReturns.Values)) {
                // Vessels that are unloaded, packed or on another body stay in mapReturns for a
                // later call; with all false only the observed vessel returns.
                if (item.Vessel == null || !item.Vessel.loaded || item.Vessel.packed || item.Vessel.mainBody != item.Point.Body || (!all && item.Vessel != Observer)) continue;
                item.Vessel.SetPosition(item.Point.World); item.Vessel.SetRotation(item.Rotation); item.Vessel.SetWorldVelocity(Vector3d.zero);
                mapReturns.Remove(item.Vessel.id);
            }
            // Saved afterwards so the stored return list matches what remains.
            SaveImportedMap();
        }
        /// <summary>
        /// The map is not disposed while any moved vessel could not be returned.
        /// </summary>
        void RemoveImportedMap() { ReturnFromMap(true); if (mapReturns.Count != 0) { Notice("Часть перенесённых аппаратов не загружена. Загрузи их и верни перед удалением карты."); return; } ClearActors(); DisposeMap(); if (DoomScenario.Instance != null) DoomScenario.Instance.ImportedMap = null; }
        void TickMap(float dt) {
            // If the saved map belongs to another body, neither branch runs, so the check repeats
            // each tick until the body matches.
            if (!mapRestoreChecked && DoomScenario.Instance != null) {
                ConfigNode saved = DoomScenario.Instance.ImportedMap;
                if (saved == null) mapRestoreChecked = true;
                else if (saved.GetValue("body") == worldBody.bodyName) RestoreImportedMap(saved);
            }
            if (mapWorld == null) return;
            // If the body changed under a loaded map, it is saved and dropped, and the restore
            // check is armed again.
            if (mapAnchor.Body != worldBody) { SaveImportedMap(); DisposeMap(); mapRestoreChecked = false; return; }
            // EVA uses chest height; inside a vessel the aim camera stands for the player.
            Vector3 playerPosition = Observer.isEVA ? PlayerPosition : Aim.position;
            // E interacts with doors and switches only in combat.
            mapWorld.Tick(dt, playerPosition, true, active && Input.GetKeyDown(KeyCode.E));
            // Shown and saved only once per map.
            if (mapWorld.Completed && !mapCompletedNotice) { mapCompletedNotice = true; Notice(mapName + " пройдена! Аппарат сохранён. Выбери следующую карту или вернись ко входу."); Play("DSSWTCHN", 0.6f); SaveImportedMap(); }
            TickMapThings(playerPosition);
        }
        void TickMapThings(Vector3 playerPosition) {
            // Dead map monsters are marked used; live ones beyond 230 m are despawned but not
            // marked, so they spawn again once the player is within 170 m.
            foreach (KeyValuePair<DoomEnemy, int> pair in new List<KeyValuePair<DoomEnemy, int>>(mapActors)) if (pair.Key.Dead) { consumedMapThings.Add(pair.Value); mapActors.Remove(pair.Key); } else if ((pair.Key.Position.World - playerPosition).sqrMagnitude > 230*230f) { pair.Key.Dispose(); enemies.Remove(pair.Key); mapActors.Remove(pair.Key); }
            // In the DOOM thing format, bits 1, 2 and 4 mark the skill levels a thing appears on
            // and bit 16 marks multiplayer-only things; mapSkill 0–2 selects bit 1, 2 or 4.
            int bit = 1 << Mathf.Clamp(mapSkill, 0, 2);
            for (int i=0;i<mapWorld.Data.Things.Length;i++) {
                DoomMapData.Thing thing=mapWorld.Data.Things[i]; if (consumedMapThings.Contains(i) || (thing.Flags&16)!=0 || (thing.Flags&bit)==0) continue;
                Vector3 p=mapWorld.MapToWorld(thing.X,thing.Y); float distance=(p-playerPosition).sqrMagnitude; int monster=MapMonsterType(thing.Type);
                // A monster thing spawns only within 170 m, below the 64-enemy cap, and when it
                // has no live monster already.
                if (monster>=0) { if(distance>170*170f || enemies.Count>=64 || mapActors.ContainsValue(i)) continue; MonsterSpec spec=MonsterSpec.All[monster]; DoomEnemy enemy=new DoomEnemy(spec,worldBody,p+UpAt(p)*(spec.Flying?1.4f:.05f),spriteMaterial); enemies.Add(enemy); mapActors[enemy]=i; continue; }
                // Loot sprites are made on first sight and kept until picked up or the map is
                // disposed.
                string item,sprite; if (!MapItem(thing.Type,out item,out sprite)) continue; GameObject root; if (!mapLoot.TryGetValue(i,out root)) { root=new GameObject("KerbalDoom/Map item "+thing.Type); SpriteRenderer renderer=root.AddComponent<SpriteRenderer>(); renderer.sharedMaterial=spriteMaterial; renderer.sprite=assets.Sprite(sprite); root.transform.localScale=Vector3.one*.65f; mapLoot[i]=root; }
                // Pickup needs a squared distance under 2.5 (about 1.58 m) and room in the
                // inventory; otherwise the item stays.
                Vector3 up=UpAt(p); root.transform.position=p+up*.05f; Vector3 toward=Vector3.ProjectOnPlane(p-Aim.position,up); if(toward.sqrMagnitude>.001f) root.transform.rotation=Quaternion.LookRotation(toward,up); if (distance<2.5f && DoomInventory.Give(Observer,item)) { consumedMapThings.Add(i); UnityEngine.Object.Destroy(root); mapLoot.Remove(i); Play("DSITEMUP",.45f); }
            }
        }
        /// <summary>
        /// Maps map thing type numbers to MonsterSpec indices, several types sharing one index; -1
        /// means not a monster.
        /// </summary>
        static int MapMonsterType(int type) { switch(type) { case 7: case 16: return 8; case 9: return 1; case 84: case 3004: return 0; case 3001: return 2; case 58: case 3002: return 3; case 3005: case 3006: case 71: return 4; case 64: case 66: return 5; case 65: case 68: return 6; case 67: case 69: case 3003: return 7; default: return -1; } }
        /// <summary>
        /// Gives the inventory item and sprite for a pickup type; false means the type is not used
        /// as loot.
        /// </summary>
        static bool MapItem(int type,out string item,out string sprite) { item=null; sprite=null; switch(type) { case 2001: item="kdShotgun"; sprite="SHOTA0"; break; case 2002: item="kdChaingun"; sprite="MGUNA0"; break; case 2003: item="kdRocketLauncher"; sprite="LAUNA0"; break; case 2004: item="kdPlasma"; sprite="PLASA0"; break; case 2006: item="kdBfg"; sprite="BFUGA0"; break; case 2005: item="kdChainsaw"; sprite="CSAWA0"; break; case 82: item="kdSuperShotgun"; sprite="SGN2A0"; break; case 2007: case 2048: item="kdBullets"; sprite=type==2007?"CLIPA0":"AMMOA0"; break; case 2008: case 2049: item="kdShells"; sprite=type==2008?"SHELA0":"SBOXA0"; break; case 2010: case 2046: item="kdRockets"; sprite=type==2010?"ROCKA0":"BROKA0"; break; case 17: case 2047: item="kdCells"; sprite=type==17?"CELPA0":"CELLA0"; break; case 2011: case 2012: case 2013: case 2014: item="kdMedkit"; sprite=type==2014?"BON1A0":(type==2013?"SOULA0":(type==2011?"STIMA0":"MEDIA0")); break; case 2015: case 2018: case 2019: case 83: item="kdArmor"; sprite=type==2019?"ARM2A0":(type==2015?"BON2A0":(type==83?"MEGAA0":"ARM1A0")); break; } return item!=null; }
        /// <summary>
        /// Coordinates use round-trip "R" formatting in the invariant culture, and forward is
        /// stored in body-local axes so it stays valid as the body rotates. "used" also lists dead
        /// map monsters that TickMapThings has not yet recorded.
        /// </summary>
        public void SaveImportedMap(){ if(mapWorld==null||mapAnchor==null||DoomScenario.Instance==null) return; ConfigNode n=new ConfigNode("DOOM_MAP"); Vector3 pos=mapAnchor.World; n.AddValue("map",mapName); n.AddValue("body",mapAnchor.Body.bodyName); n.AddValue("scale",SaveRules.Format(mapScale)); n.AddValue("lat",mapAnchor.Body.GetLatitude(pos).ToString("R",CultureInfo.InvariantCulture)); n.AddValue("lon",mapAnchor.Body.GetLongitude(pos).ToString("R",CultureInfo.InvariantCulture)); n.AddValue("alt",mapAnchor.Body.GetAltitude(pos).ToString("R",CultureInfo.InvariantCulture)); Vector3 local=mapAnchor.Body.transform.InverseTransformDirection(mapForward); n.AddValue("fx",SaveRules.Format(local.x)); n.AddValue("fy",SaveRules.Format(local.y)); n.AddValue("fz",SaveRules.Format(local.z)); n.AddValue("state",mapWorld.CaptureState()); n.AddValue("skill",mapSkill); List<string> used=new List<string>(); foreach(int k in consumedMapThings) used.Add(k.ToString(CultureInfo.InvariantCulture)); foreach(KeyValuePair<DoomEnemy,int> pair in mapActors) if(pair.Key.Dead && !consumedMapThings.Contains(pair.Value)) used.Add(pair.Value.ToString(CultureInfo.InvariantCulture)); n.AddValue("used",string.Join(",",used.ToArray()));
            foreach(KeyValuePair<Guid,MapReturn> pair in mapReturns){ ConfigNode r=n.AddNode("RETURN"); r.AddValue("id",pair.Key.ToString()); Vector3 p=pair.Value.Point.World; r.AddValue("lat",pair.Value.Point.Body.GetLatitude(p).ToString("R",CultureInfo.InvariantCulture)); r.AddValue("lon",pair.Value.Point.Body.GetLongitude(p).ToString("R",CultureInfo.InvariantCulture)); r.AddValue("alt",pair.Value.Point.Body.GetAltitude(p).ToString("R",CultureInfo.InvariantCulture)); Quaternion q=pair.Value.Rotation; r.AddValue("rotation",q.x.ToString("R",CultureInfo.InvariantCulture)+","+q.y.ToString("R",CultureInfo.InvariantCulture)+","+q.z.ToString("R",CultureInfo.InvariantCulture)+","+q.w.ToString("R",CultureInfo.InvariantCulture)); }
            DoomScenario.Instance.ImportedMap=n; }
        /// <summary>
        /// A missing, unparsable, NaN or infinite value gives the fallback.
        /// </summary>
        static double MapNumber(ConfigNode node,string key,double fallback) { double value; return double.TryParse(node.GetValue(key),NumberStyles.Float,CultureInfo.InvariantCulture,out value)&&!double.IsNaN(value)&&!double.IsInfinity(value)?value:fallback; }
        void RestoreImportedMap(ConfigNode node) {
            // mapRestoreChecked is set first, so a failed restore is not retried every tick.
            mapRestoreChecked = true; if (!LoadAssets()) return;
            try {
                // Scale is clamped to the menu slider's range, 0.04–0.08.
                mapName=node.GetValue("map") ?? "MAP01"; mapScale=Mathf.Clamp((float)MapNumber(node,"scale",.04),.04f,.08f);
                Vector3 anchor=worldBody.GetWorldSurfacePosition(MapNumber(node,"lat",0),MapNumber(node,"lon",0),MapNumber(node,"alt",100));
                mapAnchor=new BodyPoint(worldBody,anchor); Vector3 savedForward=new Vector3((float)MapNumber(node,"fx",0),(float)MapNumber(node,"fy",0),(float)MapNumber(node,"fz",1));
                // Forward is turned back into world space and flattened onto the local ground
                // plane, with a fixed fallback if it degenerates.
                mapForward=Vector3.ProjectOnPlane(worldBody.transform.TransformDirection(savedForward),UpAt(anchor)).normalized; if(mapForward.sqrMagnitude<.01f) mapForward=Vector3.Cross(UpAt(anchor),Vector3.right).normalized;
                mapWorld=new DoomMapWorld(wadPath,mapName,worldBody,anchor,mapForward,mapScale); mapWorld.RestoreState(node.GetValue("state")); mapSkill=Mathf.Clamp((int)MapNumber(node,"skill",1),0,2);
                // Entries that are not integers are skipped, so an empty string gives no used
                // things.
                consumedMapThings.Clear(); foreach(string value in (node.GetValue("used")??"").Split(',')) { int thingIndex; if(int.TryParse(value,out thingIndex)) consumedMapThings.Add(thingIndex); }
                // Returns for vessels that no longer exist are dropped; a missing or bad rotation
                // keeps the vessel's current one.
                foreach(ConfigNode saved in node.GetNodes("RETURN")) { Guid id; if(!Guid.TryParse(saved.GetValue("id"),out id)) continue; Vessel vessel=FlightGlobals.Vessels.Find(candidate=>candidate.id==id); if(vessel==null) continue; Vector3 savedSurface=worldBody.GetWorldSurfacePosition(MapNumber(saved,"lat",0),MapNumber(saved,"lon",0),MapNumber(saved,"alt",0)); string[] rotation=(saved.GetValue("rotation")??"0,0,0,1").Split(','); Quaternion restoredRotation=vessel.transform.rotation; float qx,qy,qz,qw; if(rotation.Length==4&&float.TryParse(rotation[0],NumberStyles.Float,CultureInfo.InvariantCulture,out qx)&&float.TryParse(rotation[1],NumberStyles.Float,CultureInfo.InvariantCulture,out qy)&&float.TryParse(rotation[2],NumberStyles.Float,CultureInfo.InvariantCulture,out qz)&&float.TryParse(rotation[3],NumberStyles.Float,CultureInfo.InvariantCulture,out qw)) restoredRotation=new Quaternion(qx,qy,qz,qw); mapReturns[id]=new MapReturn{Vessel=vessel,Point=new BodyPoint(worldBody,savedSurface),Rotation=restoredRotation}; }
                Notice("Восстановлена карта "+mapName);
            } catch(Exception e) { EmergencyMapReturn(node); DisposeMap(); Notice("Не удалось восстановить карту: "+e.Message); Debug.LogException(e); }
        }
        /// <summary>
        /// Puts back only the observed vessel, and only if it has a saved return entry.
        /// </summary>
        void EmergencyMapReturn(ConfigNode node) { foreach(ConfigNode saved in node.GetNodes("RETURN")) { if(Observer==null||saved.GetValue("id")!=Observer.id.ToString()) continue; Vector3d point=worldBody.GetWorldSurfacePosition(MapNumber(saved,"lat",0),MapNumber(saved,"lon",0),MapNumber(saved,"alt",0)); if(active) StopMode(null); Observer.SetPosition(point); Observer.SetWorldVelocity(Vector3d.zero); } }
        /// <summary>
        /// mapReturns is cleared too, so callers that need the return points afterwards save or
        /// empty them before disposing.
        /// </summary>
        void DisposeMap(){ foreach(GameObject root in mapLoot.Values) if(root!=null) UnityEngine.Object.Destroy(root); mapLoot.Clear(); if(mapWorld!=null) mapWorld.Dispose(); mapWorld=null; mapAnchor=null; mapActors.Clear(); consumedMapThings.Clear(); mapReturns.Clear(); }
        void DrawMapMenu() {
            GUILayout.Label("КАРТЫ ИЗ ТВОЕГО WAD",title); EnsureMapNames();
            if(mapNames.Length==0){ GUILayout.Label("Классические карты MAPxx/EyMx не найдены.",text); return; }
            // Map, skill and scale can only be chosen while no map is loaded.
            if(mapWorld==null) { selectedMap=GUILayout.SelectionGrid(selectedMap,mapNames,8); mapSkill=GUILayout.Toolbar(mapSkill,new[]{"Легко","Обычно","Сложно"}); GUILayout.Label("Масштаб: "+mapScale.ToString("F2")+" м/DOOM unit",small); mapScale=GUILayout.HorizontalSlider(mapScale,.04f,.08f); GUILayout.Label("Карта создаётся рядом, выше поверхности. Лучше выбирать ровное место. Аппарат остаётся в мире KSP.",small); if(GUILayout.Button("Загрузить карту рядом",button)) BuildImportedMap(); }
            else { GUILayout.Label(mapName+(mapWorld.Completed?" — ПРОЙДЕНА":"")+"\nE — двери / переключатели. Ключи подбираются при подходе.",text); if(GUILayout.Button(Observer.isEVA?"Войти кербалом":"Перенести этот аппарат к старту",button)) EnterImportedMap(); if(GUILayout.Button("Вернуть выбранного кербала / аппарат",button)) ReturnFromMap(false); if(GUILayout.Button("Вернуть всех и убрать карту",button)) { RemoveImportedMap(); if(mapWorld==null) return; } GUILayout.Label(mapWorld.Status,small); GUILayout.Label("Существа адаптированы к девяти типам мода. Бег на карте — до 9,5 м/с. Крупные аппараты могут не поместиться в коридорах.",small); foreach(string warning in mapWorld.Warnings) GUILayout.Label(warning,small); }
            // Closing the menu resumes combat.
            if(GUILayout.Button("Продолжить [F7]",button)) SetMenu(false);
        }
    }
}
