// A stand-in for Revit's API: rooms, their boundaries, and placing new rooms in enclosed regions.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }

    /// <summary>The stand-in's room outlines are always the finish faces.</summary>
    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
    }

    public class BoundarySegment(Curve curve, ElementId elementId)
    {
        public ElementId ElementId { get; } = elementId;
        public Curve GetCurve() => curve;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : Element
    {
        /// <summary>In plan; null when the room is not placed.</summary>
        internal XYZ[]? Outline;
        internal double Height;

        public Level Level => (Level)Document.GetElement(LevelId)!;
        public override string Name => get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "";
        public double Area => Outline == null ? 0 : Plan.Area(Outline);
        /// <summary>
        /// Computed here as a point inside the outline at the room's base, while Revit keeps the
        /// point where the room was placed.
        /// </summary>
        public override Location? Location => Outline == null ? null : new LocationPoint(Plan.Inside(Outline, Base));
        double Base => Level.Elevation + get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET)!.AsDouble();

        public bool IsPointInRoom(XYZ point) =>
            Outline != null && Base <= point.Z && point.Z <= Base + Height && Plan.Contains(Outline, point);

        public override BoundingBoxXYZ? get_BoundingBox(View? view) => Outline == null ? null : new()
        {
            Min = new(Outline.Min(p => p.X), Outline.Min(p => p.Y), Base),
            Max = new(Outline.Max(p => p.X), Outline.Max(p => p.Y), Base + Height),
        };

        /// <summary>One loop along the outline, each edge naming the wall whose face it runs along.</summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            // Gives a single loop with one segment per outline edge, while Revit adds a loop for
            // each island inside the room and splits edges where the bounding element changes.
            if (Outline == null) return [];
            var loop = new List<BoundarySegment>();
            for (var i = 0; i < Outline.Length; i++)
            {
                var (a, b) = (Outline[i], Outline[(i + 1) % Outline.Length]);
                var edge = new Curve(new(a.X, a.Y, Base), new(b.X, b.Y, Base));
                loop.Add(new(edge, WallAlong(edge)?.Id ?? ElementId.InvalidElementId));
            }
            return [loop];
        }

        /// <summary>The wall parallel to the edge, beside the room's height, whose face lies
        /// within 10 mm of the edge's middle.</summary>
        Wall? WallAlong(Curve edge)
        {
            var d = edge.ComputeDerivatives(0, false).BasisX;
            var mid = edge.Evaluate(.5, true);
            return Document.Elements.OfType<Wall>()
                .Where(w => w.Top > Base && w.Bottom < Base + Height)
                .Select(w => (Wall: w, Line: ((LocationCurve)w.Location!).Curve))
                .Where(w => Math.Abs(w.Line.ComputeDerivatives(0, false).BasisX.DotProduct(d)) > .999)
                .Select(w => (w.Wall, Off: Math.Abs(w.Line.Project(new(mid.X, mid.Y, w.Line.GetEndPoint(0).Z)).Distance - w.Wall.Width / 2)))
                .Where(w => w.Off < 10 / 304.8)
                .OrderBy(w => w.Off)
                .FirstOrDefault().Wall;
        }

        internal static Room Place(Document doc, Level level, string name, string number, double lowerOffset, double height, XYZ[]? outline)
        {
            var room = doc.Add(new Room { CategoryId = BuiltInCategory.OST_Rooms, LevelId = level.Id, Outline = outline, Height = height });
            room.Set(BuiltInParameter.ROOM_NAME, name);
            room.Set(BuiltInParameter.ROOM_NUMBER, number);
            room.Set(BuiltInParameter.ROOM_LOWER_OFFSET, lowerOffset);
            return room;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public class Document(DB.Document document)
    {
        /// <summary>
        /// The phase is ignored, and neither form needs an open transaction here, while Revit's
        /// does.
        /// </summary>
        public ICollection<ElementId> NewRooms2(Level level, Phase phase) => NewRooms2(level);

        /// <summary>A room named "Room" in each enclosed region of the level that holds no placed room.</summary>
        public ICollection<ElementId> NewRooms2(Level level)
        {
            var ids = new List<ElementId>();
            foreach (var (_, outline, height) in document.Regions.Where(r => r.Level.Id == level.Id))
            {
                var inside = Plan.Inside(outline, level.Elevation);
                var rooms = document.Elements.OfType<Room>().ToList();
                if (rooms.Any(r => r.LevelId == level.Id && r.Outline != null && Plan.Contains(r.Outline, inside))) continue;
                ids.Add(Room.Place(document, level, "Room", (rooms.Count + 1).ToString(), 0.0, height, outline).Id);
            }
            return ids;
        }
    }
}
