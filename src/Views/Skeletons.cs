using System.Windows;
using PridaNix.Models;
using PridaNix.ViewModels;
namespace PridaNix.Views;
// SKELETON — to be replaced by XAML windows
public class MainWindow : Window { public MainWindow(MainViewModel vm) { DataContext = vm; } }
public class DataChangesPopup : Window { public DataChangesPopup(List<ColumnChange> changes, string info, string hex) { } }
public class ConnectionDialog : Window
{
    public string ServerDisplayName { get; } = ""; public string ConnectionString { get; } = ""; public string AuthType { get; } = "";
    public string FriendlyName { get; } = ""; public string SelectedDatabase { get; } = ""; public bool SaveRequested { get; }
    public string SourceMode { get; } = ""; public string SourceFilePath { get; } = "";
}
