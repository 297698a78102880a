/*
 * Test helpers that build edited copies of house.json, open them through the Revit API
 * Application, run H1Collect on them or run the host program with scripted console input, and
 * decode link fragments. Each File call leaves a new file in the base directory.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using EZTable.H1;

namespace EZTable.Tests;

/// <summary>The test house, changed as a test needs, opened through the Revit stand-in.</summary>
static class Model
{
    public static string File(Action<JsonObject>? change = null)
    {
        var model = (JsonObject)Node(System.IO.File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "house.json")));
        change?.Invoke(model);
        // A GUID name gives every edited model a file of its own, so concurrent tests do not
        // overwrite each other.
        var path = Path.Combine(AppContext.BaseDirectory, $"h1-test-{Guid.NewGuid():N}.json");
        System.IO.File.WriteAllText(path, model.ToJsonString());
        return path;
    }

    public static Document Open(string path) => new Application().OpenDocumentFile(path);

    public static (H1Totals Totals, JsonObject Data) Export(Action<JsonObject>? change = null) => H1Collect.Run(Open(File(change)), "test");

    public static JsonNode Node(string json) => JsonNode.Parse(json)!;

    /// <summary>
    /// Creates the named list if the model does not have one yet.
    /// </summary>
    public static void Add(JsonObject model, string list, string json) =>
        (model[list] ??= new JsonArray()).AsArray().Add(Node(json));

    /// <summary>
    /// Compares element by element within 1e-6; the two arrays must also be the same length.
    /// </summary>
    public static void Near(double[] expected, params double[] actual) =>
        Assert.Equal(expected, actual, (a, b) => Math.Abs(a - b) < 1e-6);

    /// <summary>
    /// Throws if no wall has that name.
    /// </summary>
    public static long WallId(Document doc, string name) =>
        new FilteredElementCollector(doc).OfClass(typeof(Wall)).First(w => w.Name == name).Id.Value;

    /// <summary>The JSON that an rv=z. link fragment carries.</summary>
    public static string Inflate(string fragment)
    {
        // Strips the prefix and turns base64url back into standard base64.
        var b64 = fragment["rv=z.".Length..].Replace('-', '+').Replace('_', '/');
        // Restores the padding: a 10-character string gets (4 − 2) % 4 = 2 '=' signs, and a
        // 12-character string gets none.
        var zipped = Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
        using var z = new ZLibStream(new MemoryStream(zipped), CompressionMode.Decompress);
        using var text = new StreamReader(z, Encoding.UTF8);
        return text.ReadToEnd();
    }

    /// <summary>Runs the stand-in Revit host on the model file, the answers given on standard input.</summary>
    public static string Host(string input, params string[] args)
    {
        var output = new StringWriter();
        // The real console reader and writer are saved so that they can be put back in the finally
        // block, even if the host throws.
        var (stdin, stdout) = (Console.In, Console.Out);
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        // The args array is passed as the entry point's single parameter.
        try { Assembly.Load("Revit").EntryPoint!.Invoke(null, [args]); }
        finally { Console.SetIn(stdin); Console.SetOut(stdout); }
        return output.ToString();
    }
}
