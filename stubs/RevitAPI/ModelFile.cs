// A stand-in for Revit's API: reads the stand-in's model file (JSON, lengths in millimetres) into
// a Document, converting lengths to feet as Revit holds them. Elements name each other by name.
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB;

internal record ModelFile(ProjectData? Project, bool Family, string[]? Phases, LevelData[]? Levels,
    WallTypeData[]? WallTypes, WallData[]? Walls, BoxData[]? Floors, BoxData[]? Ceilings, string[]? Roofs,
    RoomData[]? Rooms, RegionData[]? Regions, OpeningData[]? Doors, OpeningData[]? Windows, NoteData[]? TextNotes)
{
    const double MM = 304.8;
    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static Document Open(Application application, string path)
    {
        var file = JsonSerializer.Deserialize<ModelFile>(File.ReadAllText(path), Options)!;
        var doc = new Document(application, Path.GetFullPath(path)) { IsFamilyDocument = file.Family };
        file.Read(doc);
        return doc;
    }

    static XYZ Point(double[] mm, double z) => new(mm[0] / MM, mm[1] / MM, mm.Length > 2 ? mm[2] / MM : z);
    static XYZ[]? Outline(double[][]? mm) => mm?.Select(p => Point(p, 0)).ToArray();

    void Read(Document doc)
    {
        var info = doc.ProjectInformation;
        info.Set(BuiltInParameter.PROJECT_NAME, Project?.Name ?? "");
        info.Set(BuiltInParameter.PROJECT_NUMBER, Project?.Number ?? "");
        info.Set(BuiltInParameter.PROJECT_ADDRESS, Project?.Address ?? "");
        info.Set(BuiltInParameter.CLIENT_NAME, Project?.Client ?? "");
        // A file with no phases gives a document with none; a Revit project always holds at least
        // one phase.
        foreach (var name in Phases ?? []) doc.Add(new Phase { Name = name });
        var levels = (Levels ?? []).ToDictionary(l => l.Name, l => doc.Add(new Level { Name = l.Name, Elevation = l.Elevation / MM }));

        // Materials, floor types, families, their types and plan views come into being when named.
        var named = new Dictionary<string, Element>();
        T Named<T>(string key, Func<T> make) where T : Element =>
            (T)(named.TryGetValue(key, out var e) ? e : named[key] = doc.Add(make()));

        foreach (var t in WallTypes ?? [])
            doc.Add(new WallType
            {
                Name = t.Name,
                Kind = Enum.Parse<WallKind>(t.Kind ?? "Basic", true),
                Function = Enum.Parse<WallFunction>(t.Function ?? "Exterior", true),
                Structure = t.Layers == null ? null : new()
                {
                    Layers = [.. t.Layers.Select(l => new CompoundStructureLayer
                    {
                        Function = Enum.Parse<MaterialFunctionAssignment>(l.Function, true),
                        MaterialId = l.Material == null ? ElementId.InvalidElementId : Named("material " + l.Material, () => new Element { Name = l.Material }).Id,
                        Width = l.Width / MM,
                    })],
                },
            });
        var wallTypes = doc.Elements.OfType<WallType>().ToDictionary(t => t.Name);

        var hosts = new Dictionary<string, Element>();
        foreach (var w in Walls ?? [])
        {
            var level = levels[w.BaseLevel];
            var wall = doc.Add(new Wall { Name = w.Name ?? "", TypeId = wallTypes[w.Type].Id, LevelId = level.Id });
            wall.Set(BuiltInParameter.WALL_BASE_CONSTRAINT, level.Id);
            wall.Set(BuiltInParameter.WALL_BASE_OFFSET, w.BaseOffset / MM);
            wall.Set(BuiltInParameter.WALL_HEIGHT_TYPE, w.TopLevel == null ? ElementId.InvalidElementId : levels[w.TopLevel].Id);
            wall.Set(BuiltInParameter.WALL_TOP_OFFSET, w.TopOffset / MM);
            wall.Set(BuiltInParameter.WALL_USER_HEIGHT_PARAM, w.Height / MM);
            wall.Set(BuiltInParameter.WALL_TOP_IS_ATTACHED, w.RoofAttached ? 1 : 0);
            wall.Location = new LocationCurve(new(Point(w.Start, wall.Bottom), Point(w.End, wall.Bottom)));
            if (w.Name != null) hosts[w.Name] = wall;
        }
        foreach (var name in Roofs ?? []) hosts[name] = doc.Add(new RoofBase { Name = name });

        foreach (var (boxes, category) in new[] { (Floors, BuiltInCategory.OST_Floors), (Ceilings, BuiltInCategory.OST_Ceilings) })
            foreach (var b in boxes ?? [])
                doc.Add(new Element
                {
                    CategoryId = category,
                    TypeId = b.Type == null ? ElementId.InvalidElementId : Named("floor type " + b.Type, () => new ElementType { Name = b.Type }).Id,
                    Box = new() { Min = Point(b.Min, b.Top / MM), Max = Point(b.Max, b.Top / MM) },
                });

        foreach (var r in Rooms ?? [])
            Room.Place(doc, levels[r.Level], r.Name ?? "", r.Number ?? "", r.LowerOffset / MM, r.Height / MM, Outline(r.Outline));
        foreach (var r in Regions ?? []) doc.Regions.Add((levels[r.Level], Outline(r.Outline)!, r.Height / MM));

        foreach (var (openings, category, width, height) in new[]
        {
            (Doors, BuiltInCategory.OST_Doors, BuiltInParameter.DOOR_WIDTH, BuiltInParameter.DOOR_HEIGHT),
            (Windows, BuiltInCategory.OST_Windows, BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.WINDOW_HEIGHT),
        })
            foreach (var o in openings ?? [])
            {
                // Width, height and type mark belong to the type: the first opening of a type gives them.
                var symbol = Named($"type {category} {o.Family}: {o.Type}", () =>
                {
                    var s = new FamilySymbol { Name = o.Type, Family = Named($"family {category} {o.Family}", () => new Family { Name = o.Family }) };
                    s.Set(width, o.Width / MM, "Width");
                    s.Set(height, o.Height / MM, "Height");
                    if (o.TypeMark != null) s.Set(BuiltInParameter.ALL_MODEL_TYPE_MARK, o.TypeMark);
                    return s;
                });
                var level = levels[o.Level];
                var inst = doc.Add(new FamilyInstance
                {
                    CategoryId = category,
                    TypeId = symbol.Id,
                    Host = o.Host == null ? null : hosts[o.Host],
                    LevelId = level.Id,
                    Location = new LocationPoint(Point(o.Point, level.Elevation + o.Sill / MM)),
                    FacingOrientation = Point(o.Facing, 0).Normalize(),
                });
                inst.Set(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, o.Sill / MM);
                if (o.Mark != null) inst.Set(BuiltInParameter.ALL_MODEL_MARK, o.Mark);
            }

        foreach (var n in TextNotes ?? [])
        {
            var level = levels[n.Level];
            var view = Named("plan " + n.Level, () => new ViewPlan { Name = n.Level, GenLevel = level });
            doc.Add(new TextNote { Text = n.Text, Coord = Point(n.Point, level.Elevation), OwnerViewId = view.Id });
        }
    }
}

internal record ProjectData(string? Name, string? Number, string? Address, string? Client);
internal record LevelData(string Name, double Elevation);
internal record LayerData(string Function, string? Material, double Width);
internal record WallTypeData(string Name, string? Kind, string? Function, LayerData[]? Layers);
internal record WallData(string? Name, string Type, double[] Start, double[] End, string BaseLevel, double BaseOffset,
    string? TopLevel, double TopOffset, double Height, bool RoofAttached);
/// <summary>Min and max corners; with two coordinates each, both lie at Top.</summary>
internal record BoxData(string? Type, double[] Min, double[] Max, double Top);
internal record RoomData(string? Name, string? Number, string Level, double LowerOffset, double Height, double[][]? Outline);
internal record RegionData(string Level, double Height, double[][] Outline);
internal record OpeningData(string Family, string Type, string? TypeMark, string? Mark, double Width, double Height,
    double Sill, string? Host, string Level, double[] Point, double[] Facing);
internal record NoteData(string Level, double[] Point, string Text);
