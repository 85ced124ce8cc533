// The example: it does the game's part and no more. It loads the plug-in's classes as the game
// does ([KSPAddon], [KSPScenario]), builds a small world on the stand-in (a body, a landed ship,
// an EVA kerbal), runs frames and feeds keys, mouse and GUI clicks from a script.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace KerbalDoom.Example
{
    public sealed class GameHost
    {
        public readonly string Root;
        public readonly TextWriter Out;
        public CelestialBody Kerbin, Mun;
        public Vessel Ship, Kerbal;
        string scene = "";
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// The assembly that holds DoomScenario; Scene scans its types for the KSPScenario and
        /// KSPAddon attributes.
        /// </summary>
        static Assembly Plugin => typeof(DoomScenario).Assembly;

        public GameHost(string root, TextWriter output = null)
        {
            Root = Path.GetFullPath(root); Out = output ?? Console.Out; Console.SetOut(Out);
            // The given folder becomes the game root, so part configs are read from its GameData.
            // The screen is fixed at 1280 by 720 for GUI layout.
            KSPUtil.ApplicationRootPath = Root; Screen.width = 1280; Screen.height = 720;
        }
        /// <summary>
        /// Save and the load command both use this one file, so a save followed by a load restores
        /// the same state.
        /// </summary>
        string SavePath => Path.Combine(Root, "saves/default/persistent.sfs");

        /// <summary>
        /// Blank lines and lines whose first non-blank character is # are skipped. Every other line
        /// runs trimmed, in order.
        /// </summary>
        public void RunScript(IEnumerable<string> lines) { foreach (string line in lines) if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) Run(line.Trim()); }

        public void Run(string line)
        {
            Out.WriteLine("> " + line);
            // The command is the text before the first space and rest is everything after it; args
            // splits rest again on spaces and drops empty pieces. For "look 10  -5": command
            // "look", rest "10  -5", args ["10", "-5"].
            string[] words = line.Split(new[] { ' ' }, 2); string command = words[0], rest = words.Length > 1 ? words[1] : "";
            string[] args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (command)
            {
                case "scene": Scene(rest, null); break;
                // Numbers are parsed with the invariant culture, so a script reads the same on any
                // machine; a malformed number throws and ends the script.
                case "frames": Frames(int.Parse(rest, Invariant)); break;
                // Key has already reported an unknown name, and a null result skips the action. A
                // press runs one frame afterwards; hold and release only change the held state and
                // run no frame.
                case "key": if (Key(rest) is KeyCode pressed) { Input.Press(pressed); Frames(1); } break;
                case "hold": if (Key(rest) is KeyCode held) Input.Hold(held, true); break;
                case "release": if (Key(rest) is KeyCode released) Input.Hold(released, false); break;
                case "look": Input.Move(float.Parse(args[0], Invariant), float.Parse(args[1], Invariant)); Frames(1); break;
                case "text": Input.Type(rest); Frames(1); break;
                // A click still pending after the frame reached no drawn control. It is reported
                // and then cleared by passing null, so it does not stay for the next frame.
                case "click": GUI.Click(rest); Frames(1); if (GUI.ClickPending) { Out.WriteLine("no control: " + rest); GUI.Click(null); } break;
                // "type #2 hello" takes index 2 from the first word and types the text after it.
                // Without a leading # the whole rest is typed with no index.
                case "type": if (rest.StartsWith("#")) GUI.TypeInto(rest.Substring(rest.IndexOf(' ') + 1), int.Parse(args[0].Substring(1), Invariant)); else GUI.TypeInto(rest); Frames(1); break;
                case "slider": GUI.SetSlider(int.Parse(args[0], Invariant), float.Parse(args[1], Invariant)); Frames(1); break;
                // The first vessel whose name starts with rest, compared ordinally, becomes
                // active: "Jeb" picks Jebediah Kerman. When no vessel matches, First throws.
                case "switch": FlightGlobals.ActiveVessel = FlightGlobals.Vessels.First(v => v.vesselName.StartsWith(rest, StringComparison.Ordinal)); Frames(1); break;
                case "walk": Walk(float.Parse(rest, Invariant)); break;
                case "goto": Goto(rest); break;
                case "screen": foreach (string item in GUI.Drawn) Out.WriteLine("  " + item); break;
                case "status": Status(); break;
                case "save": Save(); break;
                // ConfigNode.Load gives null when the file is missing or malformed, and Scene then
                // builds the default world as on a fresh start.
                case "load": Scene("flight", ConfigNode.Load(SavePath)); break;
                case "seed": UnityEngine.Random.InitState(int.Parse(rest, Invariant)); break;
                default: Out.WriteLine("unknown command: " + command); break;
            }
        }

        KeyCode? Key(string name)
        {
            // The name must equal a KeyCode name, ignoring case. This check also rejects numeric
            // strings such as "13", which Enum.Parse alone would accept.
            if (Enum.GetNames(typeof(KeyCode)).Contains(name, StringComparer.OrdinalIgnoreCase)) return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
            Out.WriteLine("unknown key: " + name); return null;
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // The camera is placed before each frame's update, and each frame advances 0.02
                // seconds. Sounds collected during the frame are printed and then cleared, so each
                // appears once.
                FollowCamera(); Engine.RunFrame(.02f);
                foreach (string sound in AudioSource.Played) Out.WriteLine("[SOUND] " + sound);
                AudioSource.Played.Clear();
            }
        }

        /// <summary>Leaving a scene destroys its objects; the new one adds the plug-in's classes as the game does.</summary>
        public void Scene(string name, ConfigNode save)
        {
            // Every global of the old scene is reset first, including input locks, so none of it
            // reaches the plug-in classes of the new scene.
            Engine.Clear(); FlightGlobals.Vessels.Clear(); FlightGlobals.ActiveVessel = null; FlightCamera.fetch = null; CameraManager.Instance = null; KSP.UI.UIMasterController.Instance = null;
            InputLockManager.lockStack.Clear(); scene = name;
            // Any name other than "flight" starts the main-menu addons and builds no world.
            KSPAddon.Startup startup = name == "flight" ? KSPAddon.Startup.Flight : KSPAddon.Startup.MainMenu;
            if (name == "flight")
            {
                BuildWorld(save);
                // The scenario gets its saved SCENARIO node when the save has one, or an empty
                // node otherwise, so OnLoad never receives null.
                ConfigNode saved = save == null ? null : save.GetNodes("SCENARIO").FirstOrDefault(n => n.GetValue("name") == "DoomScenario");
                // Each plug-in class whose KSPScenario attribute lists FLIGHT gets its own
                // GameObject, and OnLoad runs straight after the component is added.
                foreach (Type type in Plugin.GetTypes().Where(t => t.GetCustomAttributes(typeof(KSPScenario), false).Cast<KSPScenario>().Any(a => a.tgtScenes.Contains(GameScenes.FLIGHT))))
                    ((ScenarioModule)new GameObject(type.Name).AddComponent(type)).OnLoad(saved ?? new ConfigNode("SCENARIO"));
            }
            // Addons are added after the world and the scenario modules exist. The once flag is
            // not checked here, so each entry into a scene adds its addons again.
            foreach (Type type in Plugin.GetTypes().Where(t => t.GetCustomAttributes(typeof(KSPAddon), false).Cast<KSPAddon>().Any(a => a.startup == startup)))
                new GameObject(type.Name).AddComponent(type);
            // One frame runs so the new components have updated once before the next command.
            Frames(1);
        }

        static Vessel NewVessel(string name, CelestialBody body, Vector3 position, bool eva)
        {
            Vessel v = new GameObject(name).AddComponent<Vessel>(); v.vesselName = name; v.mainBody = body; v.isEVA = eva; v.Landed = true;
            v.transform.position = position; FlightGlobals.Vessels.Add(v); return v;
        }
        static Part AddPart(Vessel v, string name, string title, float mass, Vector3 local, Collider collider)
        {
            // The collider's own GameObject becomes the part, so the part and its collider are one
            // object. The local position is relative to the vessel's transform.
            GameObject o = collider.gameObject; o.name = name; o.transform.SetParent(v.transform, false); o.transform.localPosition = local;
            Part p = o.AddComponent<Part>(); p.vessel = v; p.mass = mass; p.partInfo = new AvailablePart { name = name, title = title };
            // The first part added to a vessel becomes its root part.
            v.parts.Add(p); if (v.rootPart == null) v.rootPart = p; return p;
        }
        static ModuleInventoryPart Inventory(Part p, int slots, float volume)
        { ModuleInventoryPart m = p.gameObject.AddComponent<ModuleInventoryPart>(); m.InventorySlots = slots; m.packedVolumeLimit = volume; return m; }
        static CelestialBody Body(string name, double radius, Vector3 centre, bool terrain)
        {
            CelestialBody b = new GameObject(name).AddComponent<CelestialBody>(); b.bodyName = name; b.Radius = radius; b.transform.position = centre;
            if (terrain) b.pqsController = new PQS();
            // Flat ground under the landing site, a child of the body so it moves with it.
            BoxCollider ground = new GameObject(name + " ground").AddComponent<BoxCollider>(); ground.gameObject.layer = 15;
            // The top face of the box lies at the body's radius from its centre. For the Mun, with
            // radius 200000 and centre at y -200000, the box centre sits at local y 199999, so the
            // top of the 2 m box is at world y 0, where the vessels stand.
            ground.transform.SetParent(b.transform, false); ground.transform.localPosition = new Vector3(0, (float)radius - 1f, 0); ground.size = new Vector3(3000, 2, 3000);
            return b;
        }

        void BuildWorld(ConfigNode save)
        {
            // Kerbin starts at the far point where MoveTo parks a body that is not in use. The Mun
            // sits 200000 m below the origin, so its ground is at y 0.
            Kerbin = Body("Kerbin", 600000, new Vector3(5e6f, 0, 0), true); Mun = Body("Mun", 200000, new Vector3(0, -200000, 0), true);
            FlightGlobals.HomeBody = Kerbin;
            Ship = NewVessel("Mun Base", Mun, Vector3.zero, false);
            // The 2.5 m cabin box, centred 1.3 m up, spans y 0.05 to 2.55, just above the ground.
            Part cabin = AddPart(Ship, "crewCabin", "Жилой модуль", 2.3f, new Vector3(0, 1.3f, 0), Box(new Vector3(2.5f, 2.5f, 2.5f)));
            cabin.protoModuleCrew.Add(new ProtoCrewMember("Bill Kerman")); Inventory(cabin, 4, 100f);
            Inventory(AddPart(Ship, "cargoContainer", "Грузовой контейнер", .3f, new Vector3(0, 3.1f, 0), Box(new Vector3(1.2f, 1f, 1.2f))), 9, 300f);
            AddPart(Ship, "landingLeg", "Посадочная опора", .05f, new Vector3(1.6f, .3f, 0), Box(new Vector3(.3f, .6f, .3f)));
            Ship.ReferenceTransform = cabin.transform;
            // The kerbal's capsule is 1 m tall and centred 0.5 m up, so its feet touch y 0; Walk
            // keeps this 0.5 m offset.
            Kerbal = NewVessel("Jebediah Kerman", Mun, new Vector3(4f, .5f, 0), true);
            CapsuleCollider body = new GameObject().AddComponent<CapsuleCollider>(); body.radius = .3f; body.height = 1f;
            Part eva = AddPart(Kerbal, "kerbalEVA", "Jebediah Kerman", .09f, Vector3.zero, body);
            eva.protoModuleCrew.Add(new ProtoCrewMember("Jebediah Kerman")); Kerbal.evaController = eva.gameObject.AddComponent<KerbalEVA>(); Inventory(eva, 4, 100f);
            // Saved vessels are matched to the built ones by name. A saved name that matches none
            // is skipped, and a built vessel missing from the save keeps its default place.
            foreach (ConfigNode node in save == null ? new ConfigNode[0] : save.GetNodes("VESSEL"))
            {
                Vessel v = FlightGlobals.Vessels.FirstOrDefault(x => x.vesselName == node.GetValue("name")); if (v == null) continue;
                // Any body name other than "Kerbin" means the Mun.
                v.id = new Guid(node.GetValue("id")); CelestialBody b = node.GetValue("body") == "Kerbin" ? Kerbin : Mun;
                // The bodies move before the position is computed, because the surface position
                // depends on where the body now lies.
                if (b != v.mainBody) { MoveTo(v, b); }
                v.SetPosition(b.GetWorldSurfacePosition(D(node, "lat"), D(node, "lon"), D(node, "alt")));
                // The four numbers are x, y, z and w, in the order Save writes them.
                string[] q = node.GetValue("rotation").Split(','); v.SetRotation(new Quaternion(F(q[0]), F(q[1]), F(q[2]), F(q[3])));
                foreach (ConfigNode item in node.GetNodes("ITEM"))
                {
                    // The module number counts inventory modules across the vessel's parts in part
                    // order, as Save counts them. A number past the end gives null, and that item
                    // is dropped.
                    ModuleInventoryPart m = v.parts.SelectMany(p => p.FindModulesImplementing<ModuleInventoryPart>()).ElementAtOrDefault(int.Parse(item.GetValue("module"), Invariant));
                    // Storing puts one item of the part in the slot, then the saved amount
                    // replaces that count. An unknown part leaves the slot empty, and the amount
                    // is not applied.
                    if (m != null) { m.StoreCargoPartAtSlot(item.GetValue("part"), int.Parse(item.GetValue("slot"), Invariant)); m.UpdateStackAmountAtSlot(int.Parse(item.GetValue("slot"), Invariant), int.Parse(item.GetValue("amount"), Invariant)); }
                }
            }
            // The vessel named by the save's "active" value becomes active. With no save, or no
            // matching name, the kerbal does.
            FlightGlobals.ActiveVessel = FlightGlobals.Vessels.FirstOrDefault(v => save != null && v.vesselName == save.GetValue("active")) ?? Kerbal;
            // FlightCamera and Camera share one GameObject. Here fetch and mainCamera are set by
            // hand, because FollowCamera and Walk read them.
            Camera camera = new GameObject("FlightCamera").AddComponent<FlightCamera>().gameObject.AddComponent<Camera>();
            FlightCamera.fetch = camera.GetComponent<FlightCamera>(); FlightCamera.fetch.mainCamera = camera;
            CameraManager.Instance = new GameObject("CameraManager").AddComponent<CameraManager>();
            new GameObject("UIMaster").AddComponent<KSP.UI.UIMasterController>();
            FollowCamera();
        }
        static double D(ConfigNode n, string key) { return double.Parse(n.GetValue(key), Invariant); }
        static float F(string s) { return float.Parse(s, Invariant); }
        static BoxCollider Box(Vector3 size) { BoxCollider c = new GameObject().AddComponent<BoxCollider>(); c.size = size; return c; }

        /// <summary>The stock chase camera: behind the active vessel, looking along its forward axis.</summary>
        void FollowCamera()
        {
            // Nothing moves when there is no camera or active vessel, or when the camera's
            // updating flag is off; the camera then stays wherever something else put it.
            FlightCamera cam = FlightCamera.fetch; Vessel v = FlightGlobals.ActiveVessel; if (cam == null || v == null || !cam.updating) return;
            // Up points from the body's centre to the vessel. The subtraction is done in double
            // precision, because a body's centre can lie far from the origin. Forward is the
            // vessel's forward axis with its vertical part removed.
            Vector3 up = ((Vector3)((Vector3d)v.transform.position - v.mainBody.position)).normalized, forward = Vector3.ProjectOnPlane(v.transform.forward, up).normalized;
            // The camera sits 6 m behind and 2 m above the vessel, looking at a point 1 m above
            // it.
            cam.transform.position = v.transform.position - forward * 6f + up * 2f; cam.transform.rotation = Quaternion.LookRotation(v.transform.position + up - cam.transform.position, up);
        }

        /// <summary>The EVA kerbal walks along the view's heading and stands on the ground below it.</summary>
        void Walk(float metres)
        {
            Vessel v = FlightGlobals.ActiveVessel; if (v == null || !v.isEVA) { Out.WriteLine("walk: the active vessel is not a kerbal"); return; }
            Vector3 up = ((Vector3)((Vector3d)v.transform.position - v.mainBody.position)).normalized;
            // The heading follows the camera's horizontal direction, not the way the kerbal faces.
            Vector3 heading = Vector3.ProjectOnPlane(FlightCamera.fetch.mainCamera.transform.forward, up).normalized;
            // The walk goes in 0.2 m steps, rounded up: 0.3 m gives two steps, so 0.4 m is walked
            // if nothing stops it. A negative distance walks backwards along the same line.
            float done = 0f; int steps = (int)Math.Ceiling(Math.Abs(metres) / .2f); if (metres < 0) heading = -heading;
            for (int i = 0; i < steps; i++)
            {
                // The vessel's position is 0.5 m above its feet, the offset that each step
                // restores.
                Vector3 feet = v.transform.position - up * .5f, next = feet + heading * .2f;
                // The wall check runs 0.5 m along the heading from 0.45 m above the feet. Any hit
                // not on the walker stops the walk, and done counts only the steps completed.
                if (Solid(feet + up * .45f, heading, .5f, v) != null) { Out.WriteLine("walk: blocked"); break; }
                // The floor ray starts 1.3 m above the next foot spot and reaches 4 m down. A rise
                // of less than 1.3 m or a drop of less than 2.7 m still finds ground.
                RaycastHit? floor = Solid(next + up * 1.3f, -up, 4f, v);
                if (floor == null) { Out.WriteLine("walk: no ground"); break; }
                // One frame runs per step, so the plug-in sees the walk as gradual movement.
                v.transform.position = floor.Value.point + up * .5f; v.transform.rotation = Quaternion.LookRotation(heading, up); done += .2f; Frames(1);
            }
            Out.WriteLine("walked " + done.ToString("0.0", Invariant) + " m");
        }
        static RaycastHit? Solid(Vector3 from, Vector3 dir, float range, Vessel self)
        {
            RaycastHit? best = null;
            // Layers 2, 9 and 10 and trigger colliders are left out. RaycastAll does not sort its
            // hits, so the nearest hit not on the given vessel is picked by hand.
            foreach (RaycastHit hit in Physics.RaycastAll(from, dir, range, ~((1 << 2) | (1 << 9) | (1 << 10)), QueryTriggerInteraction.Ignore))
                if (hit.collider.GetComponentInParent<Vessel>() != self && (best == null || hit.distance < best.Value.distance)) best = hit;
            return best;
        }

        /// <summary>The active vessel lands on the body where it stands by the landing site: the bodies move so the site stays at the origin.</summary>
        void Goto(string name)
        {
            // Any name other than "Kerbin" means the Mun; going to the current body does nothing.
            CelestialBody target = name == "Kerbin" ? Kerbin : Mun; Vessel v = FlightGlobals.ActiveVessel;
            if (v.mainBody == target) return;
            MoveTo(v, target); v.Landed = true; Frames(1);
        }
        void MoveTo(Vessel v, CelestialBody target)
        {
            // The body being left is parked at the far point, and the target is placed with its
            // top surface at the origin, as BuildWorld places them.
            CelestialBody old = v.mainBody; Vector3 far = new Vector3(5e6f, 0, 0), near = new Vector3(0, -(float)target.Radius, 0);
            Vector3 delta = far - old.transform.position, moved = near - target.transform.position; old.transform.position = far; target.transform.position = near;
            // The moving vessel keeps its place at the landing site, so it ends up on the target's
            // ground. Other vessels shift with their body: those on the body left behind are
            // unloaded and those on the target are loaded, which decides what VesselsLoaded and
            // Status list.
            foreach (Vessel other in FlightGlobals.Vessels.Where(x => x != v))
                if (other.mainBody == old) { other.transform.position += delta; other.loaded = false; } else if (other.mainBody == target) { other.transform.position += moved; other.loaded = true; }
            v.mainBody = target;
        }

        void Status()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v != null) Out.WriteLine("  active: " + v.vesselName + " on " + v.mainBody.bodyName + " at " + v.transform.position + (v.Landed ? " landed" : ""));
            // Only loaded vessels are listed. Destroyed parts compare equal to null in Unity and
            // are left out.
            foreach (Vessel x in FlightGlobals.VesselsLoaded) Out.WriteLine("  vessel " + x.vesselName + ": " + string.Join(", ", x.parts.Where(p => p != null).Select(p => p.name)) + " | " + string.Join(", ", DoomInventory.Containers(x).SelectMany(Items)));
            if (DoomScenario.Instance != null) foreach (KeyValuePair<string, MarineState> m in DoomScenario.Instance.Marines) Out.WriteLine("  marine " + m.Key + ": health " + m.Value.Health + ", armor " + m.Value.Armor + ", weapon " + m.Value.Weapon + ", ammo " + string.Join("/", m.Value.Ammo));
            Out.WriteLine("  locks: " + string.Join(", ", InputLockManager.lockStack.Keys));
        }
        /// <summary>
        /// Each occupied slot is listed as its part name and stack count, such as "kdShells x4".
        /// </summary>
        static IEnumerable<string> Items(ModuleInventoryPart m) { for (int i = 0; i < m.InventorySlots; i++) if (!m.IsSlotEmpty(i)) yield return m.slotParts[i] + " x" + m.GetStackAmountAtSlot(i); }

        /// <summary>The scenario, the vessels' places and their inventories, as the game writes its save.</summary>
        void Save()
        {
            ConfigNode game = new ConfigNode(); game.AddValue("active", FlightGlobals.ActiveVessel == null ? "" : FlightGlobals.ActiveVessel.vesselName);
            // The scenario node is named DoomScenario, which is how Scene finds it again on load.
            if (DoomScenario.Instance != null) { ConfigNode s = game.AddNode("SCENARIO"); s.AddValue("name", "DoomScenario"); DoomScenario.Instance.OnSave(s); }
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                ConfigNode n = game.AddNode("VESSEL"); Vector3d p = v.transform.position; Quaternion q = v.transform.rotation;
                n.AddValue("name", v.vesselName); n.AddValue("id", v.id); n.AddValue("body", v.mainBody.bodyName);
                // The round-trip "R" format keeps the doubles exact, so the load command rebuilds
                // the same surface position.
                n.AddValue("lat", v.mainBody.GetLatitude(p).ToString("R", Invariant)); n.AddValue("lon", v.mainBody.GetLongitude(p).ToString("R", Invariant)); n.AddValue("alt", v.mainBody.GetAltitude(p).ToString("R", Invariant));
                n.AddValue("rotation", string.Join(",", new[] { q.x, q.y, q.z, q.w }.Select(f => f.ToString("R", Invariant))));
                // index counts every inventory module, even one with no items, so it matches the
                // position ElementAtOrDefault uses on load.
                int index = 0;
                foreach (ModuleInventoryPart m in v.parts.Where(x => x != null).SelectMany(x => x.FindModulesImplementing<ModuleInventoryPart>()))
                {
                    for (int i = 0; i < m.InventorySlots; i++) if (!m.IsSlotEmpty(i)) { ConfigNode item = n.AddNode("ITEM"); item.AddValue("module", index); item.AddValue("slot", i); item.AddValue("part", m.slotParts[i]); item.AddValue("amount", m.GetStackAmountAtSlot(i)); }
                    index++;
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)); game.Save(SavePath); Out.WriteLine("saved " + SavePath);
        }

        public static int Main(string[] args)
        {
            // The first argument is a script file, or "-" for standard input. The second argument
            // is the game root, which defaults to the current folder.
            string root = args.Length > 1 ? args[1] : Directory.GetCurrentDirectory();
            GameHost host = new GameHost(root);
            host.RunScript(args.Length > 0 && args[0] != "-" ? File.ReadAllLines(args[0]) : ReadAll(Console.In));
            Engine.Clear(); return 0;
        }
        /// <summary>
        /// Lines are yielded as they are read, so each command runs before the next line is read
        /// from standard input.
        /// </summary>
        static IEnumerable<string> ReadAll(TextReader reader) { string line; while ((line = reader.ReadLine()) != null) yield return line; }
    }
}
