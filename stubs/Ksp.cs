// Stand-in for the game's own types (Assembly-CSharp of Kerbal Space Program), written for
// building and running the plug-in outside the game. It is not the game: it holds plain state and
// the small part of the game's behaviour that the plug-in calls (config files, bodies, vessels,
// parts, stock inventories, cameras, locks and messages); a host builds the world.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -1, MainMenu = 2, Settings = 3, SpaceCentre = 5, EditorAny = 6, Flight = 7, TrackingStation = 8 }
    public readonly Startup startup; public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION }
public enum ScenarioCreationOptions { None = 0, AddToNewGames = 1, AddToExistingGames = 2, AddToAllGames = 3 }

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPScenario : Attribute
{
    public readonly ScenarioCreationOptions createOptions; public readonly GameScenes[] tgtScenes;
    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes) { this.createOptions = createOptions; this.tgtScenes = tgtScenes; }
}

public class ScenarioModule : MonoBehaviour
{
    void Awake() { OnAwake(); }
    public virtual void OnAwake() { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}

/// <summary>The game's text format: NAME { key = value ... }, nested nodes, // comments.</summary>
public sealed class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();
    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }
    public string GetValue(string key) { foreach (KeyValuePair<string, string> v in values) if (v.Key == key) return v.Value; return null; }
    public bool HasValue(string key) { return GetValue(key) != null; }
    public void AddValue(string key, object value) { values.Add(new KeyValuePair<string, string>(key, Convert.ToString(value, CultureInfo.InvariantCulture))); }
    public bool SetValue(string key, string value, bool createIfNotFound = false)
    {
        for (int i = 0; i < values.Count; i++) if (values[i].Key == key) { values[i] = new KeyValuePair<string, string>(key, value); return true; }
        if (createIfNotFound) AddValue(key, value);
        return createIfNotFound;
    }
    public ConfigNode GetNode(string nodeName) { return nodes.FirstOrDefault(n => n.name == nodeName); }
    public ConfigNode[] GetNodes(string nodeName) { return nodes.Where(n => n.name == nodeName).ToArray(); }
    public ConfigNode AddNode(string nodeName) { ConfigNode n = new ConfigNode(nodeName); nodes.Add(n); return n; }
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
    public ConfigNode CreateCopy()
    {
        ConfigNode copy = new ConfigNode(name); copy.values.AddRange(values);
        foreach (ConfigNode n in nodes) copy.nodes.Add(n.CreateCopy());
        return copy;
    }
    public static ConfigNode Load(string path)
    {
        try { return Parse(File.ReadAllText(path)); } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; } catch (FormatException) { return null; }
    }
    /// <summary>The file's contents become the values and nodes of a root node without a name.</summary>
    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("root"); Stack<ConfigNode> open = new Stack<ConfigNode>(); open.Push(root); string pending = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw; int comment = line.IndexOf("//", StringComparison.Ordinal); if (comment >= 0) line = line.Substring(0, comment);
            line = line.Trim();
            while (line.Length > 0)
            {
                if (line[0] == '{') { ConfigNode n = open.Peek().AddNode(pending ?? ""); open.Push(n); pending = null; line = line.Substring(1).Trim(); continue; }
                if (line[0] == '}') { if (open.Count == 1) throw new FormatException("Unbalanced }"); open.Pop(); line = line.Substring(1).Trim(); continue; }
                int brace = line.IndexOfAny(new[] { '{', '}' }), equals = line.IndexOf('=');
                if (equals >= 0 && (brace < 0 || equals < brace))
                {
                    open.Peek().AddValue(line.Substring(0, equals).Trim(), (brace < 0 ? line.Substring(equals + 1) : line.Substring(equals + 1, brace - equals - 1)).Trim());
                    line = brace < 0 ? "" : line.Substring(brace); continue;
                }
                pending = (brace < 0 ? line : line.Substring(0, brace)).Trim(); line = brace < 0 ? "" : line.Substring(brace);
            }
        }
        if (open.Count != 1) throw new FormatException("Unbalanced {");
        return root;
    }
    public void Save(string path) { File.WriteAllText(path, ToString()); }
    public override string ToString() { StringBuilder sb = new StringBuilder(); Write(sb, 0, true); return sb.ToString(); }
    void Write(StringBuilder sb, int depth, bool root)
    {
        string pad = new string('\t', depth);
        foreach (KeyValuePair<string, string> v in values) sb.Append(pad).Append(v.Key).Append(" = ").Append(v.Value).Append('\n');
        foreach (ConfigNode n in nodes) { sb.Append(pad).Append(n.name).Append('\n').Append(pad).Append("{\n"); n.Write(sb, depth + 1, false); sb.Append(pad).Append("}\n"); }
    }
}

/// <summary>
/// A writable field that defaults to "./" in this stub. In the game, this property reports the
/// install folder.
/// </summary>
public static class KSPUtil { public static string ApplicationRootPath = "./"; }

public sealed class AvailablePart { public string name, title; public float packedVolume; public int stackableQuantity = 1; }

public static class PartLoader
{
    static string loadedRoot; static readonly Dictionary<string, AvailablePart> parts = new Dictionary<string, AvailablePart>();
    /// <summary>The PART nodes of every .cfg under GameData, read once per game folder.</summary>
    public static AvailablePart getPartInfoByName(string partName)
    {
        string root = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
        if (loadedRoot != root)
        {
            loadedRoot = root; parts.Clear();
            if (Directory.Exists(root))
                foreach (string file in Directory.GetFiles(root, "*.cfg", SearchOption.AllDirectories))
                {
                    ConfigNode cfg = ConfigNode.Load(file); if (cfg == null) continue;
                    foreach (ConfigNode part in cfg.GetNodes("PART"))
                    {
                        string name = part.GetValue("name"); if (string.IsNullOrEmpty(name)) continue;
                        ConfigNode cargo = part.GetNodes("MODULE").FirstOrDefault(m => m.GetValue("name") == "ModuleCargoPart");
                        AvailablePart info = new AvailablePart { name = name, title = part.GetValue("title") ?? name };
                        if (cargo != null) { float.TryParse(cargo.GetValue("packedVolume"), NumberStyles.Float, CultureInfo.InvariantCulture, out info.packedVolume); int q; if (int.TryParse(cargo.GetValue("stackableQuantity"), out q)) info.stackableQuantity = q; }
                        parts[name] = info;
                    }
                }
        }
        AvailablePart found; return partName != null && parts.TryGetValue(partName, out found) ? found : null;
    }
}

public class PartModule : MonoBehaviour { public Part part => GetComponent<Part>(); }

/// <summary>A stock inventory: slots of one part name each, stacked, under a volume limit.</summary>
public sealed class ModuleInventoryPart : PartModule
{
    public int InventorySlots = 3; public float packedVolumeLimit = 100f;
    public string[] slotParts = new string[0]; public int[] slotAmounts = new int[0];
    void Ensure() { if (slotParts.Length != InventorySlots) { Array.Resize(ref slotParts, InventorySlots); Array.Resize(ref slotAmounts, InventorySlots); } }
    static float Volume(string name) { AvailablePart info = PartLoader.getPartInfoByName(name); return info == null ? 0f : info.packedVolume; }
    public float volumeOccupied { get { Ensure(); float v = 0; for (int i = 0; i < InventorySlots; i++) if (slotParts[i] != null) v += Volume(slotParts[i]) * slotAmounts[i]; return v; } }
    public int TotalAmountOfPartStored(string partName) { Ensure(); int n = 0; for (int i = 0; i < InventorySlots; i++) if (slotParts[i] == partName) n += slotAmounts[i]; return n; }
    public bool ContainsPart(string partName) { return TotalAmountOfPartStored(partName) > 0; }
    public bool RemoveNPartsFromInventory(string partName, int count, bool playSound = true)
    {
        if (TotalAmountOfPartStored(partName) < count) return false;
        for (int i = InventorySlots - 1; i >= 0 && count > 0; i--)
        {
            if (slotParts[i] != partName) continue;
            int take = Math.Min(count, slotAmounts[i]); slotAmounts[i] -= take; count -= take;
            if (slotAmounts[i] == 0) slotParts[i] = null;
        }
        return true;
    }
    public bool IsSlotEmpty(int slot) { Ensure(); return slot < 0 || slot >= InventorySlots || slotParts[slot] == null; }
    public bool CanStackInSlot(AvailablePart part, string variant, int slot) { return !IsSlotEmpty(slot) && part != null && slotParts[slot] == part.name && part.stackableQuantity > 1; }
    public bool HasStackingSpace(int slot) { if (IsSlotEmpty(slot)) return true; AvailablePart info = PartLoader.getPartInfoByName(slotParts[slot]); return info != null && slotAmounts[slot] < info.stackableQuantity; }
    public bool CheckPartStorage(string partName, int slot) { AvailablePart info = PartLoader.getPartInfoByName(partName); return info != null && volumeOccupied + info.packedVolume <= packedVolumeLimit + 1e-4f; }
    public int GetStackAmountAtSlot(int slot) { return IsSlotEmpty(slot) ? 0 : slotAmounts[slot]; }
    public bool UpdateStackAmountAtSlot(int slot, int amount, string variant = "") { if (IsSlotEmpty(slot)) return false; slotAmounts[slot] = amount; return true; }
    public int FirstEmptySlot() { Ensure(); for (int i = 0; i < InventorySlots; i++) if (slotParts[i] == null) return i; return -1; }
    public bool StoreCargoPartAtSlot(string partName, int slot) { if (!IsSlotEmpty(slot) || slot >= InventorySlots || PartLoader.getPartInfoByName(partName) == null) return false; slotParts[slot] = partName; slotAmounts[slot] = 1; return true; }
}

/// <summary>
/// An empty class in this stub. In the game, PQS builds and samples a body's terrain.
/// </summary>
public sealed class PQS { }

/// <summary>A sphere around its position; latitude and longitude in the body's frame.</summary>
public sealed class CelestialBody : MonoBehaviour
{
    public string bodyName = ""; public double Radius = 600000; public PQS pqsController;
    public Vector3d position { get { return transform.position; } }
    /// <summary>The body's rotation applied in double precision: its centre is far from the origin.</summary>
    Vector3d Rotate(Vector3d v, bool inverse)
    {
        Quaternion q = transform.rotation; double x = inverse ? -q.x : q.x, y = inverse ? -q.y : q.y, z = inverse ? -q.z : q.z, w = q.w;
        double tx = 2 * (y * v.z - z * v.y), ty = 2 * (z * v.x - x * v.z), tz = 2 * (x * v.y - y * v.x);
        return new Vector3d(v.x + w * tx + (y * tz - z * ty), v.y + w * ty + (z * tx - x * tz), v.z + w * tz + (x * ty - y * tx));
    }
    Vector3d Local(Vector3d world) { return Rotate(world - position, true); }
    public double GetLatitude(Vector3d world, bool worldPosition = false) { Vector3d d = Local(world); return Math.Asin(Math.Max(-1, Math.Min(1, d.y / Math.Max(1e-9, d.magnitude)))) * 180 / Math.PI; }
    public double GetLongitude(Vector3d world, bool worldPosition = false) { Vector3d d = Local(world); return Math.Atan2(d.z, d.x) * 180 / Math.PI; }
    public double GetAltitude(Vector3d world) { return (world - position).magnitude - Radius; }
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        double la = lat * Math.PI / 180, lo = lon * Math.PI / 180, r = Radius + alt;
        Vector3d local = new Vector3d(Math.Cos(la) * Math.Cos(lo), Math.Sin(la), Math.Cos(la) * Math.Sin(lo)) * r;
        return position + Rotate(local, false);
    }
    /// <summary>
    /// Always 0 in this stub, whatever the latitude and longitude. The game returns the terrain
    /// height of the body at that point.
    /// </summary>
    public double TerrainAltitude(double lat, double lon, bool allowNegative = false) { return 0; }
}

public enum PartStates { IDLE, ACTIVE, DEAD }
public sealed class ProtoCrewMember { public string name; public ProtoCrewMember(string name) { this.name = name; } }

public sealed class Part : MonoBehaviour
{
    public Vessel vessel; public PartStates State = PartStates.IDLE; public float mass = 1f; public Rigidbody rb;
    public AvailablePart partInfo; public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public List<T> FindModulesImplementing<T>() where T : class { return GetComponentsInChildren<T>(true).Where(m => (m as Component).GetComponentInParent<Part>() == this).ToList(); }
    /// <summary>The part dies and leaves its vessel.</summary>
    public void explode()
    {
        State = PartStates.DEAD; Debug.Log("[KSP] " + name + " exploded");
        if (vessel != null) vessel.parts.Remove(this);
        transform.SetParent(null, true); Destroy(gameObject);
    }
}

public sealed class KerbalEVA : PartModule { public float walkSpeed = .8f, runSpeed = 2.2f, strafeSpeed = .8f; public bool CharacterFrameMode, CharacterFrameModeToggle; }
public sealed class Kerbal : MonoBehaviour { }

public sealed class Vessel : MonoBehaviour
{
    public Guid id = Guid.NewGuid(); public string vesselName = "";
    public bool isEVA, Landed, Splashed, loaded = true, packed;
    public float heightFromTerrain; public CelestialBody mainBody;
    public List<Part> parts = new List<Part>(); public Part rootPart; public KerbalEVA evaController;
    public Transform ReferenceTransform;
    public Vector3d velocity;
    public void SetPosition(Vector3d position) { transform.position = position; }
    public void SetRotation(Quaternion rotation) { transform.rotation = rotation; }
    public void SetWorldVelocity(Vector3d value) { velocity = value; }
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static List<Vessel> Vessels = new List<Vessel>();
    public static List<Vessel> VesselsLoaded => Vessels.Where(v => v != null && v.loaded).ToList();
    public static CelestialBody HomeBody;
    public static CelestialBody GetHomeBody() { return HomeBody; }
}

public sealed class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch; public Camera mainCamera; public bool updating = true; Transform pivot;
    public float FieldOfView = 60f;
    public void SetFoV(float value) { FieldOfView = value; if (mainCamera != null) mainCamera.fieldOfView = value; }
    public void ActivateUpdate() { updating = true; }
    public void DeactivateUpdate() { updating = false; }
    public Transform GetPivot() { if (pivot == null) pivot = new GameObject("CameraPivot").transform; return pivot; }
}

public sealed class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight, Map, External, IVA, Internal }
    public static CameraManager Instance; public CameraMode currentCameraMode = CameraMode.Flight; public Kerbal IVACameraActiveKerbal;
    public bool SetCameraIVA() { if (InternalCamera.Instance == null) return false; currentCameraMode = CameraMode.IVA; return true; }
    public void SetCameraFlight() { currentCameraMode = CameraMode.Flight; }
}

public sealed class InternalCamera : MonoBehaviour { public static InternalCamera Instance; }

public static class InternalSpace
{
    /// <summary>
    /// Both overloads return their argument unchanged in this stub. In the game, they map a point
    /// or rotation from IVA interior space into flight world space.
    /// </summary>
    public static Vector3 InternalToWorld(Vector3 point) { return point; }
    public static Quaternion InternalToWorld(Quaternion rotation) { return rotation; }
}

public static class CameraMouseLook { public static bool MouseLocked; public static void SetMouseLook(bool value) { MouseLocked = value; } }

[Flags]
public enum ControlTypes : ulong { None = 0, PAUSE = 1, EVA_INPUT = 2, CAMERACONTROLS = 4, UI = 8, All = ulong.MaxValue }

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes locks, string lockID) { lockStack[lockID] = locks; return locks; }
    public static void RemoveControlLock(string lockID) { lockStack.Remove(lockID); }
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }
public static class ScreenMessages
{
    /// <summary>
    /// Writes the text to the console, ignores duration and style, and returns nothing. The game
    /// shows the message on screen and returns the ScreenMessage it posted.
    /// </summary>
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style) { Console.WriteLine("[SCREEN] " + message); }
}

public sealed class EventVoid
{
    readonly List<Action> listeners = new List<Action>();
    public void Add(Action a) { listeners.Add(a); }
    public void Remove(Action a) { listeners.Remove(a); }
    public void Fire() { foreach (Action a in listeners.ToArray()) a(); }
}

public static class GameEvents
{
    public static readonly EventVoid onShowUI = new EventVoid(), onHideUI = new EventVoid();
}

namespace KSP.UI
{
    public sealed class UIMasterController : MonoBehaviour
    {
        public static UIMasterController Instance; public bool IsUIShowing = true;
        void Awake() { Instance = this; GameEvents.onShowUI.Add(() => IsUIShowing = true); GameEvents.onHideUI.Add(() => IsUIShowing = false); }
    }
}

public sealed class KeyCodeExtended { public readonly KeyCode code; public KeyCodeExtended(KeyCode code) { this.code = code; } }
public sealed class KeyBinding { public KeyCodeExtended primary, secondary; public KeyBinding(KeyCode key) { primary = new KeyCodeExtended(key); secondary = new KeyCodeExtended(KeyCode.None); } }

public static class GameSettings
{
    public static float SHIP_VOLUME = 1f;
    public static KeyBinding EVA_TogglePack = new KeyBinding(KeyCode.R);
}

/// <summary>
/// Only stores the index in this stub; instant and postScreenMessage are ignored. In the game, the
/// call changes the time warp rate.
/// </summary>
public static class TimeWarp { public static int CurrentRateIndex; public static void SetRate(int rateIndex, bool instant, bool postScreenMessage = true) { CurrentRateIndex = rateIndex; } }
public static class MapView { public static bool MapIsEnabled; }
public static class FlightDriver { public static bool Pause; }
