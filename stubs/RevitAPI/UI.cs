// A stand-in for Revit's API: the application, the add-in interfaces, and TaskDialog as a console prompt.
using System.Diagnostics;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        /// <summary>
        /// The mode is not kept, so nothing stops a ReadOnly command from changing the model, which
        /// Revit refuses.
        /// </summary>
        public TransactionAttribute(TransactionMode mode) { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>
        /// Always "2025" here, while Revit reports its own version.
        /// </summary>
        public string VersionNumber => "2025";

        /// <summary>Reads a model file: see ModelFile.</summary>
        public Document OpenDocumentFile(string path) => ModelFile.Open(this, path);
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData(UIApplication application)
    {
        public UIApplication Application { get; } = application;
    }

    public class UIDocument(Document document)
    {
        public Document Document { get; } = document;
    }

    public class UIApplication(Application application)
    {
        public UIDocument? ActiveUIDocument { get; private set; }
        public nint MainWindowHandle => Process.GetCurrentProcess().MainWindowHandle;

        public UIDocument OpenAndActivateDocument(string path) =>
            ActiveUIDocument = new(application.OpenDocumentFile(path));
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogResult
    {
        None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8,
        CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004,
    }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    /// <summary>
    /// Prints its texts and its command links numbered from 1, and reads the number chosen from
    /// standard input; an empty line, or the end of the input, closes it. A dialog with no
    /// command links has nothing to choose, and closes at once.
    /// </summary>
    public class TaskDialog(string title)
    {
        readonly List<(TaskDialogCommandLinkId Id, string Text, string Supporting)> links = [];

        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingText) =>
            links.Add((id, mainContent, supportingText));

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public TaskDialogResult Show()
        {
            Console.WriteLine($"[{title}]");
            foreach (var text in new[] { MainInstruction, MainContent }.Where(t => t.Length > 0)) Console.WriteLine(text);
            for (var i = 0; i < links.Count; i++) Console.WriteLine($"  {i + 1}. {links[i].Text}\n     {links[i].Supporting}");
            // CommonButtons and DefaultButton are never shown or returned, while Revit's dialog
            // offers those buttons and returns the one pressed.
            if (links.Count == 0) return TaskDialogResult.Close;
            Console.Write($"Choose 1 to {links.Count}, or an empty line to close: ");
            var n = int.TryParse(Console.ReadLine(), out var k) ? k : 0;
            return n >= 1 && n <= links.Count ? (TaskDialogResult)links[n - 1].Id : TaskDialogResult.Close;
        }
    }
}
