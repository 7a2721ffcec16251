using System.Reflection;
using System.Windows;

namespace PridaNix.Views;

/// <summary>
/// Reusable About dialog. Identity is sourced from the entry assembly's metadata
/// (Product / AssemblyInformationalVersion / Copyright).
/// </summary>
public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        tbProductName.Text = asm.GetCustomAttribute<AssemblyProductAttribute>()?.Product
                             ?? asm.GetName().Name ?? "LorneVan";

        // InformationalVersion can carry a "+sha" build-metadata suffix; show only the release part.
        var raw = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var version = !string.IsNullOrWhiteSpace(raw)
            ? raw.Split('+')[0]
            : (asm.GetName().Version?.ToString(3) ?? "1.0.0");
        tbVersion.Text = "Version " + version;

        tbCopyright.Text = asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright
                           ?? "Copyright © lornevan.com";

        Title = "About " + tbProductName.Text;
    }

    private void Website_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("https://lornevan.com") { UseShellExecute = true });
        }
        catch
        {
            // swallow — opening the browser is best-effort
        }
    }

    private void Terms_Click(object sender, RoutedEventArgs e)
    {
        // view-only: read the accepted terms without the I-Agree/quit prompt
        new TermsDialog(true) { Owner = this }.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
