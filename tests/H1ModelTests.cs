/*
 * Pins the H1Model classification helpers with inputs chosen to show which rule wins when several
 * could apply, where numeric limits fall, and how the link fragment and the indented dump are
 * formed.
 */
using System.Text.Json.Nodes;
using EZTable.H1;

namespace EZTable.Tests;

public class H1ModelTests
{
    [Fact]
    public void RoomKindsPutVoidBeforeGarageBeforeOutside()
    {
        // Void is matched ahead of garage, and garage ahead of outside; "Decking store" and null
        // both end up heated.
        Assert.Equal(
            ["void", "void", "garage", "garage", "outside", "outside", "heated", "heated", "heated"],
            new[] { "Void over garage", "Sub floor", "Double GARAGE", "Carport", "Deck", "Covered outdoor", "Living", "Decking store", null }
                .Select(H1Model.RoomKind));
        // Warm and Ours differ only on "existing", which is warm but not ours.
        Assert.Equal([true, true, true, false, false], new[] { "heated", "void", "existing", "garage", "outside" }.Select(H1Model.Warm));
        Assert.Equal([true, true, false], new[] { "heated", "void", "existing" }.Select(H1Model.Ours));
    }

    [Fact]
    public void FloorKindsLetSlabWordsWin()
    {
        // A slab word wins even when a timber type comes first, blank names are passed over, and
        // null means neither word was found.
        Assert.Equal("slab", H1Model.FloorKind(["Timber joist", "Concrete Slab"]));
        Assert.Equal("timber", H1Model.FloorKind(["", "Particleboard on joists"]));
        Assert.Null(H1Model.FloorKind(["Generic 300mm"]));
    }

    [Fact]
    public void OpeningKindsAndGarageDoors()
    {
        // The onRoof flag, or a roof-window type name, makes the opening a skylight whatever its
        // category.
        Assert.Equal("skylight", H1Model.OpeningKind("window", "Fixed", "600", onRoof: true));
        Assert.Equal("skylight", H1Model.OpeningKind("door", "VELUX", "Roof window", false));
        Assert.Equal("glazing", H1Model.OpeningKind("window", "Awning", "1200", false));
        Assert.Equal("glazing", H1Model.OpeningKind("door", "Sliding door", "2 panel", false));
        Assert.Equal("door", H1Model.OpeningKind("door", "Single flush", "820", false));
        // A garage door is found by name or by its height; 2100 passes and 2090 does not.
        Assert.True(H1Model.IsGarageDoor("Roller door", "1800", 1800));
        Assert.True(H1Model.IsGarageDoor("Door", "Double", 2100));
        Assert.False(H1Model.IsGarageDoor("Door", "Double", 2090));
    }

    [Fact]
    public void FramingSnapsToStudDepthsWithin12mm()
    {
        // Each value snaps to the nearest stud depth within 12 mm: 95 → 90, 130 → 140, 252 → 240
        // (12 off); zero and negative values give null.
        Assert.Equal([90, 140, 115, 240, null, null], new[] { 95, 130, 115.4, 252, 0, -5 }.Select(H1Model.FramingMm));
    }

    [Fact]
    public void TheLinkFragmentInflatesBackToTheSameJsonAndDumpsIsIndentedUnescaped()
    {
        var data = new JsonObject { ["project"] = new JsonObject { ["name"] = "Lot 3 — Ōtaki" }, ["area"] = 12.5 };
        var fragment = H1Model.LinkFragment(data);
        // The fragment is the rv=z. prefix followed only by URL-safe base64 characters.
        Assert.Matches("^rv=z\\.[A-Za-z0-9_-]+$", fragment);
        Assert.Equal(data.ToJsonString(), Model.Inflate(fragment));
        // Dumps indents by two spaces and writes the dash and macron as they are, not as escapes.
        Assert.Equal("{\n  \"project\": {\n    \"name\": \"Lot 3 — Ōtaki\"\n  },\n  \"area\": 12.5\n}", H1Model.Dumps(data).ReplaceLineEndings("\n"));
    }
}
