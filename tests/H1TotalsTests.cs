/*
 * Exercises H1Totals directly, without a model: merging wall rows by key, merging frames per wall
 * id, pairing openings with frames, removing repeated warnings, and the ordering of the payload
 * and the summary.
 */
using EZTable.H1;

namespace EZTable.Tests;

public class H1TotalsTests
{
    /// <summary>
    /// The two infos differ only in framing, so a test can tell which one a merged wall row keeps.
    /// </summary>
    static readonly WallInfo Framed = new() { FramingMm = 90 }, Other = new() { FramingMm = 140 };

    [Fact]
    public void WallsAreKeyedByTypeAndAdjoinsAndKeepTheirFirstInfoAndLining()
    {
        var t = new H1Totals();
        t.Wall("Ext", "outside", "L1", 4, 2.4, Framed);
        t.Wall("Ext", "garage", "L1", 3, 2.4, Framed);
        t.Wall("Ext", "outside", "L2", 2, 2.5, Other, liningMm: 45);
        t.Wall("Ext", "outside", "L2", 1, 2.5, Other, liningMm: 70);
        var ext = t.Walls[("Ext", "outside")];
        // Ext/garage is a separate key from Ext/outside, so there are two rows.
        Assert.Equal(2, t.WallOrder.Count);
        Assert.Same(Framed, ext.Info);
        Assert.Equal(45, ext.LiningMm);
        // The length is 4 + 2 + 1 = 7 and the gross area is 4 × 2.4 + 3 × 2.5 = 17.1; Levels["L2"]
        // holds length 3 and area 7.5.
        Model.Near([7, 4 * 2.4 + 3 * 2.5, 3, 7.5], ext.Length, ext.AreaGross, ext.Levels["L2"][0], ext.Levels["L2"][1]);
    }

    [Fact]
    public void FramesMergePerWallAndPairWithOpeningsRecordedAfterThem()
    {
        var t = new H1Totals();
        // This opening is recorded before its wall or frame exists.
        var early = new OpeningRec { InEnvelope = true, HostId = 7, WidthMm = 600, HeightMm = 600, Area = .36 };
        t.Opening(early, "Ext", "outside");
        t.Wall("Ext", "outside", "L1", 4, 2.4, Framed);
        t.Frame(7, "Ext", "outside", 4, 2.4, lower: true);
        t.Frame(7, "Other", "garage", 1, 2.7);
        t.Opening(new OpeningRec { InEnvelope = true, HostId = 7, WidthMm = 1200, HeightMm = 1500, SillMm = 900, Area = 1.8 }, "Ext", "outside");
        t.Opening(new OpeningRec { InEnvelope = false, HostId = 7, WidthMm = 2400, HeightMm = 2100, Area = 5.04 }, "Ext", "outside");
        var frame = t.Frames[7];
        // The frame keeps its first key, adds the lengths (4 + 1), takes the larger height and
        // keeps Lower once set.
        Assert.Equal((("Ext", "outside"), 5.0, 2.7, true), (frame.Key, frame.Length, frame.Height, frame.Lower));
        // Only the envelope opening recorded after the frame is paired, as width, height and sill.
        Assert.Equal([[1200, 1500, 900]], frame.Openings);
        // The early 0.36 m² opening is not counted because its wall row did not exist yet.
        Assert.Equal(1.8, t.Walls[("Ext", "outside")].AreaOpenings);
    }

    [Fact]
    public void WarningsAreKeptOnceInOrder()
    {
        var t = new H1Totals();
        foreach (var w in new[] { "b", "a", "b" }) t.Warn(w);
        Assert.Equal(["b", "a"], t.Warnings);
    }

    [Fact]
    public void FacadesComeFirstThenTheLargerInThePayloadAndTheSummary()
    {
        // Outside walls come before the garage wall, and within each group the longer comes first.
        var t = new H1Totals { SlabArea = 40, SlabPerimeter = 26, OverGarage = 15, Roof = 55 };
        t.Wall("Int", "garage", "L1", 10, 2.4, new WallInfo());
        t.Wall("Small", "outside", "L1", 2, 2.4, new WallInfo());
        t.Wall("Big", "outside", "L1", 20, 2.4, Framed);
        t.Opening(new OpeningRec { Kind = "glazing", InEnvelope = true, Area = 1.8 });
        t.Opening(new OpeningRec { Kind = "glazing", InEnvelope = true, Area = 0.54 });
        t.Opening(new OpeningRec { Kind = "door", InEnvelope = false, Area = 5.04 });
        var data = t.Payload(new(), new());
        Assert.Equal(["Big", "Small", "Int"], data["walls"]!.AsArray().Select(w => (string)w!["type"]!));
        Assert.Equal(3, data["openings"]!.AsArray().Count);
        // Framing is printed only where it is set; the glazing line adds 1.8 + 0.54 = 2.34, and
        // the non-envelope door is in the payload but not in this summary.
        Assert.Equal([
            "Slab on ground: 40.0 m², perimeter 26.0 m",
            "Floor over the garage: 15.0 m²",
            "Roof (ceiling area): 55.0 m²",
            "Wall · Big: 48.0 m² gross − 0.0 m² openings · 90 mm framing",
            "Wall · Small: 4.8 m² gross − 0.0 m² openings",
            "Wall · Int (to the garage): 24.0 m² gross − 0.0 m² openings",
            "Windows and glazed doors: 2 · 2.34 m²",
        ], t.Summary());
    }
}
