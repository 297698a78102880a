/*
 * Reads H1 area totals from the active Revit project and shows them in a dialog for checking. The
 * user then either opens the web calculator or saves the data as a JSON file. Execute only wraps
 * Run, so any unexpected exception appears as a dialog and the command returns Failed. If the
 * model has no placed rooms, temporary rooms are placed inside a transaction that is always rolled
 * back. A note about this is added to both the totals and the JSON data.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using EZTable.H1;
using EZTable.UI;
using WinForms = System.Windows.Forms;

namespace EZTable.Commands;

/// <summary>
/// Reads the H1 areas off the model and either opens them in the R-value
/// calculator or saves them as a file.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class CmdExportH1 : IExternalCommand
{
    private const string Title = "BelnoRen H1";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            return Run(commandData);
        }
        catch (Exception e)
        {
            TaskDialog.Show(Title, "The export stopped:\n\n" + e);
            return Result.Failed;
        }
    }

    private static Result Run(ExternalCommandData commandData)
    {
        // ActiveUIDocument is null when no document is open. Family documents are refused as well.
        Document? doc = commandData.Application.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
        {
            TaskDialog.Show(Title, "Open a project model first.");
            return Result.Cancelled;
        }

        Version? version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // The assembly version is embedded as major.minor.build, so version 1.4.2 gives "H1 export
        // 1.4.2".
        string exporter = $"BelnoRen for Revit · H1 export {version!.Major}.{version.Minor}.{version.Build}";

        H1Totals totals;
        JsonObject data;
        try
        {
            // If the temporary-room attempt also throws NoRoomsException, the outer catch shows
            // its message and returns Cancelled instead of Failed.
            try
            {
                (totals, data) = H1Collect.Run(doc, exporter);
            }
            catch (NoRoomsException e)
            {
                // No placed rooms: place temporary ones just for this run.
                (totals, data) = WithTemporaryRooms(doc, exporter, e);
            }
        }
        catch (NoRoomsException e)
        {
            TaskDialog.Show(Title, e.Message);
            return Result.Cancelled;
        }
        catch (Exception e)
        {
            TaskDialog.Show(Title, "The export stopped:\n\n" + e);
            return Result.Failed;
        }

        // An empty WallOrder adds a hint about wall-bounded rooms and the GARAGE name. Each
        // warning becomes its own "Check:" paragraph.
        TaskDialog qualityCheck = new(Title)
        {
            MainInstruction = "H1 areas read off the model",
            MainContent =
                "Overall internal dimensions (H1/AS1 2.1.2.10). The R-values are chosen in the calculator.\n\n"
                + string.Join("\n", totals.Summary())
                + (totals.WallOrder.Count == 0
                    ? "\n\nNo envelope walls were found — are the rooms bounded by walls, and the garage named GARAGE?"
                    : "")
                + string.Concat(totals.Warnings.Select(w => "\n\nCheck: " + w)),
            CommonButtons = TaskDialogCommonButtons.Close,
        };
        qualityCheck.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
            "Open in the BelnoRen R-value calculator",
            "Your browser opens rvalue.example with these areas filled in.");
        qualityCheck.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
            "Save as a file…",
            "An H1 file to keep or send — drop it on the calculator's simple mode.");
        qualityCheck.DefaultButton = TaskDialogResult.CommandLink1;

        // Closing the dialog without choosing a link returns Cancelled. A chosen link returns
        // Succeeded, even if the save dialog is then cancelled.
        switch (qualityCheck.Show())
        {
            case TaskDialogResult.CommandLink1:
                OpenCalculator(data);
                break;
            case TaskDialogResult.CommandLink2:
                Save(doc, data, commandData.Application.MainWindowHandle);
                break;
            default:
                return Result.Cancelled;
        }

        return Result.Succeeded;
    }

    /// <summary>
    /// Places temporary rooms in the model's enclosed spaces, runs the export,
    /// and rolls the rooms back again, so nothing in the model changes.
    /// </summary>
    private static (H1Totals Totals, JsonObject Data) WithTemporaryRooms(
        Document doc, string exporter, NoRoomsException original)
    {
        // The transaction is rolled back in the finally block even on success, so the placed rooms
        // exist only while H1Collect.Run reads the model.
        using (Transaction txn = new(doc, "BelnoRen H1 - temporary rooms"))
        {
            txn.Start();
            try
            {
                (int rooms, int named) = H1Collect.TempRooms(doc);
                // Rethrowing the first exception means the message the user sees is the one from
                // the original attempt.
                if (rooms == 0) throw original;
                (H1Totals totals, JsonObject data) = H1Collect.Run(doc, exporter);
                string note = $"The model has no rooms: {rooms} were placed for this export in the " +
                    $"enclosed spaces and removed again ({named} named from the text on the plans). " +
                    "Spaces with no text count as heated — a garage needs GARAGE written in it. " +
                    "Placing rooms in the model gives you control of this.";
                // The note goes to index 0 in both the totals and the JSON "warnings" array, so it
                // comes first in the dialog and in the saved file.
                totals.Warnings.Insert(0, note);
                ((JsonArray)data["warnings"]!).Insert(0, note);
                return (totals, data);
            }
            finally
            {
                txn.RollBack();
            }
        }
    }

    private static void OpenCalculator(JsonObject data)
    {
        // The data travels in the URL fragment, which browsers do not send to the server.
        string link = $"https://rvalue.example/#{H1Model.LinkFragment(data)}";
        string html = H1Model.RedirectPage(link);
        // The file name in the temp folder is fixed, so each run overwrites the previous page.
        string page = Path.Combine(Path.GetTempPath(), "belnoren-h1-open.html");
        try
        {
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(page, html, new UTF8Encoding(false));
            // UseShellExecute opens the page with the default handler for .html files.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(page)
                { UseShellExecute = true });
        }
        catch (Exception)
        {
            TaskDialog.Show(Title, "Could not open a browser. Save the areas as a file instead, and drop "
                + "it on https://rvalue.example/");
        }
    }

    private static void Save(Document doc, JsonObject data, nint revitWindow)
    {
        // The file name comes from the project name, else the project address, else the document
        // title, else "Project".
        string name = (string?)(data["project"] as JsonObject)?["name"]
            ?? (string?)(data["project"] as JsonObject)?["address"]
            ?? doc.Title ?? "Project";
        // Each run of characters not allowed in Windows file names becomes one space, so "Lot 3/4"
        // becomes "Lot 3 4".
        name = Regex.Replace(name, @"[\\/:*?""<>|]+", " ").Trim();

        using WinForms.SaveFileDialog dialog = new()
        {
            Filter = "BelnoRen H1 file (*.json)|*.json",
            Title = "Save the H1 areas",
            FileName = (name.Length > 0 ? name : "Project") + " H1.json",
        };
        // Passing Revit's window handle makes the dialog modal to Revit. Cancelling returns
        // without writing anything.
        if (dialog.ShowDialog(new RevitWindow.Handle(revitWindow)) != WinForms.DialogResult.OK) return;

        File.WriteAllText(dialog.FileName, H1Model.Dumps(data), new UTF8Encoding(false));
        TaskDialog.Show(Title, "Saved:\n" + dialog.FileName
            + "\n\nDrop it on the calculator's simple mode at https://rvalue.example/");
    }
}
