/*
 * Accumulates envelope measurements from repeated calls and renders them as the H1 JSON payload or
 * a line-per-item text summary. Walls tally by (type, adjoins) key, frames by wall id and openings
 * in call order. An opening only pairs with a frame or deducts from a wall tally that already
 * exists when it is recorded, so walls and frames must be added before their openings. Both
 * outputs list walls adjoining outside first, then by descending gross area, with ties keeping
 * first-seen order.
 */
using System.Text.Json.Nodes;

namespace EZTable.H1;

internal sealed class OpeningRec
{
    public long Id;
    public string Name = "";
    public string? Mark;
    public string? TypeMark;
    public string Category = "";
    public string Family = "";
    public string Type = "";
    public string Kind = "";
    public string Level = "";
    public string? Room;
    public int WidthMm, HeightMm;
    public double Area;
    public bool InEnvelope;
    public string Adjoins = H1Model.Outside;
    public string[]? Sides;
    public bool? GarageDoor;
    public long? HostId;               // wall element id — frame→opening pairing
    public int SillMm;

    /// <summary>
    /// Null optional fields are left out rather than written as null, and area is rounded to three
    /// decimals.
    /// </summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject { ["id"] = Id, ["name"] = Name };
        if (Mark != null) o["mark"] = Mark;
        if (TypeMark != null) o["type_mark"] = TypeMark;
        o["category"] = Category;
        o["family"] = Family;
        o["type"] = Type;
        o["kind"] = Kind;
        o["width_mm"] = WidthMm;
        o["height_mm"] = HeightMm;
        o["area"] = H1Model.R(Area, 3);
        o["level"] = Level;
        o["in_envelope"] = InEnvelope;
        o["adjoins"] = Adjoins;
        if (Sides != null) o["sides"] = new JsonArray(Sides.Select(s => JsonValue.Create(s)).ToArray()!);
        if (Room != null) o["room"] = Room;
        if (GarageDoor != null) o["garage_door"] = GarageDoor;
        if (HostId != null) o["host"] = HostId;
        o["sill_mm"] = SillMm;
        return o;
    }
}

/// <summary>
/// Wall type properties shared by a tally; null sizes come out as JSON nulls.
/// </summary>
internal sealed class WallInfo
{
    public string? Function;
    public string? ExteriorFinish;
    public int? CoreMm;
    public int? FramingMm;
    public int? WidthMm;               // total wall width
    public bool Curtain;
    public List<string> Layers = new();
}

/// <summary>Tally for one (wall type, adjoins) key.</summary>
internal sealed class WallRec
{
    public string Type = "";
    public string Adjoins = "";
    /// <summary>
    /// Taken from the first Wall call for the key; info passed in later calls is ignored.
    /// </summary>
    public WallInfo Info = null!;
    /// <summary>
    /// Length and AreaGross grow with each Wall call; AreaOpenings grows only through Opening.
    /// </summary>
    public double Length, AreaGross, AreaOpenings;
    public int? LiningMm;
    public SortedDictionary<string, double[]> Levels = new(StringComparer.Ordinal); // [length, area_gross]
}

internal sealed class H1Totals
{
    public double SlabArea, SlabPerimeter, SuspendedGround, OverGarage, OverOutside, Roof, UnassignedM;
    public List<string> GroundTypes = new();

    /// <summary>
    /// Per-wall record keyed by element id: lengths add up across calls, height is the tallest
    /// seen, Lower sticks once any call sets it, and Key is fixed by the first call. Ends and Tees
    /// are not changed by this class.
    /// </summary>
    public sealed class FrameRec
    {
        public long Id;
        public (string Type, string Adjoins) Key;
        public double Length, Height;
        public List<int[]> Openings = new();  // per opening: [widthMm, heightMm, sillMm]
        public int Ends, Tees;
        public bool Lower;
    }

    /// <summary>
    /// WallOrder keeps first-seen order, which the output sorts rely on for ties.
    /// </summary>
    public readonly Dictionary<(string Type, string Adjoins), WallRec> Walls = new();
    public readonly List<WallRec> WallOrder = new();
    public readonly List<OpeningRec> Openings = new();
    public readonly Dictionary<long, FrameRec> Frames = new();
    public JsonArray Rooms = new();
    public JsonArray Levels = new();
    public readonly List<string> Warnings = new();

    public void Wall(string typeName, string adjoins, string level, double lengthM, double heightM,
                     WallInfo info, int? liningMm = null)
    {
        var key = (typeName, adjoins);
        if (!Walls.TryGetValue(key, out var rec))
        {
            rec = new WallRec { Type = typeName, Adjoins = adjoins, Info = info };
            Walls[key] = rec;
            WallOrder.Add(rec);
        }
        // The first non-null lining is kept; later ones do not overwrite it.
        if (liningMm != null) rec.LiningMm ??= liningMm;
        // Example: calls of 3 m × 2.4 m and 2 m × 2.7 m give Length 5 and AreaGross 7.2 + 5.4 =
        // 12.6, also split per level.
        rec.Length += lengthM;
        rec.AreaGross += lengthM * heightM;
        // A null level is filed under the empty string; Levels sorts keys ordinally, so output
        // follows level name, not call order.
        if (!rec.Levels.TryGetValue(level ?? "", out var lv)) rec.Levels[level ?? ""] = lv = new double[2];
        lv[0] += lengthM;
        lv[1] += lengthM * heightM;
    }

    public void Frame(long wallId, string typeName, string adjoins, double lengthM, double heightM, bool lower = false)
    {
        if (!Frames.TryGetValue(wallId, out var rec))
            Frames[wallId] = rec = new FrameRec { Id = wallId, Key = (typeName, adjoins) };
        rec.Lower |= lower;
        rec.Length += lengthM;
        rec.Height = Math.Max(rec.Height, heightM);
    }

    /// <summary>Records an opening. In-envelope openings are paired with their host frame and,
    /// when hostType/adjoins address a tallied wall type, deducted from its facade area.</summary>
    public void Opening(OpeningRec o, string? hostType = null, string? adjoins = null)
    {
        // Every opening is listed, even when outside the envelope or unmatched.
        Openings.Add(o);
        // Pairing needs a frame already recorded for the host id; the frame keeps width, height
        // and sill in millimetres.
        if (o.InEnvelope && o.HostId != null && Frames.TryGetValue(o.HostId.Value, out var rec))
            rec.Openings.Add([o.WidthMm, o.HeightMm, o.SillMm]);
        // Deduction needs both hostType and adjoins plus an existing tally; an opening with a host
        // frame but no hostType is paired without being deducted.
        if (o.InEnvelope && hostType != null && adjoins != null && Walls.TryGetValue((hostType, adjoins), out var w))
            w.AreaOpenings += o.Area;
    }

    public void Warn(string text)
    {
        // Duplicate texts are dropped, keeping the first occurrence's position.
        if (!Warnings.Contains(text)) Warnings.Add(text);
    }

    /// <summary>
    /// Floor, roof and wall figures are rounded to two decimals and frame sizes to three; Rooms and
    /// Levels go in as the caller built them.
    /// </summary>
    public JsonObject Payload(JsonObject project, JsonObject source) => new()
    {
        ["format"] = H1Model.Format,
        ["version"] = H1Model.FormatVersion,
        ["source"] = source,
        ["project"] = project,
        ["measured"] = "overall internal dimensions (H1/AS1 2.1.2.10): room areas, walls along their room faces",
        ["levels"] = Levels,
        ["rooms"] = Rooms,
        ["floors"] = new JsonObject
        {
            ["slab"] = new JsonObject { ["area"] = H1Model.R(SlabArea), ["perimeter"] = H1Model.R(SlabPerimeter) },
            ["suspended_ground"] = H1Model.R(SuspendedGround),
            ["over_garage"] = H1Model.R(OverGarage),
            ["over_outside"] = H1Model.R(OverOutside),
            ["ground_types"] = new JsonArray(GroundTypes.Select(s => JsonValue.Create(s)).ToArray()!),
        },
        ["roof"] = new JsonObject { ["area"] = H1Model.R(Roof) },
        ["walls"] = new JsonArray(WallOrder
            .OrderBy(x => x.Adjoins != H1Model.Outside)   // facades first, boundary walls after
            .ThenBy(x => -x.AreaGross)
            .Select(x => (JsonNode)new JsonObject
            {
                ["type"] = x.Type,
                ["adjoins"] = x.Adjoins,
                ["function"] = x.Info.Function,
                ["framing_mm"] = x.Info.FramingMm,
                ["core_mm"] = x.Info.CoreMm,
                ["width_mm"] = x.Info.WidthMm,
                ["exterior_finish"] = x.Info.ExteriorFinish,
                ["layers"] = new JsonArray(x.Info.Layers.Select(s => JsonValue.Create(s)).ToArray()!),
                ["curtain"] = x.Info.Curtain,
                ["lining_mm"] = x.LiningMm,
                ["length"] = H1Model.R(x.Length),
                ["area_gross"] = H1Model.R(x.AreaGross),
                ["area_openings"] = H1Model.R(x.AreaOpenings),
                ["levels"] = new JsonArray(x.Levels.Select(kv => (JsonNode)new JsonObject
                {
                    ["level"] = kv.Key,
                    ["length"] = H1Model.R(kv.Value[0]),
                    ["area_gross"] = H1Model.R(kv.Value[1]),
                }).ToArray()),
                ["frames"] = new JsonArray(Frames.Values
                    .Where(f => f.Key == (x.Type, x.Adjoins))
                    .Select(f => (JsonNode)new JsonObject
                    {
                        // Frame openings are written as [width, height, sill] arrays, in pairing
                        // order.
                        ["id"] = f.Id,
                        ["length"] = H1Model.R(f.Length, 3),
                        ["height"] = H1Model.R(f.Height, 3),
                        ["openings"] = new JsonArray(f.Openings.Select(o => (JsonNode)new JsonArray(
                            o.Select(v => JsonValue.Create(v)).ToArray()!)).ToArray()),
                        ["ends"] = f.Ends,
                        ["tees"] = f.Tees,
                        ["lower"] = f.Lower,
                    })
                    .ToArray()),
            })
            .ToArray()),
        ["openings"] = new JsonArray(Openings.Select(o => (JsonNode)o.ToJson()).ToArray()),
        ["warnings"] = new JsonArray(Warnings.Select(s => JsonValue.Create(s)).ToArray()!),
    };

    public List<string> Summary()
    {
        // The slab line always appears, even at zero; the other floor lines appear only when
        // positive.
        var lines = new List<string>
        {
            $"Slab on ground: {SlabArea:0.0} m², perimeter {SlabPerimeter:0.0} m",
        };
        if (SuspendedGround > 0) lines.Add($"Suspended ground floor: {SuspendedGround:0.0} m²");
        if (OverGarage > 0) lines.Add($"Floor over the garage: {OverGarage:0.0} m²");
        if (OverOutside > 0) lines.Add($"Floor over outside air: {OverOutside:0.0} m²");
        lines.Add($"Roof (ceiling area): {Roof:0.0} m²");
        // "(to the garage)" marks only garage-adjoining tallies; areas are unrounded sums
        // formatted to one decimal.
        foreach (var x in WallOrder.OrderBy(x => x.Adjoins != H1Model.Outside).ThenBy(x => -x.AreaGross))
        {
            lines.Add($"Wall · {x.Type}{(x.Adjoins == H1Model.Garage ? " (to the garage)" : "")}: " +
                      $"{x.AreaGross:0.0} m² gross − {x.AreaOpenings:0.0} m² openings" +
                      $"{(x.Info.FramingMm is { } fr ? $" · {fr} mm framing" : "")}");
        }
        // Only in-envelope openings count, and an empty group adds no line.
        foreach (var (k, title) in new[] { ("glazing", "Windows and glazed doors"), ("door", "Opaque doors"), ("skylight", "Skylights") })
        {
            var group = Openings.Where(o => o.InEnvelope && o.Kind == k).ToList();
            if (group.Count > 0)
                lines.Add($"{title}: {group.Count} · {group.Sum(o => o.Area):0.00} m²");
        }
        return lines;
    }
}
