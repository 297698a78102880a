using WinForms = System.Windows.Forms;

namespace EZTable.UI;

/// <summary>Revit's main window, as the owner of the dialogs the add-in opens.</summary>
public static class RevitWindow
{
    /// <summary>A Windows Forms owner over Revit's main window handle.</summary>
    public sealed class Handle(nint handle) : WinForms.IWin32Window
    {
        nint WinForms.IWin32Window.Handle => handle;
    }
}
