using System.Windows;
using PridaNix.Models;

namespace PridaNix.Views;

/// <summary>Shows one log record's decoded column changes and its hex dump.</summary>
public partial class DataChangesPopup : Window
{
    public DataChangesPopup(List<ColumnChange> changes, string info, string hex)
    {
        InitializeComponent();
        InfoText.Text = info;
        ChangesGrid.ItemsSource = changes;
        HexBox.Text = hex;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
