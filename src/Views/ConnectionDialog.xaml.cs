/*
 * Collects a server, its authentication, a database and a log source, checks them, and turns them
 * into a SqlClient connection string. The entries start from App's Arg values. Loading databases
 * queries the server with the current entries through TransactionLogService. OK copies everything
 * into the public properties and sets DialogResult.
 */
using System.Windows;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using PridaNix.Services;
using PridaNix.ViewModels;

namespace PridaNix.Views;

/// <summary>
/// Asks for a server, its login, a database and the log source. After OK the
/// caller reads the public properties (see App.OnStartup).
/// </summary>
public partial class ConnectionDialog : Window
{
    /// <summary>
    /// These keep their defaults when the dialog is cancelled; only Ok_Click assigns them.
    /// </summary>
    public string ServerDisplayName { get; private set; } = "";
    public string ConnectionString { get; private set; } = "";
    /// <summary>"Windows" or "SQL Login", as <see cref="Models.SavedServer.AuthType"/>.</summary>
    public string AuthType { get; private set; } = "Windows";
    public string FriendlyName { get; private set; } = "";
    public string SelectedDatabase { get; private set; } = "";
    public bool SaveRequested { get; private set; }
    public string SourceMode { get; private set; } = MainViewModel.SourceOnline;
    public string SourceFilePath { get; private set; } = "";

    public ConnectionDialog()
    {
        InitializeComponent();
        ServerBox.Text = App.ArgServer ?? "";
        LoginBox.Text = App.ArgLogin ?? "";
        PasswordBox.Password = App.ArgPassword ?? "";
        // Exactly one radio starts checked, matching App.ArgWindowsAuth.
        WindowsAuthRadio.IsChecked = App.ArgWindowsAuth;
        SqlAuthRadio.IsChecked = !App.ArgWindowsAuth;
        Loaded += (_, _) => ServerBox.Focus();
    }

    private bool IsWindowsAuth => WindowsAuthRadio.IsChecked == true;

    private void Auth_Changed(object sender, RoutedEventArgs e) => SqlLoginPanel.IsEnabled = !IsWindowsAuth;

    /// <summary>The reason the entries can't be used, or null when they can.</summary>
    private string? Validate()
    {
        // The database and the password may be empty, so the dialog can close without a database.
        if (string.IsNullOrWhiteSpace(ServerBox.Text))
            return "Enter a server name.";
        if (!IsWindowsAuth && string.IsNullOrWhiteSpace(LoginBox.Text))
            return "Enter a login name for SQL Server authentication.";
        return null;
    }

    private string BuildConnectionString()
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = ServerBox.Text.Trim(),
            Encrypt = EncryptCheck.IsChecked == true,
            TrustServerCertificate = true
        };
        if (IsWindowsAuth)
        {
            // With Windows authentication the login and password boxes are not read at all.
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = LoginBox.Text.Trim();
            // The login is trimmed, but the password is taken as typed, spaces included.
            builder.Password = PasswordBox.Password;
        }
        return builder.ConnectionString;
    }

    private async void LoadDatabases_Click(object sender, RoutedEventArgs e)
    {
        var problem = Validate();
        if (problem != null)
        {
            ShowDatabaseError(problem);
            return;
        }

        DatabaseError.Visibility = Visibility.Collapsed;
        // Disabling the whole window blocks a second click and OK while the query runs; finally
        // re-enables it even after an error.
        IsEnabled = false;
        try
        {
            // Read before the await so that text typed earlier survives the new ItemsSource.
            var typed = DatabaseBox.Text;
            var databases = await new TransactionLogService(BuildConnectionString()).GetDatabasesAsync();
            DatabaseBox.ItemsSource = databases;
            // Typed text wins; otherwise the first database is selected, or an empty list is
            // reported as an error.
            if (!string.IsNullOrWhiteSpace(typed))
                DatabaseBox.Text = typed;
            else if (databases.Count > 0)
                DatabaseBox.SelectedIndex = 0;
            else
                ShowDatabaseError("The server lists no user databases.");
        }
        catch (Exception ex)
        {
            ShowDatabaseError("Could not read the databases: " + ex.Message);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void ShowDatabaseError(string message)
    {
        DatabaseError.Text = message;
        DatabaseError.Visibility = Visibility.Visible;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var ofd = new OpenFileDialog
        {
            Title = "Select Transaction Log File",
            Filter = "Log and backup files (*.ldf;*.bak;*.trn)|*.ldf;*.bak;*.trn|All Files (*.*)|*.*"
        };
        if (ofd.ShowDialog(this) != true) return;
        SourceFileBox.Text = ofd.FileName;
        // The mode is guessed from the extension only when nothing or the first entry is selected:
        // "Log.TRN" lowers to ".trn" and picks SourceTrn, while ".ldf" and any other extension
        // pick SourceLdf.
        if (SourceModeBox.SelectedIndex <= 0)
        {
            SourceModeBox.SelectedItem = Path.GetExtension(ofd.FileName).ToLowerInvariant() switch
            {
                ".bak" => MainViewModel.SourceBak,
                ".trn" => MainViewModel.SourceTrn,
                _ => MainViewModel.SourceLdf
            };
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var problem = Validate();
        if (problem != null)
        {
            MessageBox.Show(this, problem, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ServerDisplayName = ServerBox.Text.Trim();
        ConnectionString = BuildConnectionString();
        AuthType = IsWindowsAuth ? "Windows" : "SQL Login";
        FriendlyName = FriendlyNameBox.Text.Trim();
        SelectedDatabase = DatabaseBox.Text.Trim();
        SaveRequested = SaveCheck.IsChecked == true;
        // A selection that is not a string falls back to the online source.
        SourceMode = SourceModeBox.SelectedItem as string ?? MainViewModel.SourceOnline;
        // The file path is cleared for the online source even if the box has text.
        SourceFilePath = SourceMode == MainViewModel.SourceOnline ? "" : SourceFileBox.Text.Trim();
        DialogResult = true;
    }
}
