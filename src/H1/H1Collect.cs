/*
 * Reads a Revit model in bulk and adds up the envelope's walls, floors, roof and openings into one
 * H1Totals, then turns those totals into a JSON payload. Run sets the order: it collects and
 * classifies rooms, groups their heights into storeys, and indexes floors, walls and ceilings.
 * Then, for each heated room, it walks the boundary and samples the floor and roof, then
 * classifies windows and doors, and last counts wall joints. The indexes, the room map, the storey
 * groups and the wall-type cache are shared fields, and each must be filled before the steps that
 * read it. TempRooms is separate: it places rooms on levels that have doors and names them from
 * text notes in plan views.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace EZTable.H1;

/// <summary>
/// Everything the H1 export needs from the open model, read in bulk: one
/// category sweep per thing it needs.
/// </summary>
internal sealed class H1Collect
{
    // Revit's internal lengths are feet.
    const double FT = 0.3048;
    /// <summary>
    /// M is the number of feet in a metre, so a length written as metres times M is in Revit feet;
    /// STEP, 0.3 m, is about 0.984 ft, and STOREY is about 4.92 ft.
    /// </summary>
    const double M = 1 / FT;
    const double STEP = .3 * M;
    const double STOREY = 1.5 * M;     // a floor less than this above another is not a storey
    readonly Document doc;
    /// <summary>
    /// Collects every quantity and warning; Run hands it back.
    /// </summary>
    readonly H1Totals totals = new();
    /// <summary>
    /// Rooms by element id value, filled in Run before any kind lookup, so a room met again at a
    /// point keeps the kind Info gave it, including Existing from its level.
    /// </summary>
    readonly Dictionary<long, RoomInfo> byId = new();
    /// <summary>
    /// Name and WallInfo per wall type id, worked out once per type; Openings reads type names from
    /// here.
    /// </summary>
    readonly Dictionary<long, (string Name, WallInfo Info)> wcache = new();
    /// <summary>
    /// Floor bounding boxes with their type names, filled by IndexFloors and read by RoomFloor.
    /// </summary>
    List<(BoundingBoxXYZ Box, string Type)> floors;
    /// <summary>
    /// Each wall with its location curve, half width, and bottom and top in feet; filled by
    /// IndexWalls and read by WallBehind and WallJoints.
    /// </summary>
    List<(Wall Wall, Curve Ft, double Hw, double Z0, double Z1)> walls;
    List<BoundingBoxXYZ> ceils;
    List<double> tps;
    /// <summary>
    /// Storey groups in ascending height, empty until Run sets them; Above, Below and
    /// GroundIsTimber read them.
    /// </summary>
    List<List<double>> groups = [];

    /// <summary>
    /// Private: only Run builds an instance.
    /// </summary>
    H1Collect(Document doc) => this.doc = doc;

    /// <summary>
    /// Gives an empty string for null or when reading Name throws, so callers can test Length or
    /// match a pattern without null checks.
    /// </summary>
    static string NameOf(Element? el)
    {
        if (el is null) return "";
        try { return el.Name ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Gives an empty string when the element or parameter is missing, has no value, is not a
    /// string, or the read throws.
    /// </summary>
    static string Str(Element? el, BuiltInParameter bip)
    {
        try
        {
            var p = el?.get_Parameter(bip);
            return p != null && p.HasValue && p.StorageType == StorageType.String ? (p.AsString() ?? "") : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Returns the value in Revit internal units; 0 stands for every failure, so a true zero cannot
    /// be told apart from a missing value.
    /// </summary>
    static double Dbl(Element? el, BuiltInParameter bip)
    {
        try
        {
            var p = el?.get_Parameter(bip);
            return p != null && p.HasValue && p.StorageType == StorageType.Double ? p.AsDouble() : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Gives InvalidElementId on every failure, which doc.GetElement callers then turn into null.
    /// </summary>
    static ElementId Eid(Element? el, BuiltInParameter bip)
    {
        try
        {
            var p = el?.get_Parameter(bip);
            return p != null && p.HasValue && p.StorageType == StorageType.ElementId ? p.AsElementId() : ElementId.InvalidElementId;
        }
        catch { return ElementId.InvalidElementId; }
    }

    /// <summary>
    /// Tries the names in order, and the first one with a double value wins; for example "Width" is
    /// read before "Rough Width". Returns 0 when none match.
    /// </summary>
    static double Named(Element? el, params string[] names)
    {
        if (el is null) return 0;
        foreach (var nm in names)
        {
            try
            {
                var p = el.LookupParameter(nm);
                if (p != null && p.HasValue && p.StorageType == StorageType.Double) return p.AsDouble();
            }
            catch { }
        }
        return 0;
    }

    /// <summary>The last phase in the project browser order.</summary>
    static Phase? LastPhase(Document doc)
    {
        // Null when the project has no phases; callers then use the overloads that take no phase.
        Phase? p = null;
        foreach (Phase x in doc.Phases) p = x;
        return p;
    }

    /// <summary>
    /// The first strictly positive value, or 0 when there is none; First(0, 2.5, 3) gives 2.5, and
    /// negatives are skipped too.
    /// </summary>
    static double First(params double[] xs) => xs.FirstOrDefault(x => x > 0);

    /// <summary>
    /// A snapshot of one room: Z in feet, Area in square metres.
    /// </summary>
    sealed class RoomInfo
    {
        public Room Room;
        public string Name, Number, Kind, Level;
        public double Z, Area;
        public long Id;
    }

    /// <summary>
    /// A room on a level whose name matches ExistingLevel is Existing whatever its name; otherwise
    /// its kind comes from its name. Z adds the room's lower offset to the level elevation.
    /// </summary>
    static RoomInfo Info(Room room)
    {
        var lv = room.Level;
        var name = Str(room, BuiltInParameter.ROOM_NAME);
        var level = NameOf(lv);
        return new RoomInfo
        {
            Room = room,
            Name = name,
            Number = Str(room, BuiltInParameter.ROOM_NUMBER),
            Kind = H1Model.ExistingLevel.IsMatch(level) ? H1Model.Existing : H1Model.RoomKind(name),
            Level = level,
            Z = (lv?.Elevation ?? 0) + Dbl(room, BuiltInParameter.ROOM_LOWER_OFFSET),
            Area = room.Area * FT * FT,
            Id = room.Id.Value,
        };
    }

    /// <summary>
    /// Placed, enclosed rooms, out of the open project.
    /// </summary>
    static (List<RoomInfo> Rooms, int NotPlaced) RoomsOf(Document doc)
    {
        // A room with no location or zero area counts as unplaced; a room whose check throws is
        // dropped without being counted.
        var all = new List<RoomInfo>();
        int unplaced = 0;
        foreach (Element e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
        {
            if (e is not Room r) continue;
            try { if (r.Location == null || r.Area <= 0) { unplaced++; continue; } } catch { continue; }
            all.Add(Info(r));
        }
        return (all, unplaced);
    }

    /// <summary>
    /// Occupied heights, each grouped with the one before it when the two are
    /// within a storey of each other.
    /// </summary>
    static List<List<double>> Storeys(IEnumerable<RoomInfo> rooms)
    {
        var groups = new List<List<double>>();
        // Heights are rounded to three decimals of a foot and deduplicated, so rooms on the same
        // level make one entry.
        foreach (var z in rooms.Select(r => Math.Round(r.Z, 3)).Distinct().OrderBy(z => z))
        {
            // Each height is compared with the first of the current group, so a group spans less
            // than STOREY from its lowest; with 0, 1, 3 and 5.5 ft, the first three group and 5.5
            // starts a new one.
            if (groups.Count > 0 && z - groups[^1][0] < STOREY) groups[^1].Add(z);
            else groups.Add([z]);
        }
        return groups;
    }

    /// <summary>
    /// Groups ascend, so the first group at least a storey above z is the nearest; the 1e-6 lets a
    /// gap of exactly STOREY count. Null when there is none.
    /// </summary>
    double? Above(double z)
    {
        foreach (var g in groups)
            if (g[0] > z + STOREY - 1e-6) return g.Min();
        return null;
    }

    double? Below(double z)
    {
        double? b = null;
        // The last match is the nearest group at least a storey below, and its highest height is
        // returned.
        foreach (var g in groups)
            if (g.Max() < z - STOREY + 1e-6) b = g.Max();
        return b;
    }

    /// <summary>
    /// The room the point sits in, as one of the world's kinds; null when there is
    /// none.
    /// </summary>
    string? RoomKindAt(XYZ p)
    {
        Room? r = null;
        try { r = doc.GetRoomAtPoint(p); } catch { }
        // A room known in byId keeps its stored kind; any other room found is classified by its
        // name. A failed lookup counts as no room.
        return r == null
            ? null
            : byId.TryGetValue(r.Id.Value, out var i) ? i.Kind : H1Model.RoomKind(Str(r, BuiltInParameter.ROOM_NAME));
    }

    string KindAt(XYZ p) => RoomKindAt(p) ?? H1Model.Outside;

    /// <summary>
    /// The room kind found just across a wall from the room: three depths out and
    /// three heights up; a heated room wins, then a garage.
    /// </summary>
    string KindAcross(XYZ mid, XYZ n, double width, double z0)
    {
        // Probes go against n, which BoundaryWalls points into the room, so they land across the
        // wall: at the wall width plus 0.15, 0.5 and 1.0 m.
        foreach (var off in new[] { 0.15, 0.5, 1.0 })
        {
            var depth = width + off * M;
            // At each depth three heights are tried, 0.5, 1.2 and 2.0 m above z0; the nearest
            // depth that hits any room decides.
            var kinds = new[] { .5, 1.2, 2.0 }
                .Select(dz => RoomKindAt(new XYZ(mid.X - n.X * depth, mid.Y - n.Y * depth, z0 + dz * M)))
                .Where(k => k != null).Select(k => k!).ToList();
            if (kinds.Count > 0)
            {
                // Among that depth's hits a warm kind wins, then a garage, then the first kind
                // found.
                foreach (var k in kinds) if (H1Model.Warm(k)) return k;
                return kinds.Contains(H1Model.Garage) ? H1Model.Garage : kinds[0];
            }
        }
        return H1Model.Outside;
    }

    void IndexFloors()
    {
        // Keeps every floor instance with a bounding box; an element that throws is skipped.
        floors = [];
        foreach (Element e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType())
        {
            try
            {
                var box = e.get_BoundingBox(null);
                if (box != null) floors.Add((box, NameOf(doc.GetElement(e.GetTypeId()))));
            }
            catch { }
        }
    }

    /// <summary>
    /// What lies under a room, from the floor types whose tops are near its level
    /// and whose extents overlap it.
    /// </summary>
    string? RoomFloor(RoomInfo ri)
    {
        var b = ri.Room.get_BoundingBox(null);
        if (b == null) return null;
        var names = new List<string>();
        foreach (var (box, name) in floors)
        {
            // The floor's top must lie between 0.4 m below and 0.15 m above the room's level.
            if (box.Max.Z < ri.Z - .4 * M || box.Max.Z > ri.Z + .15 * M) continue;
            // Overlap is tested on bounding boxes in plan only, so a floor beside an L-shaped room
            // can still count.
            if (box.Max.X < b.Min.X || box.Min.X > b.Max.X || box.Max.Y < b.Min.Y || box.Min.Y > b.Max.Y) continue;
            names.Add(name);
        }
        // The matching type names decide through H1Model.FloorKind.
        return H1Model.FloorKind(names);
    }

    /// <summary>
    /// What a wall type is: curtain or not, width, function, its layers, the
    /// structural core and the exterior finish.
    /// </summary>
    WallInfo WallInfoOf(WallType wtype)
    {
        // Each property is read in its own try, so one failure leaves that field at its default
        // and the rest still fill.
        var info = new WallInfo();
        try { info.Curtain = wtype.Kind == WallKind.Curtain; } catch { }
        try { info.WidthMm = (int)Math.Round(wtype.Width * FT * 1000); } catch { }
        try { info.Function = wtype.Function.ToString().ToLowerInvariant(); } catch { }
        CompoundStructure? cs = null;
        try { cs = wtype.GetCompoundStructure(); } catch { }
        if (cs != null)
        {
            double core = 0;
            // Each layer is written as "function material mm". The core is the thickest Structure
            // layer, and the exterior finish is the first Finish1 or Finish2 layer, in layer
            // order, that has a material name.
            foreach (var layer in cs.GetLayers())
            {
                var fn = layer.Function.ToString();
                var mat = NameOf(layer.MaterialId != ElementId.InvalidElementId ? doc.GetElement(layer.MaterialId) : null);
                var mm = layer.Width * FT * 1000;
                info.Layers.Add($"{fn} {mat} {Math.Round(mm)} mm");
                if (fn == "Structure" && mm > core) core = mm;
                if (info.ExteriorFinish == null && (fn == "Finish1" || fn == "Finish2") && mat.Length > 0) info.ExteriorFinish = mat;
            }
            // A type with no Structure layer keeps CoreMm and FramingMm unset; a 90 mm core gives
            // CoreMm 90 and FramingMm from H1Model.FramingMm(90).
            if (core > 0)
            {
                info.CoreMm = (int)Math.Round(core);
                info.FramingMm = H1Model.FramingMm(core);
            }
        }
        return info;
    }

    /// <summary>
    /// A wall's bottom and top in feet, from its constraints, and whether its top
    /// is attached.
    /// </summary>
    (double Bottom, double Top, bool Roof) WallTopBottom(Wall wall)
    {
        // Bottom is the base level's elevation plus the base offset, or the offset alone when
        // there is no base level.
        var b = doc.GetElement(Eid(wall, BuiltInParameter.WALL_BASE_CONSTRAINT)) as Level;
        var bottom = (b?.Elevation ?? 0) + Dbl(wall, BuiltInParameter.WALL_BASE_OFFSET);
        var t = Eid(wall, BuiltInParameter.WALL_HEIGHT_TYPE);
        var tl = t != ElementId.InvalidElementId ? doc.GetElement(t) as Level : null;
        // With a top level the top is that level plus the top offset; otherwise it is bottom plus
        // the unconnected height. A base at 10 ft with 8 ft unconnected gives 10 to 18 ft.
        var top = tl != null ? tl.Elevation + Dbl(wall, BuiltInParameter.WALL_TOP_OFFSET) : bottom + Dbl(wall, BuiltInParameter.WALL_USER_HEIGHT_PARAM);
        var roof = false;
        // The roof flag is true when WALL_TOP_IS_ATTACHED reads nonzero.
        try { var a = wall.get_Parameter(BuiltInParameter.WALL_TOP_IS_ATTACHED); roof = a != null && a.HasValue && a.AsInteger() != 0; } catch { }
        return (bottom, top, roof);
    }

    /// <summary>
    /// For each frame, the ends that meet another wall and the tees where another
    /// wall meets it part way: walls that are not nearly parallel, share the storey,
    /// and come within their half widths of each other.
    /// </summary>
    void WallJoints()
    {
        // The plan direction from start to end point; for an arc this is its chord. Null when the
        // two ends coincide in plan.
        XYZ? Unit(Curve ft)
        {
            var a = ft.GetEndPoint(0); var b = ft.GetEndPoint(1);
            var u = new XYZ(b.X - a.X, b.Y - a.Y, 0);
            return u.GetLength() > 1e-6 ? u.Normalize() : null;
        }
        // Keyed by wall id, so each frame can find its own curve, half width and heights.
        var wallsById = walls.ToDictionary(w => w.Wall.Id.Value, w => w);
        foreach (var f in totals.Frames.Values)
        {
            // A frame with no indexed wall keeps its Ends and Tees as they were.
            if (!wallsById.TryGetValue(f.Id, out var me)) continue;
            var (wl, ft, hw, z0, z1) = me;
            XYZ a, b, n;
            try { a = ft.GetEndPoint(0); b = ft.GetEndPoint(1); n = Unit(ft)!; }
            catch { continue; }
            if (n == null) continue;
            var ends = new[] { false, false };
            var tees = new List<XYZ>();
            foreach (var (other, oc, ohw, o0, o1) in walls)
            {
                // Another wall is considered only when its height range overlaps this one by at
                // least a STEP at both ends.
                if (other.Id == wl.Id || o1 < z0 + STEP || o0 > z1 - STEP) continue;
                XYZ oa, ob, m;
                try { oa = oc.GetEndPoint(0); ob = oc.GetEndPoint(1); m = Unit(oc)!; }
                catch { continue; }
                // A dot product above 0.87 means less than about 30 degrees from parallel, and
                // such walls are skipped.
                if (m == null || Math.Abs(n.DotProduct(m)) > .87) continue;
                var cands = new[] { a, b };
                // An end counts as meeting when it projects onto the other wall within both half
                // widths plus 5 cm; once set, an end is not tested again.
                for (var i = 0; i < 2; i++) if (!ends[i])
                    {
                        IntersectionResult? ir = null;
                        try { ir = oc.Project(new XYZ(cands[i].X, cands[i].Y, oa.Z)); } catch { }
                        if (ir != null && ir.Distance <= ohw + hw + .05 * M) ends[i] = true;
                    }
                // A tee is the other wall's end landing on this curve within the same reach.
                foreach (var e in new[] { oa, ob })
                {
                    IntersectionResult? ir = null;
                    try { ir = ft.Project(new XYZ(e.X, e.Y, a.Z)); } catch { }
                    if (ir == null || ir.Distance > hw + ohw + .05 * M) continue;
                    var p = ir.XYZPoint;
                    // A meeting at this wall's own end is a corner, not a tee, and
                    // one already counted is not counted twice.
                    if (p.DistanceTo(a) <= STEP || p.DistanceTo(b) <= STEP || tees.Any(x => p.DistanceTo(x) <= .2 * M)) continue;
                    // The break stops after the first tee, so one other wall adds at most one tee.
                    tees.Add(p); break;
                }
            }
            // Ends is 0, 1 or 2.
            f.Ends = ends.Count(h => h);
            f.Tees = tees.Count;
        }
    }

    const double SILL = 1.2;

    /// <summary>The wall that stands on this floor: the wall itself when its base is
    /// within a step of the floor, failing that a wall behind it that is. Null when
    /// the wall's base is a top-plate level.</summary>
    Wall? FloorWall(Wall el, XYZ mid, XYZ n, double z)
    {
        // A wall based within a step of the room's level stands on this floor.
        if (WallTopBottom(el).Bottom <= z + STEP) return el;
        // Otherwise it probes across the wall at half its width, at its face, at its full width
        // and at full width plus 0.1 m. The probes sit at sill height, and the first wall behind
        // that is based within a step of the floor is returned.
        var d = el.Width;
        foreach (var off in new[] { d / 2, 0, d, d + .1 * M })
        {
            var ow = WallBehind(el, new XYZ(mid.X - n.X * off, mid.Y - n.Y * off, 0), z + SILL * M);
            if (ow != null && WallTopBottom(ow).Bottom <= z + STEP) return ow;
        }
        // When no wall behind qualifies, a wall based on a level named like a top plate is dropped
        // (null), and any other wall stands as it is.
        var host = doc.GetElement(Eid(el, BuiltInParameter.WALL_BASE_CONSTRAINT));
        return TopPlate.IsMatch(NameOf(host)) ? null : el;
    }

    // ------------------------------------------------------------------
    // The envelope boundary: one boundary walk per room.
    // ------------------------------------------------------------------

    void IndexWalls()
    {
        // Takes every Wall with a location curve, curtain walls included; a wall that throws is
        // left out.
        walls = [];
        foreach (var w in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
        {
            try
            {
                if (w.Location is not LocationCurve lc) continue;
                var (bottom, top, _) = WallTopBottom(w);
                var ft = lc.Curve;
                // Holds half the width, so reach tests add the two halves of the walls being
                // compared.
                walls.Add((w, ft, w.Width / 2, bottom, top));
            }
            catch { }
        }
    }

    /// <summary>
    /// Returns the first indexed wall, in collector order, other than el whose height range covers
    /// z within 0.1 m and whose curve passes within its half width plus 3 cm of p.
    /// </summary>
    Wall? WallBehind(Wall el, XYZ p, double z)
    {
        foreach (var (wl, ft, whw, z0, z1) in walls)
        {
            if (wl.Id == el.Id || z < z0 - .1 * M || z > z1 + .1 * M) continue;
            IntersectionResult? ir = null;
            // Projects at the curve's own start Z, so for a level curve only the plan distance
            // counts.
            try { ir = ft.Project(new XYZ(p.X, p.Y, ft.GetEndPoint(0).Z)); } catch { }
            if (ir != null && ir.Distance <= whw + .03 * M) return wl;
        }
        return null;
    }

    /// <summary>Ceiling extents, and the heights of levels named as top plates.</summary>
    void IndexCeilings()
    {
        // ceils gets ceiling bounding boxes; tps gets, in ascending order, the elevations of
        // levels whose names match TopPlate.
        ceils = [];
        foreach (Element e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Ceilings).WhereElementIsNotElementType())
        {
            try
            {
                var box = e.get_BoundingBox(null);
                if (box != null) ceils.Add(box);
            }
            catch { }
        }
        tps = [.. (from l in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                   where TopPlate.IsMatch(NameOf(l)) select l.Elevation).OrderBy(z => z)];
    }

    /// <summary>
    /// Looks for a ceiling whose plan box holds the room's location point and whose underside lies
    /// 1.8 to 6 m above the room. The lowest such underside wins.
    /// </summary>
    double? RoomCeiling(RoomInfo ri, out bool raked)
    {
        raked = false;
        XYZ? p = null;
        try { p = (ri.Room.Location as LocationPoint)?.Point; } catch { }
        // In feet: 1.8 m is about 5.91 ft and 6 m about 19.69 ft above the room level.
        var lo = ri.Z + 1.8 * M;
        var hi = ri.Z + 6 * M;
        double? ceil = null;
        // A room without a location point matches no ceiling and goes straight to the top-plate
        // fallback.
        if (p != null)
            foreach (var b in ceils)
                if (b.Min.X <= p.X && p.X <= b.Max.X && b.Min.Y <= p.Y && p.Y <= b.Max.Y
                    && lo <= b.Min.Z && b.Min.Z <= hi && (ceil == null || b.Min.Z < ceil))
                {
                    ceil = b.Min.Z;
                    // raked reflects the ceiling finally chosen: its box is more than a STEP tall.
                    raked = b.Max.Z - b.Min.Z > STEP;
                }
        // With no ceiling it falls back to the lowest top-plate level in the same band. The result
        // is null when neither exists.
        if (ceil == null)
            foreach (var z in tps)
                if (lo <= z && z <= hi) { ceil = z; break; }
        return ceil;
    }

    /// <param name="onSlab">A room on a ground slab: its envelope walls add to the
    /// slab perimeter.</param>
    void BoundaryWalls(RoomInfo ri, bool onSlab, double? ceil)
    {
        // Segments follow the finish faces, so a segment's midpoint sits on the wall's room-side
        // face.
        var opts = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
        // The storey above, used to cap wall height under a heated room overhead.
        var above = Above(ri.Z);
        IList<IList<BoundarySegment>>? loops = null;
        try { loops = ri.Room.GetBoundarySegments(opts); } catch { }
        // A room without boundary loops is warned about, and nothing is counted for it.
        if (loops == null || loops.Count == 0)
        {
            totals.Warn($"Room {ri.Number} {ri.Name} has no boundary — it is not counted.");
            return;
        }
        // Half a metre above the room level keeps the in-room test clear of the floor.
        var zm = ri.Z + .5 * M;
        foreach (var loop in loops)
            foreach (var seg in loop)
            {
                var curve = seg.GetCurve();
                var len = curve.Length;
                // Segments shorter than 2 cm are skipped.
                if (len * FT < .02) continue;
                var el = doc.GetElement(seg.ElementId);
                var mid = curve.Evaluate(.5, true);
                // The normal is the tangent turned 90 degrees in plan. If a point 0.5 ft along it
                // is not in the room, it is flipped, so n always points into the room.
                var deriv = curve.ComputeDerivatives(.5, true).BasisX.Normalize();
                var n = new XYZ(-deriv.Y, deriv.X, 0);
                var pt = new XYZ(mid.X + n.X * .5, mid.Y + n.Y * .5, zm);
                if (!ri.Room.IsPointInRoom(pt)) n = new XYZ(-n.X, -n.Y, 0);
                // A segment bounded by something other than a wall, with no warm room across it,
                // adds its length in metres to UnassignedM; no wall is counted there.
                if (el is not Wall wall) { if (!H1Model.Warm(KindAcross(mid, n, 0, ri.Z))) totals.UnassignedM += len * FT; continue; }
                // FloorWall may swap in the wall that stands on this floor, or drop the segment.
                if (FloorWall(wall, mid, n, ri.Z) is not Wall host) continue;
                wall = host;
                var wtype = wall.WallType;
                // A zero-width type falls back to STEP for the depth of the probes across it.
                var width = wtype.Width > 0 ? wtype.Width : STEP;
                var k = KindAcross(mid, n, width, ri.Z);
                // A warm room across makes this an inside partition, so it is not counted.
                if (H1Model.Warm(k)) continue;
                if (!wcache.ContainsKey(wtype.Id.Value)) wcache[wtype.Id.Value] = (NameOf(wtype), WallInfoOf(wtype));
                Wall? behind = null;
                double ef = 0;
                // When the face wall's type has no exterior finish, probes go out at its width
                // plus 3, 8, 15 and 30 cm for a second wall behind it.
                if (wcache[wtype.Id.Value].Info.ExteriorFinish == null)
                    foreach (var off in new[] { .03, .08, .15, .3 })
                    {
                        var depth = width + off * M;
                        behind = WallBehind(wall, new XYZ(mid.X - n.X * depth, mid.Y - n.Y * depth, 0), ri.Z + SILL * M);
                        // ef is the gap beyond the first 3 cm; a hit at 0.15 gives 0.12 m, in
                        // feet.
                        if (behind != null) { ef = Math.Max(0, off - .03) * M; break; }
                    }
                int? framing = null;
                if (behind != null)
                {
                    // The space across is checked again beyond both walls and the gap. If it is
                    // warm, the pair is interior.
                    k = KindAcross(mid, n, width + ef + behind.Width, ri.Z);
                    if (H1Model.Warm(k)) continue;
                    // framing keeps the face wall's framing, or its width in mm, while the counted
                    // type becomes that of the wall behind.
                    framing = wcache[wtype.Id.Value].Info.FramingMm ?? (int)Math.Round(width * FT * 1000);
                    wtype = behind.WallType;
                }
                if (!wcache.TryGetValue(wtype.Id.Value, out var wc)) wcache[wtype.Id.Value] = wc = (NameOf(wtype), WallInfoOf(wtype));
                var (name, info) = wc;
                // Any kind that is not a garage is counted as outside.
                var adjoins = k == H1Model.Garage ? H1Model.Garage : H1Model.Outside;
                var (bottom, top, roof) = WallTopBottom(wall);
                // A wall whose bottom is more than 1.8 m above the room level is not counted.
                if (bottom > ri.Z + 1.8 * M) continue;
                // Height runs from the higher of the wall bottom and the room level to the lowest
                // cap.
                var bot = Math.Max(bottom, ri.Z);
                var cap = top;
                // A heated room one metre into the storey above, just inside this edge, caps the
                // wall at that storey. Otherwise the ceiling caps it, and failing both the wall's
                // own top does.
                var upstairs = above != null ? KindAt(new XYZ(mid.X + n.X * .5, mid.Y + n.Y * .5, above.Value + M)) : null;
                if (upstairs == H1Model.Heated) cap = Math.Min(top, above!.Value);
                else if (ceil != null) cap = Math.Min(top, ceil.Value);
                // For example, a room at 0, a wall from 0 to 10 ft and a heated storey at 9 ft
                // give 9 × 0.3048 = 2.743 m.
                var h = Math.Max(0.0, cap - bot) * FT;
                if (h <= 0) continue;
                if (roof && ceil == null) totals.Warn("Some walls are attached to a roof: counted to their own top constraint, not up the gable. Under a raked or skillion ceiling the wall above the plate is inside the envelope — add it.");
                // Every counted segment, curtain or not, adds its length in metres to the slab
                // perimeter when the room is on a slab.
                if (onSlab) totals.SlabPerimeter += len * FT;
                // A curtain wall is recorded as glazing, with segment length times height as its
                // area, and not as a wall.
                if (info.Curtain)
                {
                    totals.Opening(new OpeningRec
                    {
                        Id = wall.Id.Value, Name = "Curtain wall · " + name,
                        Kind = "glazing", Category = "curtain wall", Family = "Curtain wall",
                        Type = name, Level = ri.Level,
                        WidthMm = (int)Math.Round(len * FT * 1000), HeightMm = (int)Math.Round(h * 1000),
                        Area = len * FT * h,
                        InEnvelope = true, Adjoins = adjoins, Room = ri.Name,
                    });
                    continue;
                }
                // Length in metres and height in metres; the name is that of the type counted,
                // which may be the wall behind.
                totals.Wall(name, adjoins, ri.Level, len * FT, h, info, framing);
                // The frame is recorded under the wall found behind the lining, when there is one,
                // so joint counting uses the framed wall.
                totals.Frame((behind ?? wall).Id.Value, name, adjoins, len * FT, h, upstairs == H1Model.Heated);
            }
    }

    /// <summary>
    /// Samples the room's bounding box on a STEP grid at cell centres, keeps the points inside the
    /// room, and classifies what lies below and above each one.
    /// </summary>
    void FloorsAndRoof(RoomInfo ri, bool timberGround, string? fk)
    {
        var b = ri.Room.get_BoundingBox(null);
        if (b == null) return;
        var above = Above(ri.Z);
        var below = Below(ri.Z);
        var zm = ri.Z + .5 * M;
        // A 3 m by 2 m box gives ceil(9.84/0.984) by ceil(6.56/0.984) = 10 by 7 cells.
        int nx = (int)Math.Ceiling((b.Max.X - b.Min.X) / STEP), ny = (int)Math.Ceiling((b.Max.Y - b.Min.Y) / STEP);
        int inRoom = 0, slab = 0, sus = 0, garage = 0, outside = 0, roof = 0;
        for (int ix = 0; ix < nx; ix++)
        {
            var x = b.Min.X + (ix + .5) * STEP;
            for (int iy = 0; iy < ny; iy++)
            {
                var y = b.Min.Y + (iy + .5) * STEP;
                // The test height is 0.5 m above the floor, the same height BoundaryWalls uses.
                if (!ri.Room.IsPointInRoom(new XYZ(x, y, zm))) continue;
                inRoom++;
                // The kind one metre into the storey below, or null when there is no storey below.
                var under = below == null ? null : RoomKindAt(new XYZ(x, y, below.Value + M));
                // Ground floor means no room under the point, and either no storey below or a slab
                // floor. It counts as suspended when the floor reads timber, or is unknown and the
                // ground is timber; otherwise it counts as slab.
                if (under == H1Model.Garage) garage++;
                else if (under == null && (below == null || fk == "slab"))
                {
                    // A point over a heated room adds nothing to any floor total.
                    if (fk == "timber" || fk == null && timberGround) sus++; else slab++;
                }
                else if (under == null || !H1Model.Warm(under)) outside++;
                // Roof wherever no heated room lies a storey above.
                if (above == null || KindAt(new XYZ(x, y, above.Value + M)) != H1Model.Heated) roof++;
            }
        }
        // A room with no sample inside adds nothing, which also avoids dividing by zero.
        if (inRoom == 0) return;
        // Each point stands for an equal share of the room's area; 10 m² over 100 points gives 0.1
        // m² each.
        var a = ri.Area / inRoom;
        totals.SlabArea += slab * a;
        totals.SuspendedGround += sus * a;
        totals.OverGarage += garage * a;
        totals.OverOutside += outside * a;
        totals.Roof += roof * a;
    }

    /// <summary>
    /// The ground floor system by the floor types at the lowest storey: timber
    /// when strictly more of them read as timber than as slab.
    /// </summary>
    bool GroundIsTimber()
    {
        // With no storeys the ground is taken as slab.
        if (groups.Count == 0) return false;
        // Floors whose tops lie up to 0.5 m above the lowest storey's highest level count as
        // ground floors.
        var floorTop = groups[0].Max() + .5 * M;
        int sl = 0, sus = 0;
        foreach (Element e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType())
        {
            string t;
            try
            {
                var box = e.get_BoundingBox(null);
                // Unlike RoomFloor this runs its own collector, so it does not depend on
                // IndexFloors having run.
                if (box == null || box.Max.Z > floorTop) continue;
                t = NameOf(doc.GetElement(e.GetTypeId())).ToLowerInvariant();
            }
            catch { continue; }
            // Lower-cased type names are recorded once each in GroundTypes.
            if (t.Length > 0 && !totals.GroundTypes.Contains(t)) totals.GroundTypes.Add(t);
            // Timber-like is tested first, so a name matching both lists counts as timber.
            if (H1Model.TimberLike.Any(t.Contains)) sus++;
            else if (H1Model.SlabLike.Any(t.Contains)) sl++;
        }
        // A tie, including none either way, counts as slab.
        return sus > sl;
    }

    // ------------------------------------------------------------------
    // Openings
    // ------------------------------------------------------------------

    /// <summary>Width and height in mm: the instance's, then the type's, then
    /// parameters named Width / Rough Width and Height / Rough Height.</summary>
    static (int W, int H) SizeMm(FamilyInstance inst, string cat)
    {
        var sym = inst.Symbol;
        double w, h;
        // Windows read window parameters and doors read door parameters, instance first and then
        // type.
        if (cat == "window") { w = First(Dbl(inst, BuiltInParameter.WINDOW_WIDTH), Dbl(sym, BuiltInParameter.WINDOW_WIDTH)); h = First(Dbl(inst, BuiltInParameter.WINDOW_HEIGHT), Dbl(sym, BuiltInParameter.WINDOW_HEIGHT)); }
        else { w = First(Dbl(inst, BuiltInParameter.DOOR_WIDTH), Dbl(sym, BuiltInParameter.DOOR_WIDTH)); h = First(Dbl(inst, BuiltInParameter.DOOR_HEIGHT), Dbl(sym, BuiltInParameter.DOOR_HEIGHT)); }
        // A size still zero falls back to the window parameters, then the named ones, so a door
        // with no door width can take a window width.
        if (w <= 0) w = First(Dbl(inst, BuiltInParameter.WINDOW_WIDTH), Dbl(sym, BuiltInParameter.WINDOW_WIDTH), Named(inst, "Width", "Rough Width"), Named(sym, "Width", "Rough Width"));
        if (h <= 0) h = First(Dbl(inst, BuiltInParameter.WINDOW_HEIGHT), Dbl(sym, BuiltInParameter.WINDOW_HEIGHT), Named(inst, "Height", "Rough Height"), Named(sym, "Height", "Rough Height"));
        // Feet become rounded millimetres; 3 ft gives 914 mm, and a size never found gives 0.
        return ((int)Math.Round(w * FT * 1000), (int)Math.Round(h * FT * 1000));
    }

    /// <summary>
    /// Which two spaces an opening serves: its from and to rooms in the given
    /// phase, failing those what lies either side of it.
    /// </summary>
    string[] Sides(FamilyInstance inst, Phase? phase)
    {
        // Index 0 is the from side and index 1 the to side; the default rooms are used when there
        // is no phase.
        var kind = new string[2];
        var fr = new Room?[2];
        // A failed read leaves that side empty.
        try { fr[0] = phase != null ? inst.get_FromRoom(phase) : inst.FromRoom; } catch { }
        try { fr[1] = phase != null ? inst.get_ToRoom(phase) : inst.ToRoom; } catch { }
        for (int i = 0; i < 2; i++)
            if (fr[i] != null)
                kind[i] = byId.TryGetValue(fr[i]!.Id.Value, out var ri) ? ri.Kind : H1Model.RoomKind(Str(fr[i], BuiltInParameter.ROOM_NAME));
        // A missing side becomes Outside when the other side is known.
        if (kind[0] != null || kind[1] != null) return [kind[0] ?? H1Model.Outside, kind[1] ?? H1Model.Outside];
        // No room either side: look a metre out along the facing direction, both ways.
        try
        {
            var loc = ((LocationPoint)inst.Location).Point;
            var norm = inst.FacingOrientation;
            // Probes go one metre beyond half the host wall's width, or half a STEP without a wall
            // host. They sit one metre above the insertion point, with index 0 on the facing side.
            var off = (inst.Host is Wall hw ? hw.Width : STEP) / 2 + M;
            var z = loc.Z + M;
            // Any failure, such as a location that is not a point, gives Outside on both sides.
            return [KindAt(new XYZ(loc.X + norm.X * off, loc.Y + norm.Y * off, z)),
                    KindAt(new XYZ(loc.X - norm.X * off, loc.Y - norm.Y * off, z))];
        }
        catch { return [H1Model.Outside, H1Model.Outside]; }
    }

    void Openings()
    {
        // Phase for the from and to room lookups in Sides.
        var last = LastPhase(doc);
        foreach (var (cat, bic) in new[] { ("window", BuiltInCategory.OST_Windows), ("door", BuiltInCategory.OST_Doors) })
            foreach (Element e in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType())
            {
                if (e is not FamilyInstance inst) continue;
                var host = inst.Host;
                // Openings in curtain walls are skipped; BoundaryWalls already records curtain
                // walls as glazing.
                if (host is Wall hw) { try { if (hw.WallType.Kind == WallKind.Curtain) continue; } catch { } }
                var sym = inst.Symbol;
                var family = sym != null ? NameOf(sym.Family) : "";
                var typeName = NameOf(sym);
                var roofed = host is RoofBase;
                // H1Model.OpeningKind also weighs whether the host is a roof.
                var kind = H1Model.OpeningKind(cat, family, typeName, roofed);
                var (mw, mh) = SizeMm(inst, cat);
                var mark = Str(inst, BuiltInParameter.ALL_MODEL_MARK);
                var tm = Str(sym, BuiltInParameter.ALL_MODEL_TYPE_MARK);
                // The name is the mark, failing that the type mark, failing that the type name.
                // Area is in m² to three decimals, so 900 × 2100 gives 1.89.
                var rec = new OpeningRec
                {
                    Id = inst.Id.Value,
                    Name = mark.Length > 0 ? mark : tm.Length > 0 ? tm : typeName,
                    Mark = mark, TypeMark = tm,
                    Category = cat, Family = family, Type = typeName, Kind = kind,
                    WidthMm = mw, HeightMm = mh, Area = Math.Round(mw * mh / 1e6, 3),
                    Level = NameOf(doc.GetElement(inst.LevelId)),
                    HostId = host?.Id.Value,
                    SillMm = (int)Math.Round(Dbl(inst, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM) * FT * 1000),
                };
                // A skylight is judged by the room under it, not by its sides, and is always taken
                // to adjoin outside.
                if (kind == "skylight")
                {
                    string zone;
                    try
                    {
                        var p = ((LocationPoint)inst.Location).Point;
                        // One metre below the insertion point; if that is not warm, two metres
                        // below.
                        zone = KindAt(new XYZ(p.X, p.Y, p.Z - M));
                        if (!H1Model.Warm(zone)) zone = KindAt(new XYZ(p.X, p.Y, p.Z - 2 * M));
                    }
                    catch { zone = H1Model.Outside; }
                    // It is in the envelope when the zone below is ours.
                    rec.InEnvelope = H1Model.Ours(zone);
                    rec.Adjoins = H1Model.Outside;
                    rec.Sides = [zone, H1Model.Outside];
                    totals.Opening(rec);
                    continue;
                }
                var side = Sides(inst, last);
                // Warm on both sides means an interior opening, not counted.
                if (H1Model.Warm(side[0]) && H1Model.Warm(side[1])) continue;       // inside the envelope
                // An opening onto the existing building, with neither side ours, is left out.
                if (side.Contains(H1Model.Existing) && !H1Model.Ours(side[0]) && !H1Model.Ours(side[1])) continue;
                var ours = H1Model.Ours(side[0]);
                var other = H1Model.Ours(side[1]);
                if (ours || other)
                {
                    // The far side is the one not ours, and it sets Adjoins; if the far side is
                    // not a garage, it counts as outside.
                    var adj = ours ? side[1] : side[0];
                    rec.InEnvelope = true;
                    rec.Adjoins = adj == H1Model.Garage ? H1Model.Garage : H1Model.Outside;
                }
                else
                {
                    // Neither side is ours: outside, or between the garage and outside.
                    var g = side.Contains(H1Model.Garage);
                    rec.InEnvelope = false;
                    rec.Adjoins = g ? "garage-outside" : H1Model.Outside;
                    // Only a door between the garage and outside can be a garage door.
                    rec.GarageDoor = cat == "door" && g && H1Model.IsGarageDoor(family, typeName, mw);
                }
                rec.Sides = side;
                string? wt = null;
                // The host's type name comes from the cache when BoundaryWalls counted that type,
                // otherwise straight from the type.
                if (host is Wall hw2) wt = wcache.TryGetValue(hw2.WallType.Id.Value, out var c) ? c.Name : NameOf(hw2.WallType);
                // Passes the host wall's type name and the side the opening faces.
                totals.Opening(rec, wt, rec.Adjoins);
            }
    }

    /// <summary>
    /// Keys with empty values are left out of the object.
    /// </summary>
    JsonObject ProjectOf()
    {
        var p = new JsonObject();
        var info = doc.ProjectInformation;
        foreach (var (key, bip) in new[] { ("name", BuiltInParameter.PROJECT_NAME), ("number", BuiltInParameter.PROJECT_NUMBER), ("address", BuiltInParameter.PROJECT_ADDRESS), ("client", BuiltInParameter.CLIENT_NAME) })
        {
            // Line breaks become ", ", and leading or trailing commas and spaces are trimmed.
            var v = Str(info, bip).Replace("\r", "").Replace("\n", ", ").Trim(',', ' ');
            if (v.Length > 0) p[key] = v;
        }
        return p;
    }

    /// <summary>
    /// The refusal message when there is nothing to export: what the project
    /// <em>has</em>, so the consultant can tell from the message whether they are
    /// in the right file.
    /// </summary>
    static string Describe(List<RoomInfo> rooms, int unplaced)
    {
        // Kinds sort ordinally; each part reads "count kind (names)" with at most four names and
        // an ellipsis after them.
        var parts = rooms.GroupBy(r => r.Kind).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g =>
            {
                var names = g.Select(r => r.Name.Length > 0 ? r.Name : "(no name)").ToList();
                return $"{names.Count} {g.Key} ({string.Join(", ", names.Take(4))}{(names.Count > 4 ? " …" : "")})";
            })
            .ToList();
        // The unplaced count is added only when it is above zero.
        return $"No heated rooms are placed in the model. Found: {(parts.Count > 0 ? string.Join("; ", parts) : "no placed rooms")}{(unplaced > 0 ? $"; {unplaced} not placed or not enclosed" : "")}.";
    }

    /// <summary>
    /// The whole export: collect, consolidate, compose.
    /// </summary>
    public static (H1Totals Totals, JsonObject Payload) Run(Document doc, string exporter)
    {
        // Step order matters: each step reads fields filled by earlier ones.
        var h = new H1Collect(doc);
        var t = h.totals;
        // Unplaced rooms are only warned about; they take no further part.
        var (rooms, unplaced) = RoomsOf(doc);
        if (unplaced > 0) t.Warn($"{unplaced} rooms are not placed or not enclosed and are left out.");
        var heated = rooms.Where(r => r.Kind == H1Model.Heated).ToList();
        // Without a heated room the export stops with a message that describes what the model has.
        if (heated.Count == 0) throw new NoRoomsException(Describe(rooms, unplaced));

        // byId must be filled before any kind lookup at a point or opening.
        foreach (var r in rooms) h.byId[r.Id] = r;
        // Existing rooms take no part in the storey groups.
        h.groups = Storeys(rooms.Where(r => r.Kind != H1Model.Existing));
        var ex = rooms.Where(r => r.Kind == H1Model.Existing).Select(r => r.Level).Distinct().OrderBy(s => s, StringComparer.Ordinal).ToList();
        if (ex.Count > 0) t.Warn("Rooms on " + string.Join(", ", ex) + " are the existing building and are left out; walls, windows and doors to it are not counted.");
        // Each storey reports its lowest height in metres and how many distinct heights it merged.
        foreach (var g in h.groups)
            t.Levels.Add(new JsonObject { ["z_m"] = Math.Round(g.Min() * FT, 3), ["parts"] = g.Count });
        foreach (var r in rooms)
            t.Rooms.Add(new JsonObject { ["name"] = r.Name, ["number"] = r.Number, ["level"] = r.Level, ["kind"] = r.Kind, ["area"] = Math.Round(r.Area, 2) });

        // Needs groups, which are set just above.
        var timberGround = h.GroundIsTimber();
        h.IndexFloors();
        h.IndexWalls();
        // IndexFloors must run first; a null entry means the floor kind is unknown.
        var floor = heated.ToDictionary(ri => ri.Id, ri => h.RoomFloor(ri));
        h.IndexCeilings();
        var raked = false;
        var ceilings = new Dictionary<long, double?>();
        // A single raked room is enough to raise the warning once.
        foreach (var ri in heated) { ceilings[ri.Id] = h.RoomCeiling(ri, out var r); raked |= r; }
        if (raked) t.Warn("Some ceilings are raked: walls are counted up to the ceiling’s lowest point. Under a raked ceiling the wall above that is inside the envelope too — add it in expert mode.");
        // A room is on a slab when its floor reads slab, or when its floor is unknown, it has no
        // storey below and the ground is not timber.
        foreach (var ri in heated) h.BoundaryWalls(ri, floor[ri.Id] == "slab" || (floor[ri.Id] == null && h.Below(ri.Z) == null && !timberGround), ceilings[ri.Id]);
        // Runs after BoundaryWalls, though it reads only the floor kinds, the storeys and the room
        // lookups.
        foreach (var ri in heated) h.FloorsAndRoof(ri, timberGround, floor[ri.Id]);
        h.Openings();
        // Must follow BoundaryWalls, which records the frames it counts joints for.
        h.WallJoints();
        // Walls with an interior function counted against outside are listed for the warning.
        var a = t.WallOrder.Where(w => w.Info.Function == "interior" && w.Adjoins == H1Model.Outside)
            .OrderBy(w => w.Type, StringComparer.Ordinal).Select(w => $"{w.Type} ({w.AreaGross:0.0} m²)").ToList();
        if (a.Count > 0) t.Warn("Interior wall types counted as envelope walls: " + string.Join(", ", a) + ". The space beyond them has no room -- an open stair, a space that is not enclosed -- so it is taken as outside. Place a room there, or take these out in expert mode.");
        // Edge lengths along non-wall boundaries warn only above half a metre.
        if (t.UnassignedM > .5) t.Warn($"{t.UnassignedM:0.0} m of room edges to the outside or the garage run along room separation lines, not walls — no wall is counted there.");
        if (!rooms.Any(r => r.Kind == H1Model.Garage) && t.Openings.Any(o => o.GarageDoor == true)) t.Warn("A garage door but no room named GARAGE.");

        var file = "";
        try { file = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName; } catch { }
        // file keeps only what follows the last backslash.
        var src = new JsonObject
        {
            ["app"] = "Revit " + doc.Application.VersionNumber,
            ["file"] = file.Split('\\').Last(),
            ["exporter"] = exporter,
        };
        // The payload is built from the totals, the project fields and the source details.
        return (t, t.Payload(h.ProjectOf(), src));
    }

    /// <summary>
    /// Places rooms in the enclosed regions of every level that has doors, and
    /// names each from a plan text note inside it. Returns how many rooms were
    /// placed and how many were named.
    /// </summary>
    public static (int Rooms, int Named) TempRooms(Document doc)
    {
        // New rooms are placed in the last phase when there is one.
        var last = LastPhase(doc);
        var made = new List<(Room Room, Level Level)>();
        var withDoors = new HashSet<long>();
        // Only levels that host a door get rooms.
        foreach (Element e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType())
            try { withDoors.Add(e.LevelId.Value); } catch { }
        foreach (var lv in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
        {
            if (!withDoors.Contains(lv.Id.Value)) continue;
            ICollection<ElementId> ids;
            // A level where placement throws is skipped.
            try { ids = last != null ? doc.Create.NewRooms2(lv, last) : doc.Create.NewRooms2(lv); }
            catch { continue; }
            foreach (var id in ids)
                if (doc.GetElement(id) is Room r) made.Add((r, lv));
        }
        // With nothing placed, no notes are read.
        if (made.Count == 0) return (0, 0);
        // Regenerate makes the new rooms' geometry available to the IsPointInRoom tests below.
        doc.Regenerate();
        var notes = new Dictionary<long, List<(XYZ P, string T)>>();
        // Notes are grouped by the level of the plan view they sit in; notes in other views are
        // ignored.
        foreach (var tn in new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>())
            try
            {
                if (doc.GetElement(tn.OwnerViewId) is not ViewPlan vp || vp.GenLevel == null) continue;
                // Only the note's first line is used, with carriage returns treated as line
                // breaks.
                var t = (tn.Text ?? "").Replace('\r', '\n').Trim().Split('\n')[0].Trim();
                // Texts of one character, or longer than 40, are skipped.
                if (t.Length <= 1 || t.Length > 40) continue;
                var g = vp.GenLevel.Id.Value;
                if (!notes.TryGetValue(g, out var vs)) notes[g] = vs = [];
                vs.Add((tn.Coord, t));
            }
            catch { }
        var named = 0;
        foreach (var (r, lv) in made)
        {
            // Notes are tested one metre above the level, inside the room's height.
            var z = lv.Elevation + M;
            if (!notes.TryGetValue(lv.Id.Value, out var vs)) continue;
            var ts = new List<string>();
            foreach (var (p, txt) in vs)
                try { if (r.IsPointInRoom(new XYZ(p.X, p.Y, z))) ts.Add(txt); } catch { }
            if (ts.Count == 0) continue;
            // Texts that classify as some kind other than heated sort first, then shorter texts;
            // the first wins.
            var pick = ts.OrderBy(t => H1Model.RoomKind(t) == H1Model.Heated ? 1 : 0).ThenBy(t => t.Length).First();
            // A name counts only when Set does not throw.
            try { r.get_Parameter(BuiltInParameter.ROOM_NAME).Set(pick); named++; } catch { }
        }
        // Returns the count of rooms placed, with or without a name, and the count named.
        return (made.Count, named);
    }

    // Level and host names that mark a top plate or a ceiling.
    static readonly Regex TopPlate = new(@"top\s*plate|ceiling|\bt\.?\s*p\b", RegexOptions.IgnoreCase);
}
