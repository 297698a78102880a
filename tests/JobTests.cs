/*
 * Runs the whole Revit host in-process through Model.Host, typing the menu answers on standard
 * input and checking the text it prints. The tests cover export cancelled or confirmed, a model
 * without rooms, refusals, and the About links.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using EZTable.Commands;
using EZTable.H1;

namespace EZTable.Tests;

/// <summary>Each job as the stand-in Revit host runs it, the choices typed on standard input.</summary>
public class JobTests
{
    [Fact]
    public void ExportH1ShowsTheAreasReadOffTheModel()
    {
        // Picks the export, then leaves the next prompt blank, so the summary and the link offer
        // are printed and the job ends Cancelled.
        var output = Model.Host("1\n\n", Model.File());
        Assert.Contains("""
            Slab on ground: 40.0 m², perimeter 26.0 m
            Roof (ceiling area): 40.0 m²
            Wall · Ext: 50.4 m² gross − 3.5 m² openings · 90 mm framing
            Wall · Int (to the garage): 12.0 m² gross − 0.0 m² openings · 90 mm framing
            Windows and glazed doors: 1 · 1.80 m²
            Opaque doors: 1 · 1.67 m²
            Skylights: 1 · 0.76 m²
              1. Open in the BelnoRen R-value calculator
            """.ReplaceLineEndings(), output);
        Assert.Contains("Result: Cancelled", output);
    }

    [Fact]
    public void ExportH1OpensTheCalculatorPageWithTheDataInTheLink()
    {
        var file = Model.File();
        var page = Path.Combine(Path.GetTempPath(), "belnoren-h1-open.html");
        // The page is deleted first so that a file left by an earlier run cannot satisfy the test.
        File.Delete(page);
        var output = Model.Host("1\n1\n", file);
        Assert.Contains("Result: Succeeded", output);
        // With no browser available, the job writes a page that redirects to the calculator; the
        // fragment is taken from that redirect.
        var link = Regex.Match(File.ReadAllText(page), @"location\.replace\(""https://rvalue\.example/#(rv=z\.[\w-]+)""\)").Groups[1].Value;
        var sent = JsonNode.Parse(Model.Inflate(link))!.AsObject();
        // Re-running the export with the exporter string taken from the sent payload lets the two
        // JSON texts be compared exactly.
        var (_, data) = H1Collect.Run(Model.Open(file), (string)sent["source"]!["exporter"]!);
        Assert.Equal(data.ToJsonString(), sent.ToJsonString());
        Assert.Contains("Could not open a browser. Save the areas as a file instead, and drop it on https://rvalue.example/", output);
    }

    [Fact]
    public void ExportH1OnAModelWithNoRoomsPlacesTemporaryRoomsAndRemovesThem()
    {
        var file = Model.File(m =>
        {
            m.Remove("rooms");
            Model.Add(m, "regions", """{ "level": "Level 1", "height": 2400, "outline": [[0, 0], [8000, 0], [8000, 5000], [0, 5000]] }""");
            Model.Add(m, "regions", """{ "level": "Level 1", "height": 2400, "outline": [[8110, 0], [11110, 0], [11110, 5000], [8110, 5000]] }""");
            Model.Add(m, "textNotes", """{ "level": "Level 1", "point": [9000, 2500], "text": "GARAGE" }""");
        });
        // Run twice: the second export finds no rooms again, so the first left none behind.
        var output = Model.Host("1\n\n1\n\n", file);
        const string Note = "Check: The model has no rooms: 2 were placed for this export in the enclosed spaces and removed again (1 named from the text on the plans).";
        Assert.Equal(2, Regex.Matches(output, Regex.Escape(Note)).Count);
        Assert.Contains("Slab on ground: 40.0 m², perimeter 26.0 m", output);
        Assert.Contains("Wall · Int (to the garage): 12.0 m² gross", output);
        // The room note follows the summary after a blank line.
        Assert.Matches(@"Skylights: 1 · 0\.76 m²\n\nCheck: The model has no rooms", output);
    }

    [Fact]
    public void ExportH1RefusesAFamilyAndAModelWithNoHeatedRoom()
    {
        var family = Model.Host("1\n", Model.File(m => m["family"] = true));
        Assert.Contains("[BelnoRen H1]\nOpen a project model first.\nResult: Cancelled", family.ReplaceLineEndings("\n"));
        var garageOnly = Model.Host("1\n", Model.File(m =>
        {
            // Removing the first room twice leaves only the garage, and the added Store is
            // unplaced.
            m["rooms"]!.AsArray().RemoveAt(0);
            m["rooms"]!.AsArray().RemoveAt(0);
            Model.Add(m, "rooms", """{ "name": "Store", "level": "Level 1", "height": 2400 }""");
        }));
        Assert.Contains("No heated rooms are placed in the model. Found: 1 garage (Garage); 1 not placed or not enclosed.\nResult: Cancelled",
            garageOnly.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void AboutIsOfferedWithNoModelOpenAndOpensTheChosenLink()
    {
        // No model path is passed, so no document is open.
        var output = Model.Host("1\n2\n\n2\n4\n").ReplaceLineEndings("\n");
        Assert.Contains("1. Export H1 (not available)\n  2. About BelnoRen\n", output);
        // The export header never appears, so choosing it does not start the export.
        Assert.DoesNotContain("[BelnoRen H1]", output);
        Assert.Contains("  3. Code signing policy\n     " + CmdAbout.CodeSigningUrl, output);
        // Close opens nothing; the website link falls back to its address where no browser starts.
        Assert.Single(Regex.Matches(output, "Could not open a browser"));
        Assert.Contains("The address is:\n\n" + CmdAbout.HomeUrl + "\nResult: Succeeded", output);
        // About finishes Succeeded on both runs.
        Assert.Equal(2, Regex.Matches(output, "Result: Succeeded").Count);
    }
}
