using System.Windows;
using PridaNix.Services;
using PridaNix.ViewModels;

namespace PridaNix.Views;

/// <summary>
/// The main shell: servers, log source, filters, the log/schema/transaction tabs
/// and the recovery panels. Everything binds to <see cref="MainViewModel"/>; the
/// handlers here only open the other windows.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    // Same calls App.OnStartup makes after its connection dialog.
    private async void NewConnection_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ConnectionDialog { Owner = this };
        if (dlg.ShowDialog() != true) return;
        _vm.QueuePreferredDatabase(dlg.SelectedDatabase);
        if (dlg.SaveRequested)
            _vm.AddServer(dlg.ServerDisplayName, dlg.ConnectionString, dlg.AuthType, dlg.FriendlyName);
        else
            _vm.ConnectWithoutSaving(dlg.ServerDisplayName, dlg.ConnectionString, dlg.FriendlyName);
        _vm.ApplySourceFromConnection(dlg.SourceMode, dlg.SourceFilePath);
        await _vm.ApplyDatabaseFromConnectionAsync(dlg.SelectedDatabase);
    }

    private void Monitor_Click(object sender, RoutedEventArgs e) => new MonitorDialog(_vm) { Owner = this }.Show();

    private void ManageLicense_Click(object sender, RoutedEventArgs e)
    {
        new ManageLicenseDialog { Owner = this }.ShowDialog();
        _vm.RefreshLicenseDisplay();
    }

    private void About_Click(object sender, RoutedEventArgs e) => new AboutDialog { Owner = this }.ShowDialog();

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e) =>
        await UpdateService.CheckForUpdatesNowAsync("pridanix", "PridaNix");

    private void ToggleTheme_Click(object sender, RoutedEventArgs e) => ThemeService.ToggleTheme();
}
