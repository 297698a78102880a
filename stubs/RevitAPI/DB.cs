// A stand-in for Revit's API: the model's elements, held in memory, as the add-in reads them.
using System.Collections;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB;

public enum BuiltInCategory { OST_Rooms, OST_Floors, OST_Ceilings, OST_Doors, OST_Windows }

public enum BuiltInParameter
{
    ROOM_NAME, ROOM_NUMBER, ROOM_LOWER_OFFSET,
    WALL_BASE_CONSTRAINT, WALL_BASE_OFFSET, WALL_HEIGHT_TYPE, WALL_TOP_OFFSET, WALL_USER_HEIGHT_PARAM, WALL_TOP_IS_ATTACHED,
    WINDOW_WIDTH, WINDOW_HEIGHT, DOOR_WIDTH, DOOR_HEIGHT, INSTANCE_SILL_HEIGHT_PARAM, ALL_MODEL_MARK, ALL_MODEL_TYPE_MARK,
    PROJECT_NAME, PROJECT_NUMBER, PROJECT_ADDRESS, CLIENT_NAME,
}

public enum StorageType { None, Integer, Double, String, ElementId }

public enum WallKind { Unknown = -1, Basic, Curtain, Stacked }

public enum WallFunction { Interior, Exterior, Foundation, Retaining, Soffit, CoreShaft }

public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane = 100 }

public class ElementId(long value) : IEquatable<ElementId>
{
    public static readonly ElementId InvalidElementId = new(-1);

    public long Value { get; } = value;

    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(ElementId? a, ElementId? b) => a?.Value == b?.Value;
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
}

public class Parameter
{
    object? value;

    internal Parameter(StorageType storageType, object? value, string name = "")
    {
        StorageType = storageType;
        this.value = value;
        Name = name;
    }

    internal string Name { get; }
    public StorageType StorageType { get; }
    public bool HasValue => value != null;
    public string? AsString() => value as string;
    public double AsDouble() => value is double d ? d : 0;
    public int AsInteger() => value is int i ? i : 0;
    public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;

    /// <summary>
    /// Changes the value with no open transaction, and a Transaction rollback does not undo it;
    /// Revit throws when a parameter is changed outside a transaction, and rolls back every change.
    /// </summary>
    public bool Set(string text)
    {
        if (StorageType != StorageType.String) return false;
        value = text;
        return true;
    }
}

public class Element
{
    internal readonly Dictionary<BuiltInParameter, Parameter> Parameters = [];
    internal BuiltInCategory? CategoryId;
    internal ElementId TypeId = ElementId.InvalidElementId;
    internal BoundingBoxXYZ? Box;

    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public Document Document { get; internal set; } = null!;
    public virtual string Name { get; internal set; } = "";
    public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
    public virtual Location? Location { get; internal set; }

    public Parameter? get_Parameter(BuiltInParameter parameter) => Parameters.GetValueOrDefault(parameter);
    /// <summary>
    /// Matches only the names passed to Set, so a parameter set without a name, as most are here,
    /// is never found this way; Revit matches each parameter's definition name.
    /// </summary>
    public Parameter? LookupParameter(string name) => Parameters.Values.FirstOrDefault(p => p.Name == name);
    /// <summary>
    /// The view argument is ignored, and walls and family instances return null here because only
    /// floors, ceilings and rooms get a box, whereas Revit gives those elements a box too.
    /// </summary>
    public virtual BoundingBoxXYZ? get_BoundingBox(View? view) => Box;
    public ElementId GetTypeId() => TypeId;

    internal void Set(BuiltInParameter parameter, object? value, string name = "") =>
        Parameters[parameter] = new(value switch
        {
            string => StorageType.String,
            double => StorageType.Double,
            int => StorageType.Integer,
            _ => StorageType.ElementId,
        }, value, name);
}

public class ElementType : Element;

public class Level : Element
{
    public double Elevation { get; internal set; }
}

public class Phase : Element;

public class ProjectInfo : Element;

public class View : Element;

public class ViewPlan : View
{
    public Level? GenLevel { get; internal set; }
}

public class TextNote : Element
{
    public string Text { get; internal set; } = "";
    public XYZ Coord { get; internal set; } = new(0, 0, 0);
    public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
}

public class CompoundStructureLayer
{
    public MaterialFunctionAssignment Function { get; internal set; }
    public ElementId MaterialId { get; internal set; } = ElementId.InvalidElementId;
    public double Width { get; internal set; }
}

public class CompoundStructure
{
    internal List<CompoundStructureLayer> Layers = [];
    public IList<CompoundStructureLayer> GetLayers() => Layers;
}

public class WallType : ElementType
{
    internal CompoundStructure? Structure;
    public WallKind Kind { get; internal set; }
    public WallFunction Function { get; internal set; }
    public double Width => Structure?.Layers.Sum(l => l.Width) ?? 0;
    public CompoundStructure? GetCompoundStructure() => Structure;
}

public class Wall : Element
{
    public WallType WallType => (WallType)Document.GetElement(TypeId)!;
    public double Width => WallType.Width;

    /// <summary>Where the wall stands, from its constraints.</summary>
    internal double Bottom => ((Level)Document.GetElement(Value(BuiltInParameter.WALL_BASE_CONSTRAINT).AsElementId())!).Elevation
        + Value(BuiltInParameter.WALL_BASE_OFFSET).AsDouble();
    internal double Top => Document.GetElement(Value(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId()) is Level top
        ? top.Elevation + Value(BuiltInParameter.WALL_TOP_OFFSET).AsDouble()
        : Bottom + Value(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble();

    Parameter Value(BuiltInParameter parameter) => get_Parameter(parameter)!;
}

public class RoofBase : Element;

public class Family : Element;

public class FamilySymbol : ElementType
{
    public Family Family { get; internal set; } = null!;
}

public class FamilyInstance : Element
{
    public FamilySymbol Symbol => (FamilySymbol)Document.GetElement(TypeId)!;
    public Element? Host { get; internal set; }
    public XYZ FacingOrientation { get; internal set; } = new(0, 1, 0);
    /// <summary>The room on the side it faces.</summary>
    public Room? FromRoom => RoomAcross(1);
    /// <summary>The room on the side away from its facing.</summary>
    public Room? ToRoom => RoomAcross(-1);
    /// <summary>
    /// The phase argument is ignored here, while Revit looks up the room in the given phase.
    /// </summary>
    public Room? get_FromRoom(Phase phase) => FromRoom;
    public Room? get_ToRoom(Phase phase) => ToRoom;

    /// <summary>A foot past the host's face, just above the insertion point.</summary>
    Room? RoomAcross(int side)
    {
        var p = ((LocationPoint)Location!).Point;
        var off = side * ((Host is Wall wall ? wall.Width / 2 : 0) + 1);
        return Document.GetRoomAtPoint(new(p.X + FacingOrientation.X * off, p.Y + FacingOrientation.Y * off, p.Z + .1));
    }
}

public class ElementSet;

public class CategorySet;

/// <summary>
/// With no filter applied this yields every element, whereas Revit's collector throws on iteration
/// until a filter is set.
/// </summary>
public class FilteredElementCollector(Document document) : IEnumerable<Element>
{
    Func<Element, bool> filter = _ => true;

    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.CategoryId == category);
    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);

    public IEnumerator<Element> GetEnumerator() => document.Elements.Where(filter).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    FilteredElementCollector Where(Func<Element, bool> test)
    {
        var before = filter;
        filter = e => before(e) && test(e);
        return this;
    }
}

/// <summary>Rolling back, or disposing, removes every element added since Start.</summary>
public class Transaction : IDisposable
{
    readonly Document document;
    int? start;

    public Transaction(Document document, string name) => this.document = document;

    public void Start() => start = document.Elements.Count;

    /// <summary>
    /// Only added elements are undone, and the class has no Commit, unlike Revit, whose rollback
    /// undoes every change made in the transaction.
    /// </summary>
    public void RollBack()
    {
        if (start is int s) document.Elements.RemoveRange(s, document.Elements.Count - s);
        start = null;
    }

    public void Dispose() => RollBack();
}

public class Document
{
    /// <summary>In order of their ids, which start at 1.</summary>
    internal readonly List<Element> Elements = [];
    internal readonly List<(Level Level, XYZ[] Outline, double Height)> Regions = [];

    internal Document(Application application, string pathName)
    {
        Application = application;
        PathName = pathName;
        Create = new(this);
        ProjectInformation = Add(new ProjectInfo());
    }

    public Application Application { get; }
    public Creation.Document Create { get; }
    public string PathName { get; }
    public string Title => Path.GetFileNameWithoutExtension(PathName);
    public bool IsFamilyDocument { get; internal set; }
    public ProjectInfo ProjectInformation { get; }
    public IEnumerable<Phase> Phases => Elements.OfType<Phase>();

    public Element? GetElement(ElementId id) => id.Value >= 1 && id.Value <= Elements.Count ? Elements[(int)id.Value - 1] : null;

    public Room? GetRoomAtPoint(XYZ point) => Elements.OfType<Room>().FirstOrDefault(r => r.IsPointInRoom(point));

    /// <summary>Nothing to do: the stand-in computes geometry when it is read.</summary>
    public void Regenerate() { }

    internal T Add<T>(T element) where T : Element
    {
        Elements.Add(element);
        element.Id = new(Elements.Count);
        element.Document = this;
        return element;
    }
}
