/*
 * Gates application startup behind terms acceptance and a license before the main view model and
 * window are created. It starts by reading command-line switches into static properties and
 * installing global exception handlers. Shutdown mode stays explicit until the main window exists,
 * so closing the earlier dialogs does not end the app by itself; any declined dialog calls
 * Shutdown instead. When a server switch is given and the view model is not connected, a
 * connection dialog runs first and its choices are applied to the view model.
 */
using System.Threading.Tasks;
using System.Windows;
using PridaNix.Helpers;
using PridaNix.Services;
using PridaNix.ViewModels;
using PridaNix.Views;

namespace PridaNix;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Compared with the stored accepted version, so changing this value makes every user see the
    /// terms dialog again on next start.
    /// </summary>
    private const string CurrentTermsVersion = "1.1";

    public static string? ArgServer { get; private set; }
    /// <summary>
    /// Starts true; only USER/U sets it false, and a later E switch sets it back.
    /// </summary>
    public static bool ArgWindowsAuth { get; private set; } = true;
    public static string? ArgLogin { get; private set; }
    public static string? ArgPassword { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        DialogChrome.Install();
        base.OnStartup(e);

        ParseArgs(e.Args);

        AppLogService.Info("Application starting.");

        DispatcherUnhandledException += (s, args) =>
        {
            // The innermost exception is used so the log and the message show the root cause
            // rather than wrapping exceptions.
            var inner = args.Exception;
            while (inner.InnerException != null) inner = inner.InnerException;
            AppLogService.Error("Unhandled UI exception", inner);
            MessageBox.Show(
                $"Unexpected error:\n\n{inner.GetType().Name}: {inner.Message}\n\n{inner.StackTrace}",
                "LorneVan SQL Server Log Reader — Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after the message box closes.
            args.Handled = true;
        };

        TaskScheduler.UnobservedTaskException += (s, args) =>
        {
            // Unobserved task faults are marked observed and dropped without logging.
            args.SetObserved();
        };

        // Startup flow: terms/license BEFORE MainWindow.
        // Block window-level auto-close while terms/license are evaluated.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var settings = UserSettingsService.Load();
        if (settings.TermsAcceptedVersion != CurrentTermsVersion)
        {
            var terms = new TermsDialog();
            var accepted = terms.ShowDialog() == true && terms.Accepted;
            if (!accepted) { Shutdown(); return; }
            settings.TermsAcceptedVersion = CurrentTermsVersion;
            UserSettingsService.Save(settings);
        }

        // Load the user's last UI theme before the license dialog and the main window are shown.
        ThemeService.LoadSavedTheme();

        // A trial starts only when no saved license loads; the license dialog below appears only
        // if the app is still unlicensed after that.
        if (!LicenseService.LoadSavedLicense())
            LicenseService.StartTrial();

        if (!LicenseService.IsLicensed)
        {
            var lic = new LicenseDialog();
            if (lic.ShowDialog() != true || !lic.Licensed) { Shutdown(); return; }
        }

        // Background auto-update check; runs after the license/terms gates.
        UpdateService.StartBackgroundCheck("pridanix", "PridaNix", "stable");

        // Only now create the MainViewModel and show the MainWindow.
        var vm = new MainViewModel();

        if (!string.IsNullOrEmpty(ArgServer) && !vm.IsConnected)
        {
            var dlg = new ConnectionDialog();
            if (dlg.ShowDialog() != true) { Shutdown(); return; }
            vm.QueuePreferredDatabase(dlg.SelectedDatabase);
            if (dlg.SaveRequested)
                vm.AddServer(dlg.ServerDisplayName, dlg.ConnectionString, dlg.AuthType, dlg.FriendlyName);
            else
                vm.ConnectWithoutSaving(dlg.ServerDisplayName, dlg.ConnectionString, dlg.FriendlyName);
            vm.ApplySourceFromConnection(dlg.SourceMode, dlg.SourceFilePath);
            // The returned task is not awaited, so the main window is shown while it runs.
            vm.ApplyDatabaseFromConnectionAsync(dlg.SelectedDatabase);
        }

        var main = new MainWindow(vm);
        main.Show();
        MainWindow = main;
        // Set only after MainWindow is assigned, so from here closing the main window ends the
        // app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
    }

    private static void ParseArgs(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            // Leading dashes and slashes are stripped and the text is uppercased, so "-server",
            // "/S" and "--Server" map to SERVER or S.
            var option = args[i].TrimStart('-', '/').ToUpperInvariant();
            // Null when the switch is last; a value-taking switch then stores null, and i++ ends
            // the loop.
            var next = i + 1 < args.Length ? args[i + 1] : null;
            switch (option)
            {
                case "SERVER" or "S":   ArgServer = next; i++; break;
                case "USER" or "U":    ArgLogin = next; ArgWindowsAuth = false; i++; break;
                case "PASSWORD" or "P": ArgPassword = next; i++; break;
                // E takes no value, so i is not advanced.
                case "E":               ArgWindowsAuth = true; break;
            }
        }
    }
}
