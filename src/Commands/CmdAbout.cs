using System;
using System.Diagnostics;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace EZTable.Commands
{
    /// A small dialog that puts the privacy policy, this project and the help
    /// page one click away. Following link commands opens the browser; the
    /// dialog itself opens nothing.
    [Transaction(TransactionMode.ReadOnly)]
    public class CmdAbout : IExternalCommand
    {
        public const string PrivacyUrl = "https://www.belnoren.example/for-revit-privacy.html";
        public const string CodeSigningUrl = "https://www.belnoren.example/code-signing.html";
        public const string HomeUrl = "https://www.belnoren.example/for-revit.html";
        public const string HelpUrl = "https://www.belnoren.example/for-revit-help.html";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;

            var dialog = new TaskDialog("About BelnoRen")
            {
                MainInstruction = "BelnoRen for Revit " + version.Major + "." + version.Minor + "." + version.Build,
                MainContent =
                    "Excel tables into Revit, and the H1 areas off the model for the BelnoRen R-value calculator."
                    + "\n\nA free plug-in from BelnoRen. It makes no network connections and collects no personal information. "
                    + "Export H1 opens the calculator in your browser with the areas in the address after #, which the browser does not send to any server.",
                CommonButtons = TaskDialogCommonButtons.Close,
                DefaultButton = TaskDialogResult.Close,
            };
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Help", HelpUrl);
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Privacy policy", PrivacyUrl);
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Code signing policy", CodeSigningUrl);
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "Website", HomeUrl);

            // Maps each link back to the same address it shows as supporting text, so the links
            // above and this switch must change together. Close or dismissing the dialog gives null
            // and nothing opens.
            string url = dialog.Show() switch
            {
                TaskDialogResult.CommandLink1 => HelpUrl,
                TaskDialogResult.CommandLink2 => PrivacyUrl,
                TaskDialogResult.CommandLink3 => CodeSigningUrl,
                TaskDialogResult.CommandLink4 => HomeUrl,
                _ => null,
            };

            // On .NET 8 UseShellExecute is what gets the url handed to the
            // default browser rather than nothing happening.
            if (url != null)
            {
                // Any failure to start the browser falls back to showing the address, so the user
                // can still copy it.
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception)
                {
                    TaskDialog.Show("About BelnoRen", "Could not open a browser. The address is:\n\n" + url);
                }
            }

            // Succeeds even when nothing was chosen or the browser failed, so Revit never reports
            // an error for this command.
            return Result.Succeeded;
        }
    }

    /// Help and About stay available on whatever tab is open.
    public class AlwaysAvailable : IExternalCommandAvailability
    {
        /// <summary>
        /// Returns true whatever the context, including when no document is open.
        /// </summary>
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) => true;
    }
}
