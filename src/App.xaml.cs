/*
 * Starts the WPF application and switches the ModernWpf application-wide theme to dark once base
 * startup has run.
 */
using System.Windows;
using ModernWpf;

namespace DorlaLia;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        
        // Set dark theme
        ThemeManager.Current.ApplicationTheme = ApplicationTheme.Dark;
    }
}
