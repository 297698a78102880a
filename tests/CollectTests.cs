/*
 * Checks H1Collect.Run against a JSON test house whose expected figures are worked out by hand
 * from its geometry. Each test edits the house description before Model writes it to a file and
 * opens it, then reads the totals that Run returns: slab, roof and suspended-floor areas, walls
 * keyed by type and by what they adjoin, openings, per-wall frames and warnings. Changing
 * house.json means reworking the expected numbers here.
 */
using Autodesk.Revit.DB;
using EZTable.H1;

namespace EZTable.Tests;

public class CollectTests
{
    [Fact]
    public void TheTestHouseGivesTheFiguresWorkedOutByHand()
    {
        var doc = Model.Open(Model.File());
        // Run returns both the totals and the JSON payload; these tests read only the totals.
        var (t, _) = H1Collect.Run(doc, "test");
        // Living 5 x 5 m and Bedroom 3 x 5 m on the slab, under the roof; walls 2.4 m high.
        Assert.Equal(40, t.SlabArea, 6);
        // The two rooms together make an 8 × 5 m slab, so the perimeter is 2 × (8 + 5) = 26 m.
        Assert.Equal(26, t.SlabPerimeter, 6);
        Assert.Equal(40, t.Roof, 6);
        Assert.Equal(2, t.Walls.Count);
        var ext = t.Walls[("Ext", "outside")];
        // The S, N and W walls give 8 + 8 + 5 = 21 m, and 21 × 2.4 = 50.4 m² gross; the openings
        // are the 1.8 m² window plus the 1.673 m² entry door, and the roof skylight adds nothing
        // to wall openings.
        Model.Near([21, 50.4, 1.8 + 1.673], ext.Length, ext.AreaGross, ext.AreaOpenings);
        Assert.Equal((90, 140), (ext.Info.FramingMm, ext.Info.WidthMm));
        Assert.Equal("Cladding", ext.Info.ExteriorFinish);
        var garage = t.Walls[("Int", "garage")];
        // The 5 m garage wall gives 5 × 2.4 = 12 m², and it carries no counted openings.
        Model.Near([5, 12, 0], garage.Length, garage.AreaGross, garage.AreaOpenings);
        // GarageDoor prints as nothing for the first three openings, which leaves their trailing
        // space.
        Assert.Equal(
            ["W1 glazing True outside outside/heated ", "S skylight True outside heated/outside ",
             "Entry door True outside outside/heated ", "GD door False garage-outside outside/garage True"],
            t.Openings.Select(o => $"{o.Name} {o.Kind} {o.InEnvelope} {o.Adjoins} {string.Join("/", o.Sides!)} {o.GarageDoor}"));
        // Ends meet the corner walls; the garage wall makes a tee part way along S and N.
        var frames = new[] { "S", "N", "W", "G" }.Select(n => t.Frames[Model.WallId(doc, n)]).Select(f => (f.Ends, f.Tees));
        // Every wall reports two ends; only S and N have a tee, where G meets them.
        Assert.Equal([(2, 1), (2, 1), (2, 0), (2, 0)], frames);
        Assert.Empty(t.Warnings);
    }

    [Fact]
    public void AStoreyAboveTakesTheRoofOffAHeatedRoomAndFloorsOverTheGarage()
    {
        // Bed 2 sits over Living, and Study (3 × 5 = 15 m²) sits over the garage.
        var doc = Model.Open(Model.File(m =>
        {
            Model.Add(m, "levels", """{ "name": "Level 2", "elevation": 2700 }""");
            Model.Add(m, "rooms", """{ "name": "Bed 2", "level": "Level 2", "height": 2400, "outline": [[0, 0], [5000, 0], [5000, 5000], [0, 5000]] }""");
            Model.Add(m, "rooms", """{ "name": "Study", "level": "Level 2", "height": 2400, "outline": [[8110, 0], [11110, 0], [11110, 5000], [8110, 5000]] }""");
        }));
        var (t, _) = H1Collect.Run(doc, "test");
        // The roof is now 15 m² of ground-floor roof left over Bedroom plus 40 m² over the upper
        // rooms.
        Model.Near([40, 15, 0, 15 + 40], t.SlabArea, t.OverGarage, t.OverOutside, t.Roof);
        // W has a storey above it, so it is marked Lower; G has none above it.
        Assert.True(t.Frames[Model.WallId(doc, "W")].Lower);
        Assert.False(t.Frames[Model.WallId(doc, "G")].Lower);
        // The upper rooms have no walls, so their edges are 20 m (Bed 2) plus 16 m (Study) = 36 m.
        Assert.Contains("36.0 m of room edges to the outside or the garage run along room separation lines, not walls — no wall is counted there.", t.Warnings);
    }

    [Fact]
    public void ATimberFloorIsASuspendedGroundFloorWithNoSlabEdge()
    {
        // Retyping the first floor makes the whole 40 m² ground floor suspended, which leaves no
        // slab area or slab edge.
        var (t, _) = Model.Export(m => m["floors"]![0]!["type"] = "Timber joist floor");
        Model.Near([0, 0, 40], t.SlabArea, t.SlabPerimeter, t.SuspendedGround);
        // The floor type name comes back lower-cased.
        Assert.Equal(["timber joist floor"], t.GroundTypes);
        Assert.Equal("Suspended ground floor: 40.0 m²", t.Summary()[1]);
    }

    [Fact]
    public void ALiningWallCountsAsTheEnvelopeWallBehindItWithItsFraming()
    {
        // A 45 mm lining centred at x = −22.5 fills 0 to −45; the third wall moves out to x = −115
        // and is lengthened to suit, and the door moves with it.
        var doc = Model.Open(Model.File(m =>
        {
            Model.Add(m, "wallTypes", """{ "name": "Lining", "function": "interior", "layers": [{ "function": "Structure", "width": 45 }] }""");
            Model.Add(m, "walls", """{ "name": "L", "type": "Lining", "start": [-22.5, 0], "end": [-22.5, 5000], "baseLevel": "Level 1", "topLevel": "Top Plate" }""");
            m["walls"]![2]!["start"] = Model.Node("[-115, -70]");
            m["walls"]![2]!["end"] = Model.Node("[-115, 5070]");
            m["doors"]![0]!["point"] = Model.Node("[-115, 2500]");
        }));
        var (t, _) = H1Collect.Run(doc, "test");
        var ext = t.Walls[("Ext", "outside")];
        // The length stays 21 m: the lining stands for the wall behind it rather than adding to
        // it, and it supplies its own thickness.
        Model.Near([21, 45], ext.Length, ext.LiningMm!.Value);
        Assert.Contains(Model.WallId(doc, "W"), t.Frames.Keys);
        // Only the wall behind the lining gets a frame.
        Assert.DoesNotContain(Model.WallId(doc, "L"), t.Frames.Keys);
        Assert.Equal(1.8 + 1.673, ext.AreaOpenings, 6);
    }

    [Fact]
    public void ACurtainWallIsGlazingWholeAndItsOwnOpeningsAreLeftOut()
    {
        // N and G become curtain walls, and the garage room is widened to meet G at x = 8000.
        var (t, _) = Model.Export(m =>
        {
            Model.Add(m, "wallTypes", """{ "name": "Glazed", "kind": "curtain" }""");
            m["walls"]![1] = Model.Node("""{ "name": "N", "type": "Glazed", "start": [-70, 5000], "end": [11180, 5000], "baseLevel": "Level 1", "topLevel": "Top Plate" }""");
            m["walls"]![4] = Model.Node("""{ "name": "G", "type": "Glazed", "start": [8000, 0], "end": [8000, 5000], "baseLevel": "Level 1", "topLevel": "Top Plate" }""");
            m["rooms"]![2]!["outline"] = Model.Node("[[8000, 0], [11110, 0], [11110, 5000], [8000, 5000]]");
        });
        // Only the framed S and W walls remain, 8 + 5 = 13 m.
        Assert.Equal(13 * 2.4, t.Walls[("Ext", "outside")].AreaGross, 6);
        // The slab edge runs under the glazing too.
        Assert.Equal(26, t.SlabPerimeter, 6);
        // G is 5 m × 2.4 = 12 m² of glazing to the garage; the doors are filtered out of this
        // list.
        Assert.Equal(
            ["Curtain wall · Glazed glazing True outside 12", "Curtain wall · Glazed glazing True garage 12",
             "Curtain wall · Glazed glazing True outside 7.2", "S skylight True outside 0.764"],
            t.Openings.Where(o => o.Kind != "door").Select(o => $"{o.Name} {o.Kind} {o.InEnvelope} {o.Adjoins} {Math.Round(o.Area, 3)}"));
    }

    [Fact]
    public void OpeningsOfTheGarageAreOutsideTheEnvelope()
    {
        var (t, _) = Model.Export(m =>
        {
            // The second window is moved over the garage, and a side door is added on the garage's
            // E wall.
            m["windows"]![1]!["point"] = Model.Node("[9600, 2500, 3000]");
            Model.Add(m, "doors", """{ "family": "Door", "type": "Side", "width": 820, "height": 2040, "host": "E", "level": "Level 1", "point": [11180, 2500], "facing": [1, 0] }""");
        });
        Assert.Equal(
            ["S False outside garage/outside ", "GD False garage-outside outside/garage True", "Side False garage-outside outside/garage False"],
            t.Openings.Where(o => !o.InEnvelope).Select(o => $"{o.Name} {o.InEnvelope} {o.Adjoins} {string.Join("/", o.Sides!)} {o.GarageDoor}"));
        // Openings on the garage's own walls are not added to the heated-to-garage wall.
        Assert.Equal(0, t.Walls[("Int", "garage")].AreaOpenings);
    }

    [Fact]
    public void TheExistingBuildingIsWarmButLeftOut()
    {
        var (t, data) = Model.Export(m =>
        {
            // An Existing level at the same elevation, with a lounge west of the W wall.
            Model.Add(m, "levels", """{ "name": "Existing", "elevation": 0 }""");
            Model.Add(m, "rooms", """{ "name": "Lounge", "level": "Existing", "height": 2400, "outline": [[-3140, 0], [-140, 0], [-140, 5000], [-3140, 5000]] }""");
        });
        // The 5 m W wall now faces the existing building rather than outside, leaving 21 − 5 = 16
        // m.
        Assert.Equal(16, t.Walls[("Ext", "outside")].Length, 6);
        Assert.DoesNotContain(t.Openings, o => o.Name == "Entry");
        // The lounge is exported with kind "existing", but its level does not appear in the
        // payload.
        Assert.Equal("existing", (string?)data["rooms"]![3]!["kind"]);
        Assert.Single(data["levels"]!.AsArray());
        Assert.Contains("Rooms on Existing are the existing building and are left out; walls, windows and doors to it are not counted.", t.Warnings);
    }

    [Fact]
    public void AnUnplacedRoomIsLeftOutWithAWarning()
    {
        // The room has no outline, so it is not placed.
        var (t, _) = Model.Export(m => Model.Add(m, "rooms", """{ "name": "Store", "level": "Level 1", "height": 2400 }"""));
        // Only the three placed rooms are kept.
        Assert.Equal(3, t.Rooms.Count);
        Assert.Equal(["1 rooms are not placed or not enclosed and are left out."], t.Warnings);
    }

    [Fact]
    public void WallsStopAtTheLowestPointOfARakedCeiling()
    {
        // A ceiling sloping from 2300 to 3400 mm.
        var (t, _) = Model.Export(m => m["ceilings"]![0] = Model.Node("""{ "min": [0, 0, 2300], "max": [8000, 5000, 3400] }"""));
        // The wall height drops to the lowest point, 2.3 m, so the area is 21 × 2.3 = 48.3 m².
        Assert.Equal(21 * 2.3, t.Walls[("Ext", "outside")].AreaGross, 6);
        Assert.StartsWith("Some ceilings are raked", Assert.Single(t.Warnings));
    }
}
