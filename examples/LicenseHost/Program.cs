// Example host: does the part of a desktop application that bundles the licensing library, and no more.
using System.Windows;
using System.Windows.Controls;
using DALRIRIO.Licensing;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        using var license = new LicenseService("Retirement Planner");
        app.Startup += (_, _) =>
        {
            // The start-up check; when it does not allow use, the license window decides.
            if (!license.CheckAndSynchronize().AllowsAppUse)
            {
                var viewModel = new LicenseViewModel(license, onChanged: license.CloseHostIfTestKeyBlocked);
                new LicenseWindow(viewModel).ShowDialog();
                // A window dismissed while the licence still blocks use ends the host.
                if (!license.Status.AllowsAppUse)
                {
                    app.Shutdown();
                    return;
                }
            }

            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            app.MainWindow = new Window
            {
                Title = license.ApplicationName,
                Width = 480,
                Height = 200,
                Content = new TextBlock { Text = $"{license.Status.Caption}: the application runs.", Margin = new Thickness(24) }
            };
            app.MainWindow.Show();
        };
        app.Run();
    }
}
