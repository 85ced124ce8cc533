/*
 * Reads Doom-format WAD files and turns one classic binary map into checked arrays plus convex
 * floor polygons. DoomMapArchive validates the header and lump directory, lists map marker names,
 * and on Load copies the eight classic map lumps that follow a marker into a dictionary.
 * DoomMapData decodes the fixed-size records of each lump, checks every cross-reference index,
 * then walks the BSP tree from its root to build one clipped polygon per subsector. Contains tests
 * a point against those polygons, while SectorAt and MapFloorAt walk the same tree to find the
 * sector and floor height under a point. Malformed data throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace KerbalDoom
{
    /// <summary>
    /// Keeps the whole file in Bytes plus a directory of lump name, offset and length; map lumps
    /// are copied out only when Load asks for them.
    /// </summary>
    public sealed class DoomMapArchive
    {
        private sealed class Lump
        {
            public string Name;
            public int Offset;
            public int Length;
        }

        private readonly List<Lump> lumps = new List<Lump>();
        public readonly byte[] Bytes;
        /// <summary>
        /// Marker names in directory order; a name that appears twice is listed twice.
        /// </summary>
        public readonly List<string> Maps = new List<string>();

        public DoomMapArchive(string path) : this(File.ReadAllBytes(path)) { }

        public DoomMapArchive(byte[] bytes)
        {
            Bytes = bytes;
            if (bytes == null || bytes.Length < 12)
                throw new InvalidDataException("Truncated WAD");
            // The header is 12 bytes: a 4-character id, the lump count at offset 4 and the
            // directory offset at offset 8.
            string id = Encoding.ASCII.GetString(bytes, 0, 4);
            if (id != "IWAD" && id != "PWAD")
                throw new InvalidDataException("Not a WAD");
            int count = BitConverter.ToInt32(bytes, 4);
            int directory = BitConverter.ToInt32(bytes, 8);
            // The product is taken as long so a large count cannot overflow the end check; at the
            // 100000-entry cap the directory alone is 1.6 MB.
            if (count < 0 || count > 100000 || directory < 12 || directory + count * 16L > bytes.Length)
                throw new InvalidDataException("Invalid WAD directory");
            for (int i = 0; i < count; i++)
            {
                // Each directory entry is 16 bytes: data offset, length, then an 8-byte name
                // padded with NULs.
                int p = directory + i * 16;
                Lump lump = new Lump { Name = Encoding.ASCII.GetString(bytes, p + 8, 8).TrimEnd('\0'), Offset = BitConverter.ToInt32(bytes, p), Length = BitConverter.ToInt32(bytes, p + 4) };
                // The sum is taken in long: an offset of 2,000,000,000 plus a length of
                // 500,000,000 would wrap as int and pass the check.
                if (lump.Offset < 0 || lump.Length < 0 || (long)lump.Offset + lump.Length > bytes.Length)
                    throw new InvalidDataException("Lump outside WAD");
                lumps.Add(lump);
                if (IsMap(lump.Name)) Maps.Add(lump.Name);
            }
        }

        /// <summary>
        /// Matches MAP01-style and E1M1-style markers exactly; MAP1 and E10M1 do not match.
        /// </summary>
        private static bool IsMap(string name)
        {
            return Regex.IsMatch(name, "^(MAP[0-9][0-9]|E[0-9]M[0-9])$");
        }

        public DoomMapData Load(string name)
        {
            // The loop does not stop at the first match, so the last lump with this name wins.
            int start = -1, end = lumps.Count;
            for (int i = 0; i < lumps.Count; i++)
                if (lumps[i].Name == name) start = i;
            if (start < 0) throw new InvalidDataException("Map not found: " + name);
            // The map's lumps run from just after its marker up to the next marker or the end of
            // the directory.
            for (int i = start + 1; i < lumps.Count; i++)
                if (IsMap(lumps[i].Name)) { end = i; break; }
            Dictionary<string, byte[]> fields = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            for (int i = start + 1; i < end; i++)
            {
                Lump lump = lumps[i];
                if (lump.Name == "BEHAVIOR" || lump.Name == "TEXTMAP")
                    throw new InvalidDataException("Hexen/UDMF maps are not supported");
                // Any other lump in the range, such as REJECT or BLOCKMAP, is skipped.
                if (lump.Name != "THINGS" && lump.Name != "LINEDEFS" && lump.Name != "SIDEDEFS" && lump.Name != "VERTEXES" && lump.Name != "SEGS" && lump.Name != "SSECTORS" && lump.Name != "NODES" && lump.Name != "SECTORS")
                    continue;
                // Each lump is copied into its own array, so the map data holds no reference into
                // Bytes; if a name repeats, the later copy is kept.
                byte[] data = new byte[lump.Length];
                Buffer.BlockCopy(Bytes, lump.Offset, data, 0, lump.Length);
                fields[lump.Name] = data;
            }
            return new DoomMapData(name, fields);
        }
    }

    /// <summary>
    /// Every field is set in the constructor, and any inconsistency throws, so a constructed
    /// instance has passed all the checks below.
    /// </summary>
    public sealed class DoomMapData
    {
        public struct Point { public double X, Y; public Point(double x, double y) { X=x; Y=y; } }
        public sealed class Thing { public int X, Y, Angle, Type, Flags; }
        public sealed class Line { public int A, B, Flags, Special, Tag, Right, Left; }
        public sealed class Side { public int XOffset, YOffset, Sector; public string Upper, Lower, Middle; }
        public sealed class Sector { public int Floor, Ceiling, Light, Special, Tag; public string FloorTexture, CeilingTexture; }
        public sealed class Seg { public int A, B, Line, Direction, Offset; }
        public sealed class Subsector { public int First, Count; }
        public sealed class Node { public int X, Y, DX, DY, Right, Left; }
        public sealed class Cell { public int Sector, Subsector; public List<Point> Polygon; }
        /// <summary>
        /// A BSP child still to be visited, with its depth and the part of the map bounding box
        /// that lies on its side of every ancestor partition.
        /// </summary>
        private sealed class Work { public int Child, Depth; public List<Point> Polygon; }

        public readonly string Name;
        public readonly Point[] Vertices;
        public readonly Thing[] Things;
        public readonly Line[] Lines;
        public readonly Side[] Sides;
        public readonly Sector[] Sectors;
        public readonly Seg[] Segs;
        public readonly Subsector[] Subsectors;
        public readonly Node[] Nodes;
        public readonly Thing PlayerStart;
        public readonly double MinX, MaxX, MinY, MaxY;
        public readonly List<Cell> Cells = new List<Cell>();
        public readonly List<string> Warnings = new List<string>();

        public DoomMapData(string name, Dictionary<string, byte[]> fields)
        {
            Name = name;
            // Each vertex is two signed 16-bit coordinates; the loop also gathers the bounding box
            // that seeds BuildCells and bounds Contains.
            byte[] v = Required(fields, "VERTEXES", 4);
            Vertices = new Point[v.Length / 4];
            double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
            for (int i = 0; i < Vertices.Length; i++)
            {
                Vertices[i] = new Point(S(v, i * 4), S(v, i * 4 + 2));
                minx = Math.Min(minx, Vertices[i].X); maxx = Math.Max(maxx, Vertices[i].X);
                miny = Math.Min(miny, Vertices[i].Y); maxy = Math.Max(maxy, Vertices[i].Y);
            }
            // Checked after the loop, because with no vertices the bounds would stay at MaxValue
            // and MinValue.
            if (Vertices.Length < 3) throw new InvalidDataException("Map has too few vertices");
            MinX = minx; MaxX = maxx; MinY = miny; MaxY = maxy;
            byte[] sd = Required(fields, "SECTORS", 26);
            Sectors = new Sector[sd.Length / 26];
            for (int i = 0; i < Sectors.Length; i++)
            {
                int p = i * 26;
                // A 26-byte record: floor and ceiling heights, two 8-byte flat names, then light,
                // special and an unsigned tag.
                Sectors[i] = new Sector { Floor = S(sd,p), Ceiling = S(sd,p+2), FloorTexture = N(sd,p+4), CeilingTexture = N(sd,p+12), Light = S(sd,p+20), Special = S(sd,p+22), Tag = U(sd,p+24) };
                if (Sectors[i].Ceiling < Sectors[i].Floor) throw new InvalidDataException("Sector ceiling below floor");
            }
            if (Sectors.Length == 0) throw new InvalidDataException("No sectors");
            byte[] sdf = Required(fields, "SIDEDEFS", 30);
            Sides = new Side[sdf.Length / 30];
            for (int i = 0; i < Sides.Length; i++)
            {
                int p = i * 30;
                // A 30-byte record: offsets, three 8-byte texture names, and the sector index at
                // byte 28.
                Sides[i] = new Side { XOffset = S(sdf,p), YOffset = S(sdf,p+2), Upper = N(sdf,p+4), Lower = N(sdf,p+12), Middle = N(sdf,p+20), Sector = U(sdf,p+28) };
                Index(Sides[i].Sector, Sectors.Length, "sidedef sector");
            }
            byte[] ld = Required(fields, "LINEDEFS", 14);
            Lines = new Line[ld.Length / 14];
            for (int i = 0; i < Lines.Length; i++)
            {
                int p = i * 14;
                // A 14-byte record of unsigned fields; Right and Left are sidedef indices, with
                // 0xffff meaning that face has no side.
                Lines[i] = new Line { A = U(ld,p), B = U(ld,p+2), Flags = U(ld,p+4), Special = U(ld,p+6), Tag = U(ld,p+8), Right = U(ld,p+10), Left = U(ld,p+12) };
                Index(Lines[i].A, Vertices.Length, "line vertex"); Index(Lines[i].B, Vertices.Length, "line vertex");
                if (Lines[i].Right != 0xffff) Index(Lines[i].Right, Sides.Length, "line side");
                if (Lines[i].Left != 0xffff) Index(Lines[i].Left, Sides.Length, "line side");
            }
            byte[] segd = Required(fields, "SEGS", 12);
            Segs = new Seg[segd.Length / 12];
            for (int i = 0; i < Segs.Length; i++)
            {
                int p = i * 12;
                // Bytes 4-5 of the 12-byte seg record are not read. BuildCells treats Direction 0
                // as following the line from A to B on its right side, and 1 as reversed on its
                // left side.
                Segs[i] = new Seg { A = U(segd,p), B = U(segd,p+2), Line = U(segd,p+6), Direction = U(segd,p+8), Offset = U(segd,p+10) };
                Index(Segs[i].A, Vertices.Length, "seg vertex"); Index(Segs[i].B, Vertices.Length, "seg vertex"); Index(Segs[i].Line, Lines.Length, "seg line");
                if (Segs[i].Direction > 1) throw new InvalidDataException("Invalid seg direction");
            }
            byte[] ssd = Required(fields, "SSECTORS", 4);
            Subsectors = new Subsector[ssd.Length / 4];
            for (int i = 0; i < Subsectors.Length; i++)
            {
                // Count comes before First in the 4-byte record, and each subsector needs at least
                // one seg.
                int p = i * 4; Subsectors[i] = new Subsector { Count = U(ssd,p), First = U(ssd,p+2) };
                if (Subsectors[i].Count < 1 || (long)Subsectors[i].First + Subsectors[i].Count > Segs.Length) throw new InvalidDataException("Subsector outside seg table");
            }
            byte[] nd = Required(fields, "NODES", 28);
            Nodes = new Node[nd.Length / 28];
            for (int i = 0; i < Nodes.Length; i++)
            {
                int p = i * 28;
                // Bytes 8 to 23 of the 28-byte node record are skipped; the partition is the line
                // from (X,Y) along (DX,DY), so a zero direction would have no sides.
                Nodes[i] = new Node { X = S(nd,p), Y = S(nd,p+2), DX = S(nd,p+4), DY = S(nd,p+6), Right = U(nd,p+24), Left = U(nd,p+26) };
                if (Nodes[i].DX == 0 && Nodes[i].DY == 0) throw new InvalidDataException("Zero BSP partition");
                CheckChild(Nodes[i].Right); CheckChild(Nodes[i].Left);
            }
            byte[] td = Required(fields, "THINGS", 10);
            Things = new Thing[td.Length / 10];
            for (int i = 0; i < Things.Length; i++)
            {
                int p = i * 10; Things[i] = new Thing { X = S(td,p), Y = S(td,p+2), Angle = S(td,p+4), Type = U(td,p+6), Flags = U(td,p+8) };
                // Only the first thing of type 1 becomes the start; any later ones are ignored.
                if (Things[i].Type == 1 && PlayerStart == null) PlayerStart = Things[i];
            }
            if (PlayerStart == null) throw new InvalidDataException("Map has no player 1 start");
            BuildCells();
        }

        /// <summary>
        /// S reads a signed 16-bit value, U reads an unsigned one widened to int, and N reads an
        /// 8-byte NUL-padded ASCII name.
        /// </summary>
        private static short S(byte[] b, int p) { return BitConverter.ToInt16(b,p); }
        private static int U(byte[] b, int p) { return BitConverter.ToUInt16(b,p); }
        private static string N(byte[] b, int p) { return Encoding.ASCII.GetString(b,p,8).TrimEnd('\0'); }
        private static void Index(int index, int count, string what) { if (index < 0 || index >= count) throw new InvalidDataException("Invalid " + what + " index"); }
        /// <summary>
        /// Bit 15 marks a subsector: 0x8003 is subsector 3, checked against Subsectors, while
        /// 0x0003 is node 3, checked against Nodes.
        /// </summary>
        private void CheckChild(int child) { Index(child & 0x7fff, (child & 0x8000) != 0 ? Subsectors.Length : Nodes.Length, "BSP child"); }
        private static byte[] Required(Dictionary<string, byte[]> fields, string name, int record) {
            byte[] d; if (!fields.TryGetValue(name, out d)) throw new InvalidDataException("Missing map lump: " + name);
            // Length must be a whole number of records and at most 65535 records, the range of the
            // unsigned 16-bit indices that refer to them; this also puts 0xffff out of range for
            // every table.
            if (d.Length % record != 0 || d.Length / record > 65535) throw new InvalidDataException("Invalid map records: " + name);
            return d;
        }

        /// <summary>
        /// Walks the tree depth-first from the root: it starts with the map bounding box, halves it
        /// at each partition, then cuts each leaf's region by its segs. Every visited leaf whose
        /// result is not degenerate becomes a Cell.
        /// </summary>
        private void BuildCells()
        {
            // Without nodes the map must be exactly one subsector, which is entered directly as
            // child 0x8000; otherwise the root is the last node.
            if (Subsectors.Length < 1 || (Nodes.Length == 0 && Subsectors.Length != 1)) throw new InvalidDataException("Invalid empty BSP");
            Stack<Work> stack = new Stack<Work>();
            stack.Push(new Work { Child = Nodes.Length == 0 ? 0x8000 : Nodes.Length - 1, Polygon = new List<Point> { new Point(MinX,MinY), new Point(MinX,MaxY), new Point(MaxX,MaxY), new Point(MaxX,MinY) } });
            // Each node and each leaf may be reached only once, so cycles or shared children throw
            // instead of looping.
            bool[] usedNodes = new bool[Nodes.Length], usedLeaves = new bool[Subsectors.Length];
            while (stack.Count != 0)
            {
                Work job = stack.Pop(); if (job.Depth > 256) throw new InvalidDataException("BSP depth limit");
                if ((job.Child & 0x8000) == 0)
                {
                    int n = job.Child; if (usedNodes[n]) throw new InvalidDataException("Cyclic/shared BSP node"); usedNodes[n] = true;
                    Node node = Nodes[n]; Point a = new Point(node.X,node.Y), b = new Point(node.X + node.DX, node.Y + node.DY);
                    // Left is pushed first so the right child is popped and handled first; each
                    // child gets the parent region clipped to its own side.
                    stack.Push(new Work { Child = node.Left, Depth=job.Depth+1, Polygon = Clip(job.Polygon,a,b,false) });
                    stack.Push(new Work { Child = node.Right, Depth=job.Depth+1, Polygon = Clip(job.Polygon,a,b,true) });
                }
                else
                {
                    int leaf = job.Child & 0x7fff; if (usedLeaves[leaf]) throw new InvalidDataException("Repeated BSP leaf"); usedLeaves[leaf] = true;
                    Subsector sub = Subsectors[leaf]; int sector = -1;
                    for (int i = sub.First; i < sub.First + sub.Count; i++)
                    {
                        // Direction 0 takes the line's right side and traverses A to B, while 1
                        // takes the left side and traverses B to A, so in both cases the subsector
                        // lies to the right of the traversal. A missing side (0xffff) fails the
                        // Index check.
                        Seg seg = Segs[i]; Line line = Lines[seg.Line]; int side = seg.Direction == 0 ? line.Right : line.Left;
                        Index(side, Sides.Length, "subsector side");
                        // The cell's sector comes from the first seg; a different sector on a
                        // later seg adds a single warning for the whole map.
                        if (sector < 0) sector = Sides[side].Sector;
                        else if (sector != Sides[side].Sector && Warnings.Count == 0) Warnings.Add("Нестандартные BSP-секторы: контрольные эффекты карты могут отличаться");
                        // The clip uses the whole linedef, keeping the right side of the traversal
                        // direction.
                        job.Polygon = Clip(job.Polygon, Vertices[seg.Direction == 0 ? line.A : line.B], Vertices[seg.Direction == 0 ? line.B : line.A], true);
                    }
                    Clean(job.Polygon);
                    // Regions clipped down to fewer than three points or an area under 0.000001
                    // are dropped, and their leaf gets no Cell.
                    if (job.Polygon.Count >= 3 && Area(job.Polygon) > 0.000001) Cells.Add(new Cell { Sector = sector, Subsector = leaf, Polygon = job.Polygon });
                }
            }
            if (Cells.Count == 0) throw new InvalidDataException("Map has no floor cells");
        }

        /// <summary>
        /// Positive when p lies left of the directed line a→b with y pointing up, negative on the
        /// right, and zero on the line: a=(0,0), b=(1,0), p=(0,1) gives 1.
        /// </summary>
        public static double Cross(Point a, Point b, Point p) { return (b.X - a.X)*(p.Y - a.Y) - (b.Y - a.Y)*(p.X - a.X); }
        /// <summary>
        /// One Sutherland–Hodgman pass that keeps the half-plane on the requested side; right=false
        /// flips the sign, and points within 1e-6 of the line count as kept.
        /// </summary>
        private static List<Point> Clip(List<Point> input, Point a, Point b, bool right)
        {
            List<Point> output = new List<Point>(); if (input.Count == 0) return output;
            Point prev = input[input.Count - 1]; double prevSide = Cross(a,b,prev) * (right?1:-1);
            foreach (Point p in input)
            {
                double side = Cross(a,b,p) * (right?1:-1); bool now = side <= 1e-6, prevNow = prevSide <= 1e-6;
                // When an edge crosses the line, t places the crossing point: prevSide 2 and side
                // -2 give t = 0.5, the midpoint.
                if (now != prevNow) { double t = prevSide / (prevSide-side); output.Add(new Point(prev.X + (p.X-prev.X)*t, prev.Y + (p.Y-prev.Y)*t)); }
                if (now) output.Add(p);
                prev = p; prevSide = side;
            }
            return output;
        }
        /// <summary>
        /// Walks backward with wraparound, removing any point whose |dx| plus |dy| to the next
        /// point is under 0.00001, and stops once one point is left.
        /// </summary>
        private static void Clean(List<Point> polygon) {
            for (int i = polygon.Count-1; i >= 0 && polygon.Count>1; i--) {
                Point a = polygon[i], b = polygon[(i+1)%polygon.Count];
                if (Math.Abs(a.X-b.X) + Math.Abs(a.Y-b.Y) < 0.00001) polygon.RemoveAt(i);
            }
        }
        /// <summary>
        /// Unsigned shoelace formula: the unit square (0,0),(0,1),(1,1),(1,0) sums to -2 and gives
        /// an area of 1.
        /// </summary>
        public static double Area(List<Point> polygon) {
            double sum = 0;
            for (int i=0; i<polygon.Count; i++) { Point a=polygon[i], b=polygon[(i+1)%polygon.Count]; sum += a.X*b.Y - b.X*a.Y; }
            return Math.Abs(sum) * 0.5;
        }
        /// <summary>
        /// Cells keep the clockwise winding of the starting box, so a point is inside a cell when
        /// it lies right of, or within 0.001 of, every edge; the first matching cell decides.
        /// </summary>
        public bool Contains(double x, double y) {
            if (x < MinX || x > MaxX || y < MinY || y > MaxY) return false;
            Point p = new Point(x,y);
            foreach (Cell cell in Cells) {
                bool inside = true;
                for (int i=0;i<cell.Polygon.Count;i++) if (Cross(cell.Polygon[i], cell.Polygon[(i+1)%cell.Polygon.Count], p) > 0.001) { inside=false; break; }
                if (inside) return true;
            }
            return false;
        }
        public int SectorAt(double x, double y) {
            // With no nodes there is only subsector 0, so its first seg decides the sector.
            if (Nodes.Length == 0) { Seg seg0 = Segs[Subsectors[0].First]; Line line0=Lines[seg0.Line]; return Sides[seg0.Direction==0?line0.Right:line0.Left].Sector; }
            int child = Nodes.Length - 1, guard = 0; Point p = new Point(x,y);
            while ((child & 0x8000) == 0) {
                // Each step goes one level down, so more steps than there are nodes can only mean
                // a loop.
                if (++guard > Nodes.Length) throw new InvalidDataException("Cyclic BSP");
                Node n = Nodes[child]; Point a = new Point(n.X,n.Y), b = new Point(n.X+n.DX,n.Y+n.DY);
                // Points on the partition go right, matching Clip, which also keeps them on the
                // right side.
                child = Cross(a,b,p) <= 0 ? n.Right : n.Left;
            }
            // Any leaf reached here was visited by BuildCells from the same root, where its sides
            // were checked; the sector comes from the leaf's first seg.
            Seg seg = Segs[Subsectors[child & 0x7fff].First]; Line line = Lines[seg.Line];
            return Sides[seg.Direction==0?line.Right:line.Left].Sector;
        }
        /// <summary>
        /// Returns the floor height of the sector SectorAt picks; a point outside the map still
        /// gets whichever leaf the tree leads to.
        /// </summary>
        public double MapFloorAt(double x, double y) { return Sectors[SectorAt(x,y)].Floor; }
    }
}
