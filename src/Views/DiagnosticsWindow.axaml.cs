/*
 * Shows the diagnostics view, whose view model gets this window's clipboard and Close method along
 * with the service, report path and version.
 */
using Avalonia.Controls;
using DalvaVia.Services;
using DalvaVia.ViewModels;

namespace DalvaVia.Views;

public partial class DiagnosticsWindow : Window
{
    public DiagnosticsWindow(DiagnosticsService service, string errorReportPath, string launcherVersion)
    {
        InitializeComponent();
        DataContext = new DiagnosticsViewModel(service, Clipboard, Close, errorReportPath, launcherVersion);
    }

    /// <summary>
    /// The parameterless constructor uses a localhost service, an empty report path and the version
    /// "design".
    /// </summary>
    public DiagnosticsWindow() : this(
        new DiagnosticsService("https://localhost:5001", "localhost", 7777, ".", ""), "", "design")
    {
    }
}
