/*
 * Starts the application by building the services, then runs startup recovery on the repository,
 * then opens the main window with both results. If either setup step throws, the error is shown
 * and the process exits with code 1 before any window opens.
 */
using System.Windows;
using InstallGuardian.App.Infrastructure;
using InstallGuardian.App.ViewModels;
using InstallGuardian.App.Views;

namespace InstallGuardian.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        AppServices services;
        StartupState startup;
        try
        {
            services = new AppServices();
            // Runs before any window, so sessions cut off by an earlier run are shown as they now are.
            startup = StartupRecovery.Run(services.Repository);
        }
        catch (Exception ex)
        {
            ErrorReporter.Show(ex);
            Shutdown(1);
            return;
        }

        var main = new MainViewModel(services, startup);
        // Each request opens a new details window owned by the main window and shows it before its
        // data loads; the load task is not awaited.
        main.DetailsRequested += session =>
        {
            var details = new DetailsViewModel(services, session);
            new DetailsWindow { DataContext = details, Owner = MainWindow }.Show();
            _ = details.InitializeAsync();
        };

        MainWindow = new MainWindow { DataContext = main };
        MainWindow.Show();
    }
}
