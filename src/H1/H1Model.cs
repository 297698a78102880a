/*
 * Maps free-text names from a building model onto the fixed vocabulary of the H1 payload, then
 * serializes that payload. Rooms, floors and openings are classified by case-insensitive regexes
 * or keyword lists where the first matching test wins, and wall cores snap to nominal framing
 * depths.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace EZTable.H1;

/// <summary>Canonical vocabulary of the H1 data contract.</summary>
internal static class H1Model
{
    public const string Format = "belnoren-h1";
    public const int FormatVersion = 1;
    public const string Calculator = "https://calculator.example/";
    public const string Heated = "heated", Garage = "garage", Outside = "outside", Void = "void", Existing = "existing";

    public static readonly Regex ExistingLevel = new(@"\bexist", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    static readonly Regex GarageRx = new(@"garage|carport", I);
    static readonly Regex OutdoorRx = new(@"\b(deck|porch|patio|balcony|terrace|veranda|verandah|yard|courtyard|alfresco|pergola|loggia|covered\s+(area|outdoor)|outdoor|external|entry\s+porch|bin\s+store)\b", I);
    static readonly Regex NoneRx = new(@"\b(void|open\s+to\s+below|roof\s+space|ceiling\s+space|sub\s*floor|crawl\s*space)\b", I);
    static readonly Regex GlazedDoorRx = new(@"glaz|glass|slid|stacker|french|bi-?fold|patio|\blite\b|(half|full|side)\s*light", I);
    static readonly Regex SkylightRx = new(@"sky\s*light|roof\s*(window|light)|velux", I);
    static readonly Regex GarageDoorRx = new(@"garage|sectional|roller|tilt", I);
    public static readonly string[] SlabLike = ["slab", "raft", "concrete", "pod", "firth", "maxraft"];
    public static readonly string[] TimberLike = ["timber", "joist", "bearer", "ply", "particle"];

    static readonly JsonSerializerOptions Pretty = new()
        { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Void is tested before garage and garage before outdoor, so "Garage void" is void and "Garage
    /// deck" is garage; null or unmatched names are heated.
    /// </summary>
    public static string RoomKind(string? name)
    {
        var n = name ?? "";
        if (NoneRx.IsMatch(n)) return Void;
        if (GarageRx.IsMatch(n)) return Garage;
        if (OutdoorRx.IsMatch(n)) return Outside;
        return Heated;
    }

    /// <summary>
    /// Warm includes existing space; Ours keeps only new heated space and voids.
    /// </summary>
    public static bool Warm(string kind) => kind is Heated or Void or Existing;
    public static bool Ours(string kind) => kind is Heated or Void;

    /// <summary>slab / timber / null — foundation family-type words, observationally.</summary>
    public static string? FloorKind(IEnumerable<string> typeNames)
    {
        var names = typeNames.Where(t => !string.IsNullOrEmpty(t)).Select(t => t.ToLowerInvariant()).ToList();
        // Slab words win over timber across all names, so ["Timber bearer", "Concrete slab"] gives
        // "slab"; matching is by substring.
        if (names.Any(t => SlabLike.Any(t.Contains))) return "slab";
        if (names.Any(t => TimberLike.Any(t.Contains))) return "timber";
        return null;
    }

    public static string OpeningKind(string category, string family, string typeName, bool onRoof)
    {
        var hay = family + " " + typeName;
        // A roof host or a skylight name beats category; windows are always glazing, and other
        // openings are doors unless the name looks glazed, as "Sliding Door" does.
        if (onRoof || SkylightRx.IsMatch(hay)) return "skylight";
        if (category == "window") return "glazing";
        return GlazedDoorRx.IsMatch(hay) ? "glazing" : "door";
    }

    public static bool IsGarageDoor(string family, string typeName, double widthMm)
    {
        var hay = family + " " + typeName;
        // A door 2100 mm or wider counts as a garage door whatever its name.
        return GarageDoorRx.IsMatch(hay) || widthMm >= 2100;
    }

    public static int? FramingMm(double coreMm)
    {
        if (coreMm <= 0) return null;
        // The first nominal depth within 12 mm wins, so 80 gives 70, 100 gives 90, and 115 (25 mm
        // from both 90 and 140) stays 115.
        foreach (var d in new[] { 70, 90, 140, 190, 240 })
            if (Math.Abs(coreMm - d) <= 12) return d;
        return (int)Math.Round(coreMm);
    }

    public static double R(double x, int nd = 2) => Math.Round(x, nd);

    public static string Dumps(JsonObject data) => data.ToJsonString(Pretty);

    /// <summary>#rv=z.… fragment: the calculator's own permalink format (base64url(zlib(json))).</summary>
    public static string LinkFragment(JsonObject data)
    {
        // Compact rather than indented JSON keeps the fragment short.
        var raw = Encoding.UTF8.GetBytes(data.ToJsonString());
        using var ms = new MemoryStream();
        // Disposing the compressor before ToArray flushes its final block; leaveOpen keeps the
        // stream readable after that.
        using (var z = new ZLibStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            z.Write(raw, 0, raw.Length);
        // Base64 becomes URL-safe by dropping padding and mapping + and / to - and _.
        var b64 = Convert.ToBase64String(ms.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return "rv=z." + b64;
    }

    /// <summary>
    /// Serializing the URL gives a quoted JavaScript string whose default escaping covers &lt; and
    /// quotes, so the URL cannot end the script early.
    /// </summary>
    public static string RedirectPage(string url) =>
        "<!doctype html><meta charset=\"utf-8\"><title>BelnoRen H1</title>" +
        "<p style=\"font:15px sans-serif\">Opening the BelnoRen R-value calculator…</p>" +
        "<script>location.replace(" + JsonSerializer.Serialize(url) + ")</script>";
}
