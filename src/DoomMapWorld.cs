/*
 * Builds a Unity scene from one map in a WAD archive, anchors it to a point on a celestial body,
 * and runs its doors, lifts, key pickups and exit lines. The constructor loads the map and its
 * textures and finds the sectors that special lines move. It then builds floors, ceilings, walls,
 * mover objects, key sprites and an entry pad under one Root object; if any build step throws,
 * everything built so far is disposed. Tick is meant to run every frame: it re-anchors Root,
 * advances each Motion, handles key pickups and line activation, and remembers the player position
 * for crossing tests. CaptureState and RestoreState save and restore keys, completion and mover
 * positions as a versioned string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace KerbalDoom
{
    public sealed class DoomMapWorld : IDisposable
    {
        public readonly DoomMapData Data;
        public readonly GameObject Root;
        /// <summary>
        /// World units per map unit. The constructor rejects values outside 0.015 to 0.2.
        /// </summary>
        public readonly float Scale;
        /// <summary>
        /// Lowest floor and highest ceiling over all sectors. With no sectors they stay at
        /// int.MaxValue and int.MinValue.
        /// </summary>
        public readonly int MinimumFloor;
        public readonly int MaximumCeiling;
        public bool Completed { get; private set; }
        /// <summary>
        /// Key bitmask of 1, 2 and 4, filled by pickups in Tick; SetKeys keeps only these three
        /// bits.
        /// </summary>
        public int Keys { get; private set; }
        public string Status { get; private set; }

        /// <summary>
        /// Raised 0.15 units along Root's up axis so the spawn point sits just above the floor
        /// surface rather than on it.
        /// </summary>
        public Vector3 PlayerStartWorld { get { return MapToWorld(Data.PlayerStart.X, Data.PlayerStart.Y) + Root.transform.up * 0.15f; } }
        /// <summary>
        /// Local maps map X to Root's x axis and map Y to its z axis, so an angle of 0 degrees
        /// gives Root.right and 90 degrees gives Root.forward.
        /// </summary>
        public Vector3 PlayerForward
        {
            get
            {
                float a = Data.PlayerStart.Angle * Mathf.Deg2Rad;
                return Root.transform.right * Mathf.Cos(a) + Root.transform.forward * Mathf.Sin(a);
            }
        }
        /// <summary>
        /// The pad built in BuildEntry is centred at local y -1 with a height of 1, so its top face
        /// is at -0.5; this returns the centre of that top face.
        /// </summary>
        public Vector3 EntryPadWorld { get { return Root.transform.TransformPoint(new Vector3(0, -0.5f, -18)); } }
        /// <summary>
        /// Both corners are in Root-local space, not world space, taken from the map extents and
        /// the floor and ceiling extremes.
        /// </summary>
        public Vector3 Min { get { return Local(Data.MinX, Data.MinY, MinimumFloor); } }
        public Vector3 Max { get { return Local(Data.MaxX, Data.MaxY, MaximumCeiling); } }
        public readonly List<string> Warnings = new List<string>();

        private readonly CelestialBody body;
        /// <summary>
        /// Only its World position is read, once per UpdateAnchor, to place Root.
        /// </summary>
        private readonly BodyPoint anchor;
        /// <summary>
        /// The caller's forward direction expressed in the body's rotating frame, so UpdateAnchor
        /// can rotate it back with the body each frame.
        /// </summary>
        private readonly Vector3 bodyForward;
        /// <summary>
        /// Map height at the player start, used by Local as vertical zero.
        /// </summary>
        private readonly double startFloor;
        private readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Moving sectors keyed by sector index. Only the first special line that targets a sector
        /// defines its Motion.
        /// </summary>
        private readonly Dictionary<int, Motion> motions = new Dictionary<int, Motion>();
        private readonly List<KeyMarker> markers = new List<KeyMarker>();
        private readonly MapTextures textures;
        /// <summary>
        /// The player's Root-local position from the previous Tick. hadPrevious says whether it is
        /// valid for the crossing test.
        /// </summary>
        private Vector3 previous;
        private bool hadPrevious;

        public DoomMapWorld(string wadPath, string mapName, CelestialBody body, Vector3 origin, Vector3 forward, float unitsPerDoomUnit = 0.04f)
        {
            // Any thrown exception here happens before Root exists, so nothing needs cleaning up
            // yet.
            if (body == null || unitsPerDoomUnit < 0.015f || unitsPerDoomUnit > 0.2f) throw new ArgumentException("Invalid map anchor/scale");
            this.body = body;
            Scale = unitsPerDoomUnit;
            var archive = new DoomMapArchive(wadPath);
            Data = archive.Load(mapName);
            Warnings.AddRange(Data.Warnings);
            textures = new MapTextures(new WadArchive(archive.Bytes), Warnings);
            // Uses the data's own floor lookup, because motions are still empty at this point.
            startFloor = Data.MapFloorAt(Data.PlayerStart.X, Data.PlayerStart.Y);
            int minimumFloor = int.MaxValue, maximumCeiling = int.MinValue;
            foreach (DoomMapData.Sector sector in Data.Sectors)
            {
                minimumFloor = Math.Min(minimumFloor, sector.Floor);
                maximumCeiling = Math.Max(maximumCeiling, sector.Ceiling);
            }
            MinimumFloor = minimumFloor;
            MaximumCeiling = maximumCeiling;

            anchor = new BodyPoint(body, origin);
            bodyForward = Quaternion.Inverse(body.transform.rotation) * forward;
            Root = new GameObject("KerbalDoom/Map/" + mapName);
            // Places Root once, so the map already sits at the anchor before the first Tick.
            UpdateAnchor();
            // The order matters. DiscoverMotions must run first because FloorBase, CeilingBase,
            // BuildSurfaces, BuildMotions and BuildKeys (through MapFloorAt) all read motions. On
            // failure, Dispose destroys whatever was built and the exception is rethrown.
            try { DiscoverMotions(); BuildSurfaces(); BuildWalls(); BuildMotions(); BuildKeys(); BuildEntry(); }
            catch { Dispose(); throw; }
            Status = mapName + ": E — двери/кнопки, ключи подбираются при подходе";
            SortedSet<int> unsupported = new SortedSet<int>();
            // A SortedSet collects each unsupported special number once, in ascending order, for a
            // single warning line.
            foreach (DoomMapData.Line line in Data.Lines) if (line.Special != 0 && !Supported(line.Special)) unsupported.Add(line.Special);
            if (unsupported.Count != 0) Warnings.Add("Частичная поддержка специальных линий: " + string.Join(", ", new List<int>(unsupported).ConvertAll(n => n.ToString()).ToArray()));
        }

        /// <summary>
        /// Example at Scale 0.04: a point 64 map units east of the start, with a floor 32 units
        /// above startFloor, becomes (2.56, 1.28, 0).
        /// </summary>
        private Vector3 Local(double x, double y, double height)
        {
            return new Vector3((float)(x - Data.PlayerStart.X) * Scale, (float)(height - startFloor) * Scale, (float)(y - Data.PlayerStart.Y) * Scale);
        }

        public Vector3 MapToWorld(double x, double y, double height) { return Root.transform.TransformPoint(Local(x, y, height)); }
        public Vector3 MapToWorld(double x, double y) { return MapToWorld(x, y, MapFloorAt(x, y)); }
        /// <summary>
        /// Only lift and lower-floor motions shift the floor, by their Current offset, which is
        /// zero or negative. A door's Current is a ceiling height, so it is ignored. Example: a
        /// lift at Current -64 reports a floor 64 units below the sector's base floor.
        /// </summary>
        public double MapFloorAt(double x, double y) { int sector = Data.SectorAt(x, y); Motion motion; return Data.Sectors[sector].Floor + (motions.TryGetValue(sector, out motion) && !motion.Door ? motion.Current : 0); }
        /// <summary>
        /// Up is the direction from the body's centre to the anchor. Forward is the stored
        /// body-relative direction, rotated with the body and flattened onto the local horizontal.
        /// If the two are nearly parallel, a fallback forward is taken from Vector3.right.
        /// </summary>
        private void UpdateAnchor()
        {
            if (Root == null) return;
            Vector3 origin = anchor.World;
            Vector3 up = (Vector3)((Vector3d)origin - body.position).normalized;
            Vector3 forward = Vector3.ProjectOnPlane(body.transform.rotation * bodyForward, up).normalized;
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.Cross(up, Vector3.right).normalized;
            Root.transform.position = origin;
            Root.transform.rotation = Quaternion.LookRotation(forward, up);
        }

        /// <summary>
        /// Scans every line on each call. Only lines with both sides present count, 65535 marking a
        /// missing side. The set removes duplicates and never contains the sector itself.
        /// </summary>
        private IEnumerable<int> Neighbours(int sector)
        {
            HashSet<int> result = new HashSet<int>();
            foreach (DoomMapData.Line line in Data.Lines)
            {
                if (line.Right == 65535 || line.Left == 65535) continue;
                int right = Data.Sides[line.Right].Sector, left = Data.Sides[line.Left].Sector;
                if (right == sector && left != sector) result.Add(left);
                if (left == sector && right != sector) result.Add(right);
            }
            return result;
        }
        /// <summary>
        /// These number lists sort line specials into categories. Supported is their union and the
        /// only gate that Tick and the constructor warning use.
        /// </summary>
        private static bool ManualDoor(int t) { return t == 1 || t == 26 || t == 27 || t == 28 || t == 31 || t == 32 || t == 33 || t == 34 || t == 117 || t == 118; }
        private static bool TaggedDoor(int t) { return t == 2 || t == 4 || t == 29 || t == 46 || t == 61 || t == 63 || t == 90 || t == 103 || t == 105 || t == 106 || t == 108 || t == 109 || t == 111 || t == 112 || t == 114 || t == 115 || t == 133 || t == 134 || t == 135 || t == 136 || t == 137 || t == 99; }
        private static bool Lift(int t) { return t == 10 || t == 21 || t == 62 || t == 88; }
        private static bool LowerFloor(int t) { return t == 19 || t == 23 || t == 36 || t == 37 || t == 38 || t == 60 || t == 70 || t == 71 || t == 82 || t == 83 || t == 84 || t == 98 || t == 102; }
        private static bool IsExit(int t) { return t == 11 || t == 51 || t == 52 || t == 124 || t == 197 || t == 198; }
        private static bool Supported(int t) { return ManualDoor(t) || TaggedDoor(t) || Lift(t) || LowerFloor(t) || IsExit(t); }
        /// <summary>
        /// A manual door acts on the sector behind the line: the left side's sector, or the right
        /// side's if there is no left side. Every other special acts on every sector whose tag
        /// matches, and a tag of 0 targets nothing.
        /// </summary>
        private IEnumerable<int> Targets(DoomMapData.Line line)
        {
            if (ManualDoor(line.Special)) { int side = line.Left != 65535 ? line.Left : line.Right; if (side != 65535) yield return Data.Sides[side].Sector; yield break; }
            if (line.Tag == 0) yield break;
            for (int i = 0; i < Data.Sectors.Length; i++) if (Data.Sectors[i].Tag == line.Tag) yield return i;
        }

        /// <summary>
        /// Door values are heights above the sector floor. Highest is the lowest neighbouring
        /// ceiling minus 4, but never below the current ceiling, or floor + 128 when there are no
        /// neighbours. Example: floor 0, ceiling 0, neighbour ceilings 128 and 136 give Highest 124
        /// and Current 0. For a floor mover, Lowest is the lowest neighbouring floor minus its own
        /// floor. Example: floor 64 with neighbours at 0 and 32 gives Lowest -64. Only Lift
        /// specials set Repeat.
        /// </summary>
        private void DiscoverMotions()
        {
            foreach (DoomMapData.Line line in Data.Lines)
            {
                bool door = ManualDoor(line.Special) || TaggedDoor(line.Special);
                if (!door && !Lift(line.Special) && !LowerFloor(line.Special)) continue;
                foreach (int sector in Targets(line))
                {
                    if (motions.ContainsKey(sector)) continue;
                    DoomMapData.Sector data = Data.Sectors[sector];
                    int lowest = data.Floor, highest = data.Ceiling;
                    if (door)
                    {
                        highest = int.MaxValue;
                        foreach (int neighbour in Neighbours(sector)) highest = Math.Min(highest, Data.Sectors[neighbour].Ceiling - 4);
                        if (highest == int.MaxValue) highest = data.Floor + 128;
                        highest = Math.Max(highest, data.Ceiling);
                    }
                    else foreach (int neighbour in Neighbours(sector)) lowest = Math.Min(lowest, Data.Sectors[neighbour].Floor);
                    motions[sector] = new Motion { Sector = sector, Door = door, Repeat = Lift(line.Special), Lowest = door ? 0 : lowest - data.Floor, Highest = door ? highest - data.Floor : 0, Current = door ? data.Ceiling - data.Floor : 0, Target = door ? data.Ceiling - data.Floor : 0 };
                }
            }
        }

        /// <summary>
        /// Walls next to a floor mover are built down to its lowest position, and walls next to a
        /// door up to its fully open height, so the static geometry covers the whole travel and the
        /// moving object fills the rest.
        /// </summary>
        private int FloorBase(int s) { Motion m; return Data.Sectors[s].Floor + (motions.TryGetValue(s, out m) && !m.Door ? (int)m.Lowest : 0); }
        private int CeilingBase(int s) { Motion m; return motions.TryGetValue(s, out m) && m.Door ? Data.Sectors[s].Floor + (int)m.Highest : Data.Sectors[s].Ceiling; }

        /// <summary>
        /// Returns null and creates nothing when there are no triangles. Each mesh is kept in
        /// meshes because Dispose destroys mesh assets separately from Root. When solid, a child on
        /// layer 19 gets a MeshCollider sharing the same mesh; when not solid, no collider is
        /// added.
        /// </summary>
        private GameObject MeshObject(string name, List<Vector3> v, List<int> t, List<Vector2> uv, Material material, Transform parent, bool convex, bool solid = true)
        {
            if (t.Count == 0) return null;
            Mesh mesh = new Mesh(); mesh.name = name; mesh.vertices = v.ToArray(); mesh.triangles = t.ToArray(); mesh.uv = uv.ToArray(); mesh.RecalculateNormals(); mesh.RecalculateBounds(); meshes.Add(mesh);
            GameObject visualObject = new GameObject(name);
            visualObject.layer = 0;
            visualObject.transform.SetParent(parent, false);
            visualObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = visualObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (solid)
            {
                // Invisible collision object on its own layer.
                GameObject contact = new GameObject("NativeGroundContact");
                contact.layer = 19;
                contact.transform.SetParent(visualObject.transform, false);
                MeshCollider collider = contact.AddComponent<MeshCollider>(); collider.sharedMesh = mesh; collider.convex = convex;
            }
            return visualObject;
        }

        /// <summary>
        /// Fan-triangulates the cell polygon from its first vertex, so a polygon with fewer than 3
        /// points adds vertices but no triangles. Ceilings swap the winding so they face the other
        /// way from floors. UVs repeat every 64 map units.
        /// </summary>
        private void AddPlane(List<Vector3> v, List<int> tris, List<Vector2> uv, DoomMapData.Cell cell, int height, bool ceiling)
        {
            int start = v.Count;
            foreach (DoomMapData.Point p in cell.Polygon) { v.Add(Local(p.X, p.Y, height)); uv.Add(new Vector2((float)p.X / 64f, (float)p.Y / 64f)); }
            for (int i = 1; i < cell.Polygon.Count - 1; i++) { tris.Add(start); tris.Add(start + (ceiling ? i + 1 : i)); tris.Add(start + (ceiling ? i : i + 1)); }
        }

        /// <summary>
        /// Builds one mesh per sector for the floor and one for the ceiling, merging all of that
        /// sector's cells. A door sector's ceiling is placed at its fully open height through
        /// CeilingBase.
        /// </summary>
        private void BuildSurfaces()
        {
            for (int s = 0; s < Data.Sectors.Length; s++)
            {
                DoomMapData.Sector sector = Data.Sectors[s]; Motion motion; bool movingFloor = motions.TryGetValue(s, out motion) && !motion.Door;
                foreach (bool ceiling in new[] { false, true })
                {
                    if (ceiling && !movingFloor && sector.CeilingTexture == "F_SKY1") continue; // sky is just a shell
                    if (!ceiling && movingFloor) continue; // lift floor is drawn as a thin top-only mechanical mesh
                    List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>(); List<Vector2> uv = new List<Vector2>();
                    foreach (DoomMapData.Cell cell in Data.Cells) if (cell.Sector == s) AddPlane(v, t, uv, cell, ceiling ? CeilingBase(s) : sector.Floor, ceiling);
                    MeshObject((ceiling ? "Ceiling/" : "Floor/") + s, v, t, uv, textures.Material(ceiling ? sector.CeilingTexture : sector.FloorTexture, true, sector.Light), Root.transform, false);
                }
            }
        }

        /// <summary>
        /// Skips walls with no height or no texture. U starts at XOffset texels and spans the wall
        /// length in texels. V runs down from -YOffset: a 128-unit wall with a 64-pixel texture
        /// spans 2 vertical repeats. BuildWalls calls this again with a and b swapped to build the
        /// opposite side.
        /// </summary>
        private void Wall(DoomMapData.Point a, DoomMapData.Point b, int low, int high, string texture, DoomMapData.Side side, string name, bool solid = true)
        {
            if (high <= low || string.IsNullOrEmpty(texture) || texture == "-") return;
            Texture2D tex = textures.Texture(texture, false); float width = tex.width, height = tex.height;
            float length = (float)Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            List<Vector3> v = new List<Vector3> { Local(a.X, a.Y, low), Local(b.X, b.Y, low), Local(b.X, b.Y, high), Local(a.X, a.Y, high) };
            float u = side.XOffset / width, z = -side.YOffset / height;
            List<Vector2> uv = new List<Vector2> { new Vector2(u, z - (high - low) / height), new Vector2(u + length / width, z - (high - low) / height), new Vector2(u + length / width, z), new Vector2(u, z) };
            MeshObject(name, v, new List<int> { 0, 2, 1, 0, 3, 2 }, uv, textures.Material(texture, false, Data.Sectors[side.Sector].Light), Root.transform, false, solid);
        }

        /// <summary>
        /// A line with one side gets a full-height middle wall. A two-sided line gets a lower wall
        /// where the other floor is higher, and an upper wall where the other ceiling is lower
        /// unless both ceilings are F_SKY1. A masked middle texture fills the opening and has a
        /// collider only when bit 1 of the line flags is set.
        /// </summary>
        private void BuildWalls()
        {
            for (int index = 0; index < Data.Lines.Length; index++)
            {
                DoomMapData.Line line = Data.Lines[index];
                foreach (bool front in new[] { true, false })
                {
                    int sideIndex = front ? line.Right : line.Left, otherIndex = front ? line.Left : line.Right;
                    if (sideIndex == 65535) continue;
                    DoomMapData.Side side = Data.Sides[sideIndex]; int floor = FloorBase(side.Sector), ceiling = CeilingBase(side.Sector);
                    DoomMapData.Point a = Data.Vertices[front ? line.A : line.B], b = Data.Vertices[front ? line.B : line.A];
                    if (otherIndex == 65535) { Wall(a, b, floor, ceiling, side.Middle, side, "Wall/" + index); continue; }
                    int otherSector = Data.Sides[otherIndex].Sector, otherFloor = FloorBase(otherSector), otherCeiling = CeilingBase(otherSector);
                    if (otherFloor > floor) Wall(a, b, floor, Math.Min(otherFloor, ceiling), side.Lower, side, "Lower/" + index);
                    if (otherCeiling < ceiling)
                    {
                        bool sky = Data.Sectors[otherSector].CeilingTexture == "F_SKY1" && Data.Sectors[side.Sector].CeilingTexture == "F_SKY1";
                        if (!sky) Wall(a, b, Math.Max(floor, otherCeiling), ceiling, side.Upper, side, "Upper/" + index);
                    }
                    if (side.Middle != "-") Wall(a, b, Math.Max(floor, otherFloor), Math.Min(ceiling, otherCeiling), side.Middle, side, "Masked/" + index, (line.Flags & 1) != 0);
                }
            }
        }

        /// <summary>
        /// Takes the first two-sided line touching the sector and reads the side belonging to the
        /// other sector: its upper texture for doors, its lower texture for lifts. The named
        /// fallbacks are used if no line has one.
        /// </summary>
        private string MotionTexture(int sector, bool door)
        {
            foreach (DoomMapData.Line line in Data.Lines)
            {
                if (line.Right == 65535 || line.Left == 65535) continue;
                int right = Data.Sides[line.Right].Sector, left = Data.Sides[line.Left].Sector;
                if (right != sector && left != sector) continue;
                DoomMapData.Side side = Data.Sides[right == sector ? line.Left : line.Right];
                string texture = door ? side.Upper : side.Lower;
                if (texture != "-" && texture.Length > 0) return texture;
            }
            return door ? "BIGDOOR2" : "SUPPORT2";
        }

        /// <summary>
        /// Each motion gets one GameObject with a kinematic Rigidbody, and each of its cells gets a
        /// closed prism with a convex collider. A door prism spans from the floor to the open
        /// height and starts offset by Current. Example: a closed door with Highest 124 fills its
        /// doorway, and at Current 124 it sits entirely above it. A lift prism spans from 8 units
        /// below its lowest position up to the floor.
        /// </summary>
        private void BuildMotions()
        {
            foreach (Motion motion in motions.Values)
            {
                DoomMapData.Sector sector = Data.Sectors[motion.Sector];
                motion.Object = new GameObject((motion.Door ? "Door/" : "Lift/") + motion.Sector); motion.Object.transform.SetParent(Root.transform, false);
                Rigidbody body = motion.Object.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false;
                foreach (DoomMapData.Cell cell in Data.Cells)
                {
                    if (cell.Sector != motion.Sector) continue;
                    List<Vector3> v = new List<Vector3>(); List<int> tris = new List<int>(); List<Vector2> uv = new List<Vector2>();
                    int bottom = motion.Door ? sector.Floor : sector.Floor + (int)motion.Lowest - 8;
                    int top = motion.Door ? sector.Floor + (int)motion.Highest : sector.Floor;
                    AddPlane(v, tris, uv, cell, top, false); AddPlane(v, tris, uv, cell, bottom, true);
                    for (int i = 0; i < cell.Polygon.Count; i++)
                    {
                        DoomMapData.Point a = cell.Polygon[i], b = cell.Polygon[(i + 1) % cell.Polygon.Count]; int start = v.Count;
                        v.Add(Local(a.X, a.Y, bottom)); v.Add(Local(b.X, b.Y, bottom)); v.Add(Local(b.X, b.Y, top)); v.Add(Local(a.X, a.Y, top));
                        uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(0, 1));
                        tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                    }
                    // Side faces use one texture repeat each (UVs 0 to 1).
                    MeshObject("MoverCell/" + cell.Subsector, v, tris, uv, textures.Material(MotionTexture(motion.Sector, motion.Door), false, sector.Light), motion.Object.transform, true);
                    if (!motion.Door)
                    {
                        List<Vector3> sideV = new List<Vector3>(); List<int> sideT = new List<int>(); List<Vector2> sideUv = new List<Vector2>();
                        AddPlane(sideV, sideT, sideUv, cell, sector.Floor, false);
                        // The textured lift floor is raised by 0.002 local units above the prism
                        // top so the two surfaces do not overlap. It has no collider because the
                        // prism already collides.
                        for (int i = 0; i < sideV.Count;i++) sideV[i] += Vector3.up * .002f;
                        MeshObject("LiftFlat/" + cell.Subsector, sideV, sideT, sideUv, textures.Material(sector.FloorTexture, true, sector.Light), motion.Object.transform, false, false);
                    }
                }
                // Sets the starting offset, which is zero for floor movers.
                motion.Object.transform.localPosition = Vector3.up * motion.Current * Scale;
            }
        }

        /// <summary>
        /// Each pair of thing types maps to one key bit. Things with flag bit 16 set are skipped.
        /// The marker height is the floor at build time, so a key on a lift keeps that height.
        /// </summary>
        private void BuildKeys()
        {
            foreach (DoomMapData.Thing thing in Data.Things)
            {
                int bit = thing.Type == 5 || thing.Type == 40 ? 1 : thing.Type == 6 || thing.Type == 39 ? 2 : thing.Type == 13 || thing.Type == 38 ? 4 : 0;
                if (bit == 0 || (thing.Flags & 16) != 0) continue;
                GameObject marker = new GameObject("MapKey/" + bit); marker.transform.SetParent(Root.transform, false);
                SpriteRenderer renderer = marker.AddComponent<SpriteRenderer>();
                renderer.sprite = textures.Sprite(bit == 1 ? "BKEYA0" : bit == 2 ? "YKEYA0" : "RKEYA0", Scale);
                renderer.sharedMaterial = textures.SpriteMaterial;
                markers.Add(new KeyMarker { Bit = bit, Object = marker, X = thing.X, Y = thing.Y, Height = (float)MapFloorAt(thing.X, thing.Y) });
            }
        }

        /// <summary>
        /// The cube's own collider is disabled first, because Destroy only takes effect at the end
        /// of the frame. The child BoxCollider on layer 19 uses its default unit size, scaled with
        /// the pad to 20 by 1 by 20.
        /// </summary>
        private void BuildEntry()
        {
            GameObject pad = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pad.name = "KerbalDoom/MapLandingPad";
            pad.layer = 0;
            pad.transform.SetParent(Root.transform, false);
            Collider cubeCollider = pad.GetComponent<Collider>();
            cubeCollider.enabled = false; UnityEngine.Object.Destroy(cubeCollider);
            GameObject contact = new GameObject("NativeGroundContact");
            contact.layer = 19;
            contact.transform.SetParent(pad.transform, false);
            contact.AddComponent<BoxCollider>();
            pad.transform.localPosition = new Vector3(0, -1, -18);
            pad.transform.localScale = new Vector3(20, 1, 20);
            pad.GetComponent<Renderer>().sharedMaterial = textures.Material("FLAT23", true, 200);
        }

        /// <summary>
        /// Order per call: re-anchor, move every mover, convert the player to map coordinates,
        /// update keys, then handle use and walk-over only while the player is present and inside
        /// the map, and finally store the position.
        /// </summary>
        public void Tick(float dt, Vector3 playerWorld, bool playerPresent, bool usePressed)
        {
            if (Root == null) return;
            UpdateAnchor();
            foreach (Motion motion in motions.Values)
            {
                // Wait is armed only when a repeating lift reaches its lowest point, or by
                // RestoreState. When it runs out, Target returns to 0.
                if (motion.Wait > 0) { motion.Wait -= dt; if (motion.Wait <= 0) motion.Target = 0; }
                // This local shadows the previous field.
                float previous = motion.Current;
                // Doors move 70 and floor movers 40 map units per second. Example: a door opening
                // to 124 takes about 1.8 seconds.
                motion.Current = Mathf.MoveTowards(motion.Current, motion.Target, dt * (motion.Door ? 70 : 40));
                // The previous != Current test arms the 5-second wait only on the frame the lift
                // arrives, not on every frame while it rests there.
                if (!motion.Door && motion.Repeat && motion.Current == motion.Lowest && previous != motion.Current) motion.Wait = 5;
                motion.Object.transform.localPosition = Vector3.up * motion.Current * Scale;
            }
            Vector3 local = Root.transform.InverseTransformPoint(playerWorld);
            // Inverts Local for the horizontal axes only.
            double x = local.x / Scale + Data.PlayerStart.X, y = local.z / Scale + Data.PlayerStart.Y;

            Camera camera = FlightCamera.fetch == null ? Camera.main : FlightCamera.fetch.mainCamera;
            foreach (KeyMarker marker in markers)
            {
                if (marker.Object == null) continue;
                bool collected = (Keys & marker.Bit) != 0;
                marker.Object.SetActive(!collected);
                if (collected) continue;
                // Each uncollected marker is placed 6 map units above its stored floor and turned
                // to face the camera, using Root's up axis as its up.
                marker.Object.transform.localPosition = Local(marker.X, marker.Y, marker.Height + 6);
                if (camera != null) marker.Object.transform.rotation = Quaternion.LookRotation(marker.Object.transform.position - camera.transform.position, Root.transform.up);
                // The pickup radius is 1.6 world units, measured in world space, so it does not
                // change with Scale.
                if (playerPresent && (marker.Object.transform.position - playerWorld).sqrMagnitude < 1.6f * 1.6f)
                {
                    Keys |= marker.Bit;
                    marker.Object.SetActive(false);
                    Status = marker.Bit == 1 ? "Подобран синий ключ" : marker.Bit == 2 ? "Подобран жёлтый ключ" : "Подобран красный ключ";
                }
            }

            // Leaving the map clears hadPrevious, so re-entering cannot register a crossing across
            // the gap.
            if (!playerPresent || !Data.Contains(x, y)) { hadPrevious = false; return; }
            DoomMapData.Point now = new DoomMapData.Point(x, y);
            if (usePressed)
            {
                // The search radius is 3 world units expressed in map units; at Scale 0.04 that is
                // 75. Lines whose Cross value for the player is above 0.001 are skipped, so each
                // line can be used from one side only.
                double best = 3f / Scale; int index = -1;
                for (int i = 0; i < Data.Lines.Length; i++)
                {
                    DoomMapData.Line line = Data.Lines[i]; if (line.Special == 0 || !Supported(line.Special)) continue;
                    if (DoomMapData.Cross(Data.Vertices[line.A], Data.Vertices[line.B], now) > 0.001) continue;
                    double d = Distance(now, Data.Vertices[line.A], Data.Vertices[line.B]); if (d < best) { best = d; index = i; }
                }
                if (index >= 0) Activate(index); else Status = "Подойди ближе к двери или кнопке и нажми E";
            }
            // Crossing is tested only when the player moved less than 6 world units (squared
            // distance 36) since the last tick.
            if (hadPrevious && (local - previous).sqrMagnitude < 36)
            {
                DoomMapData.Point before = new DoomMapData.Point(previous.x / Scale + Data.PlayerStart.X, previous.z / Scale + Data.PlayerStart.Y);
                for (int i = 0; i < Data.Lines.Length; i++)
                {
                    DoomMapData.Line line = Data.Lines[i];
                    // Only specials in this walk-over list trigger on crossing. Crossing in either
                    // direction activates the line, and so does every new crossing.
                    switch (line.Special) { case 2: case 4: case 10: case 19: case 37: case 38: case 52: case 82: case 83: case 84: case 88: case 90: case 98: case 105: case 106: case 108: case 109: case 124: break; default: continue; }
                    if (Crossed(before, now, Data.Vertices[line.A], Data.Vertices[line.B])) Activate(i);
                }
            }
            previous = local; hadPrevious = true;
        }

        /// <summary>
        /// Exit lines complete the map before any key check. A keyed special needs its bit in Keys.
        /// Each targeted motion has its Wait cleared. Doors head to Highest. A repeating lift
        /// already at Lowest heads back to 0; any other floor mover heads to Lowest.
        /// </summary>
        private void Activate(int index)
        {
            DoomMapData.Line line = Data.Lines[index];
            if (IsExit(line.Special)) { Completed = true; Status = Data.Name + ": выход достигнут! Аппарат KSP сохранён в мире."; return; }
            int key = line.Special == 26 || line.Special == 32 || line.Special == 99 || line.Special == 133 ? 1 : line.Special == 27 || line.Special == 34 || line.Special == 136 || line.Special == 137 ? 2 : line.Special == 28 || line.Special == 33 || line.Special == 134 || line.Special == 135 ? 4 : 0;
            if (key != 0 && (Keys & key) == 0) { Status = key == 1 ? "Нужен синий ключ" : key == 2 ? "Нужен жёлтый ключ" : "Нужен красный ключ"; return; }
            bool any = false;
            foreach (int sector in Targets(line))
            {
                Motion motion; if (!motions.TryGetValue(sector, out motion)) continue;
                motion.Wait = 0; motion.Target = motion.Door ? motion.Highest : (motion.Repeat && Mathf.Abs(motion.Current - motion.Lowest) < .01f ? 0 : motion.Lowest);
                any = true;
            }
            // The unsupported message appears when no targeted sector has a motion.
            Status = any ? (ManualDoor(line.Special) || TaggedDoor(line.Special) ? "Дверь открывается" : "Платформа движется") : "Этот механизм пока не поддерживается";
        }

        /// <summary>
        /// Projects p onto segment ab, clamps t to the range 0 to 1, and returns the distance to
        /// that point. For a zero-length segment it returns the distance to a.
        /// </summary>
        private static double Distance(DoomMapData.Point p, DoomMapData.Point a, DoomMapData.Point b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, length = dx*dx+dy*dy;
            double t = length == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X-a.X)*dx+(p.Y-a.Y)*dy)/length));
            dx = p.X - a.X - t*dx; dy = p.Y - a.Y - t*dy; return Math.Sqrt(dx*dx+dy*dy);
        }
        /// <summary>
        /// True when p and q lie strictly on opposite sides of line ab, and a and b lie on opposite
        /// sides of pq or one of them touches it.
        /// </summary>
        private static bool Crossed(DoomMapData.Point p, DoomMapData.Point q, DoomMapData.Point a, DoomMapData.Point b)
        {
            return DoomMapData.Cross(a,b,p)*DoomMapData.Cross(a,b,q)<0 && DoomMapData.Cross(p,q,a)*DoomMapData.Cross(p,q,b)<=0;
        }

        public void SetKeys(int keys) { Keys = keys & 7; }
        /// <summary>
        /// Format: v1|keys|completed|sector:current:target:wait, with motions joined by ';'. The R
        /// format round-trips floats. Example: v1|3|0|12:124:124:0.
        /// </summary>
        public string CaptureState()
        {
            List<string> parts = new List<string>();
            foreach (Motion motion in motions.Values)
                parts.Add(motion.Sector + ":" + motion.Current.ToString("R", CultureInfo.InvariantCulture) + ":" + motion.Target.ToString("R", CultureInfo.InvariantCulture) + ":" + motion.Wait.ToString("R", CultureInfo.InvariantCulture));
            return "v1|" + Keys + "|" + (Completed ? "1" : "0") + "|" + string.Join(";", parts.ToArray());
        }
        /// <summary>
        /// Returns without changes unless there are exactly four '|' parts starting with v1.
        /// Invalid keys leave Keys unchanged. Bad or unknown motion entries, including the empty
        /// entry when there are no motions, are skipped. Values are clamped to the motion's range,
        /// and Wait is clamped to 0 to 5 seconds.
        /// </summary>
        public void RestoreState(string state)
        {
            if (string.IsNullOrEmpty(state)) return;
            string[] root = state.Split('|'); if (root.Length != 4 || root[0] != "v1") return;
            int parsedKeys; if (int.TryParse(root[1], out parsedKeys)) SetKeys(parsedKeys);
            Completed = root[2] == "1";
            foreach (string item in root[3].Split(';'))
            {
                string[] fields = item.Split(':'); int sector; float current, target, wait;
                if (fields.Length != 4 || !int.TryParse(fields[0], out sector)) continue;
                Motion motion; if (!motions.TryGetValue(sector, out motion) || !float.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out current) || !float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out target) || !float.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out wait)) continue;
                if (float.IsNaN(current) || float.IsInfinity(current) || float.IsNaN(target) || float.IsInfinity(target) || float.IsNaN(wait) || float.IsInfinity(wait)) continue;
                motion.Current = Mathf.Clamp(current, motion.Lowest, motion.Highest); motion.Target = Mathf.Clamp(target, motion.Lowest, motion.Highest); motion.Wait = Mathf.Clamp(wait, 0, 5);
                motion.Object.transform.localPosition = Vector3.up * motion.Current * Scale;
            }
        }

        /// <summary>
        /// Destroying Root removes every child object. Meshes and textures are assets, so they are
        /// released separately.
        /// </summary>
        public void Dispose()
        {
            if (Root != null) UnityEngine.Object.Destroy(Root);
            foreach (Mesh mesh in meshes) UnityEngine.Object.Destroy(mesh);
            meshes.Clear();
            if (textures != null) textures.Dispose();
        }

        /// <summary>
        /// Current, Target, Lowest and Highest are in map units relative to the sector floor. For
        /// doors they are ceiling heights from 0 to Highest; for floor movers they are floor
        /// offsets from Lowest (zero or negative) to 0. Wait is in seconds.
        /// </summary>
        private sealed class Motion
        {
            public int Sector;
            public bool Door, Repeat;
            public float Current, Target, Lowest, Highest, Wait;
            public GameObject Object;
        }
        private sealed class KeyMarker { public int Bit; public GameObject Object; public float X,Y,Height; }

        /// <summary>
        /// Reads the palette, PNAMES, TEXTURE1 and TEXTURE2 once. It then builds textures on demand
        /// and caches them: textures keyed by flat or wall plus name, materials keyed additionally
        /// by light level, and sprites keyed by name. It owns every cached object and destroys them
        /// all in Dispose.
        /// </summary>
        private sealed class MapTextures : IDisposable
        {
            private sealed class Placement { public int X, Y, Patch; }
            private sealed class Definition { public int Width, Height; public readonly List<Placement> Patches = new List<Placement>(); }
            private readonly WadArchive wad; private readonly byte[] palette; private readonly List<string> warnings;
            private readonly string[] patchNames;
            private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
            private readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
            private readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
            private readonly Dictionary<string, Definition> definitions = new Dictionary<string, Definition>();
            public readonly Material SpriteMaterial;
            public MapTextures(WadArchive wad, List<string> warnings)
            {
                this.wad = wad; this.warnings = warnings; palette = wad.Read("PLAYPAL");
                // Only the first 768 bytes are used: 256 RGB triples.
                if (palette == null || palette.Length < 768) throw new InvalidDataException("Map palette missing");
                byte[] pn = wad.Read("PNAMES"); if (pn == null || pn.Length < 4) throw new InvalidDataException("PNAMES missing");
                // Each name takes 8 ASCII bytes after the 4-byte count, and trailing NULs are
                // trimmed.
                int count = BitConverter.ToInt32(pn,0); if (count < 0 || count > 100000 || 4L + count*8L > pn.Length) throw new InvalidDataException("Invalid PNAMES");
                patchNames = new string[count];
                for (int i = 0; i < count; i++) patchNames[i] = Encoding.ASCII.GetString(pn, 4+i*8, 8).TrimEnd('\0');
                // A missing TEXTURE2 is ignored. A definition read later with the same name
                // replaces the earlier one.
                foreach (string lump in new[]{"TEXTURE1","TEXTURE2"}) ReadDefinitions(wad.Read(lump));
                SpriteMaterial = new Material(Shader.Find("Sprites/Default"));
            }
            /// <summary>
            /// Each entry has its name at offset 0, width at +12, height at +14, patch count at
            /// +20, and 10-byte patch records from +22 (x, y, then patch index at +4). Any bound
            /// failure throws, which aborts construction.
            /// </summary>
            private void ReadDefinitions(byte[] raw)
            {
                if (raw == null) return; if (raw.Length < 4) throw new InvalidDataException("Invalid texture table");
                int count = BitConverter.ToInt32(raw,0); if (count < 0 || count > 10000 || 4L+count*4L > raw.Length) throw new InvalidDataException("Invalid texture directory");
                for (int i = 0; i < count; i++)
                {
                    int offset = BitConverter.ToInt32(raw,4+i*4); if (offset < 0 || offset+22L > raw.Length) throw new InvalidDataException("Invalid texture offset");
                    string name = Encoding.ASCII.GetString(raw,offset,8).TrimEnd('\0'); int patches = BitConverter.ToUInt16(raw,offset+20);
                    Definition definition = new Definition { Width = BitConverter.ToUInt16(raw,offset+12), Height = BitConverter.ToUInt16(raw,offset+14) };
                    if (definition.Width < 1 || definition.Height < 1 || definition.Width > 2048 || definition.Height > 2048 || patches > 4096 || offset+22L+patches*10L > raw.Length) throw new InvalidDataException("Invalid texture dimensions");
                    for (int p = 0; p < patches; p++)
                    {
                        int po = offset+22+p*10; int index = BitConverter.ToUInt16(raw,po+4); if (index >= patchNames.Length) throw new InvalidDataException("Invalid texture patch index");
                        definition.Patches.Add(new Placement { X = BitConverter.ToInt16(raw,po), Y = BitConverter.ToInt16(raw,po+2), Patch = index });
                    }
                    definitions[name] = definition;
                }
            }
            /// <summary>
            /// Wall textures with a definition are composited onto a transparent canvas. Patches
            /// are drawn in order, with later ones overwriting earlier ones, and transparent or
            /// out-of-bounds pixels are skipped. Flats must be exactly 4096 palette indices, which
            /// is 64 by 64.
            /// </summary>
            public Texture2D Texture(string name, bool flat)
            {
                string key = (flat ? "F/" : "W/") + name; Texture2D existing;
                if (textures.TryGetValue(key, out existing)) return existing;
                int width = 64, height = 64; byte[] pixels;
                if (!flat && definitions.TryGetValue(name, out Definition definition))
                {
                    width = definition.Width; height = definition.Height; pixels = new byte[width*height*4];
                    foreach (Placement p in definition.Patches)
                    {
                        WadArchive.Patch patch = wad.DecodePatch(patchNames[p.Patch]); if (patch == null) continue;
                        for (int yy = 0; yy < patch.Height; yy++) for (int xx = 0; xx < patch.Width; xx++)
                        {
                            int x = xx+p.X, y = yy+p.Y, si = (yy*patch.Width+xx)*4;
                            if (x >= 0 && y >= 0 && x < width && y < height && patch.Pixels[si+3] != 0) Buffer.BlockCopy(patch.Pixels,si,pixels,(y*width+x)*4,4);
                        }
                    }
                }
                else
                {
                    byte[] flatData = flat ? wad.Read(name) : null;
                    if (flatData != null && flatData.Length == 4096)
                    {
                        pixels = new byte[16384];
                        for (int i = 0; i < flatData.Length; i++)
                        {
                            int rgb = flatData[i]*3;
                            pixels[i*4] = palette[rgb]; pixels[i*4+1] = palette[rgb+1]; pixels[i*4+2] = palette[rgb+2]; pixels[i*4+3] = 255;
                        }
                    }
                    else
                    {
                        // Names without a definition, such as sprite lumps, are tried as a single
                        // patch. An InvalidDataException there falls through to the fallback
                        // below.
                        WadArchive.Patch patch = null; try { patch = wad.DecodePatch(name); } catch (InvalidDataException) {}
                        if (patch != null) { width=patch.Width; height=patch.Height; pixels=patch.Pixels; }
                        else { if (!warnings.Contains("Нет текстуры: " + name)) warnings.Add("Нет текстуры: " + name); pixels=new byte[width*height*4]; for (int i=0;i<width*height;i++){bool even=((i%width)/8+(i/width)/8)%2==0;pixels[i*4]=(byte)(even?70:100);pixels[i*4+1]=(byte)(even?60:85);pixels[i*4+2]=(byte)(even?45:70);pixels[i*4+3]=255;} }
                    }
                }
                Color32[] colors = new Color32[width*height];
                for (int yy=0;yy<height;yy++) for(int xx=0;xx<width;xx++){int s=(yy*width+xx)*4; colors[(height-1-yy)*width+xx]=new Color32(pixels[s],pixels[s+1],pixels[s+2],pixels[s+3]);} // DOOM's top-left UV convention into Unity
                // Apply(false, true) uploads the pixels and makes the texture unreadable from
                // script afterwards.
                Texture2D texture=new Texture2D(width,height,TextureFormat.RGBA32,false){name="MapTexture/"+name,filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Repeat};texture.SetPixels32(colors);texture.Apply(false,true);textures[key]=texture;return texture;
            }
            /// <summary>
            /// Brightness scales from 0.35 up to 1 with light/255. Example: light 160 gives about
            /// 0.76. Shaders are tried in order until one is found.
            /// </summary>
            public Material Material(string name, bool flat, int light)
            {
                string key=(flat?"F/":"W/")+name+"/"+light; Material material;if(materials.TryGetValue(key,out material))return material;
                Shader shader=Shader.Find("Unlit/Transparent Cutout")??Shader.Find("Unlit/Texture")??Shader.Find("Sprites/Default");material=new Material(shader);material.mainTexture=Texture(name,flat);
                if(material.HasProperty("_Color")){float v=Mathf.Lerp(.35f,1,Mathf.Clamp01(light/255f));material.color=new Color(v,v,v,1);}materials[key]=material;return material;
            }
            /// <summary>
            /// The pivot is at the bottom centre. Pixels per unit is 1/scale, so one texel spans
            /// Scale world units. The cache key ignores scale, so the first call's scale is kept.
            /// </summary>
            public Sprite Sprite(string name, float scale)
            {
                Sprite existing; if(sprites.TryGetValue(name,out existing))return existing;
                Texture2D texture=Texture(name,false);Sprite sprite=UnityEngine.Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,0),1/scale);sprites[name]=sprite;return sprite;
            }
            public void Dispose()
            {
                foreach(Material m in materials.Values)UnityEngine.Object.Destroy(m);foreach(Texture2D t in textures.Values)UnityEngine.Object.Destroy(t);foreach(Sprite s in sprites.Values)UnityEngine.Object.Destroy(s);UnityEngine.Object.Destroy(SpriteMaterial);materials.Clear();textures.Clear();sprites.Clear();
            }
        }
    }
}
