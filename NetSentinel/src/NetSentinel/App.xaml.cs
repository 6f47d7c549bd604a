using System.Windows;

namespace NetSentinel;

/// <summary>The application: picks the saved language, then opens the main window (StartupUri).</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Localization.Apply(AppSettings.Load().Language);
    }
}
