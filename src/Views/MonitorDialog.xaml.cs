/*
 * Shows the main view model's data in a dialog and stops any running monitoring when the window
 * closes, however it was closed.
 */
using System.Windows.Threading;
using PridaNix.ViewModels;

namespace PridaNix.Views;

public partial class MonitorDialog
{
    readonly MainViewModel _vm;

    public MonitorDialog(MainViewModel vm)
    {
        InitializeComponent();
        _vm         = vm;
        DataContext = vm;
        // Hooking Closed covers the close button and every other way of closing.
        Closed      += OnClosed;
    }

    void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

    void OnClosed(object? sender, System.EventArgs e)
    {
        // StopMonitoring is called only while monitoring is active.
        if (_vm.IsMonitoring)
            _vm.StopMonitoring();
    }
}
