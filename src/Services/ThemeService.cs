/*
 * Switches the WPF application between a light and a dark palette and keeps that choice across
 * runs. ApplyTheme first fixes the static CurrentTheme to "Light" or "Dark" and swaps the merged
 * theme dictionary. It then overwrites a fixed set of named brushes and system color keys on the
 * application resources, saves the choice to a JSON file, and raises ThemeChanged. Last, it walks
 * every open window and re-binds element styles so they read the new resources. LoadSavedTheme
 * reads the file at startup and applies the theme without writing it back, while ToggleTheme flips
 * the theme and saves it.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PridaNix.Services;

public static class ThemeService
{
    /// <summary>
    /// After any ApplyTheme call this holds exactly "Light" or "Dark", because ApplyTheme
    /// normalizes the name. IsLight compares case-sensitively and depends on that normalization.
    /// </summary>
    public static string CurrentTheme { get; private set; } = "Dark";
    public static bool IsLight => CurrentTheme == "Light";

    /// <summary>
    /// The file lives in a PridaNix folder under the user's local application data. WriteSavedTheme
    /// creates that folder when it is missing.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PridaNix", "theme.json");

    /// <summary>
    /// Raised with a null sender. It fires after the resources have changed but before windows are
    /// refreshed, so handlers see the new brushes while windows may still show old styles.
    /// </summary>
    public static event EventHandler? ThemeChanged;

    /// <summary>
    /// Passes persist false so startup does not rewrite the file it has just read.
    /// </summary>
    public static void LoadSavedTheme() => ApplyTheme(ReadSavedTheme(), persist: false);

    /// <summary>
    /// Relies on ApplyTheme's default persist of true, so every toggle is saved.
    /// </summary>
    public static void ToggleTheme() => ApplyTheme(IsLight ? "Dark" : "Light");

    public static void ApplyTheme(string themeName, bool persist = true)
    {
        // Any name other than a case-insensitive "Light" becomes Dark. For example, "light"
        // becomes "Light", while "Blue" or an empty string becomes "Dark".
        CurrentTheme = themeName.Equals("Light", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark";
        var light = IsLight;
        // The URI is built from the normalized flag, so only LightTheme.xaml or DarkTheme.xaml is
        // ever requested.
        var uri = new Uri($"pack://application:,,,/Themes/{(light ? "Light" : "Dark")}Theme.xaml", UriKind.Absolute);

        var app = Application.Current;
        // With no running Application, CurrentTheme is still updated, but nothing is applied,
        // saved or raised, because this return comes before the persist and event steps.
        if (app is null) return;

        var merged = app.Resources.MergedDictionaries;
        // Walks backwards so RemoveAt does not shift entries that have not been checked yet. Every
        // dictionary whose Source contains "Theme.xaml" is removed, including the one inserted by
        // an earlier call, so repeated toggles do not stack. Dictionaries with no Source read as
        // "" and stay.
        for (var i = merged.Count - 1; i >= 0; i--)
        {
            var source = merged[i].Source?.OriginalString ?? "";
            if (source.Contains("Theme.xaml", StringComparison.OrdinalIgnoreCase))
                merged.RemoveAt(i);
        }

        // Goes in at index 0 because later merged dictionaries win lookups over earlier ones. Keys
        // set directly on app.Resources below also override any merged dictionary.
        merged.Insert(0, new ResourceDictionary { Source = uri });

        // Update brushes in place when possible, otherwise replace them, so
        // controls pick up the new colors.
        void Set(string key, string hex)
        {
            // Accepts #RRGGBB or #AARRGGBB strings. A string it cannot parse throws, which aborts
            // the rest of ApplyTheme.
            var c = (Color)ColorConverter.ConvertFromString(hex)!;
            // The indexer also searches merged dictionaries, so the found brush may come from the
            // theme file. Changing an unfrozen brush reaches every holder of that object, even
            // static references. A frozen brush cannot change, so it is replaced, and only dynamic
            // references see the replacement.
            if (app.Resources[key] is SolidColorBrush existing && !existing.IsFrozen)
                existing.Color = c;
            else
                app.Resources[key] = new SolidColorBrush(c);
        }

        void SetSys(object key, string hex)
        {
            // Always stores a new brush, so the system keys never share or change an earlier brush
            // object.
            var c = (Color)ColorConverter.ConvertFromString(hex)!;
            app.Resources[key] = new SolidColorBrush(c);
        }

        // Both branches set the same list of keys. Switching in either direction therefore
        // overwrites every key and never leaves a value from the other palette behind.
        if (light)
        {
            // Core surfaces
            Set("ShellBackgroundBrush",       "#F8FAFC");
            Set("PrimaryBackgroundBrush",     "#F8FAFC");
            Set("SecondaryBackgroundBrush",   "#F1F5F9");
            Set("SurfaceBrush",               "#FFFFFF");
            Set("CardBackgroundBrush",        "#FFFFFF");
            Set("ControlBackgroundBrush",     "#FFFFFF");

            Set("BorderBrush",                "#CBD5E1");
            Set("BorderSubtleBrush",          "#E2E8F0");
            Set("DataGridSeparatorBrush",     "#E2E8F0");

            Set("TextPrimaryBrush",           "#0F172A");
            Set("TextSecondaryBrush",         "#475569");
            Set("TextMutedBrush",             "#64748B");

            // Interaction
            Set("HoverBackgroundBrush",       "#1A000000");
            Set("AccentBrush",                "#3B82F6");
            Set("AccentHoverBrush",           "#60A5FA");
            Set("AccentBrandBrush",           "#CA8A04");

            // Title bar
            Set("TitleBarBackgroundBrush",    "#F3F3F3");
            Set("TitleBarForegroundBrush",    "#1E1E1E");
            Set("TitleBarSecondaryBrush",     "#616161");
            Set("TitleBarHoverBrush",         "#1A000000");
            Set("TitleBarBorderBrush",        "#E5E5E5");
            Set("TitleBarBrandBrush",         "#CA8A04");

            // Window chrome
            Set("WindowOuterBorderBrush",      "#C8C8C8");

            // Info / banners
            Set("InfoBannerBackgroundBrush",   "#DBEAFE");
            Set("InfoBannerBorderBrush",       "#93C5FD");
            Set("InfoBannerForegroundBrush",   "#1E40AF");

            // Selection / highlight
            Set("SelectionBrush",              "#DBEAFE");
            Set("HighlightHoverBrush",         "#E2E8F0");

            // Loading overlay / spinner
            Set("LoadingOverlayBackgroundBrush", "#99F8FAFC");
            Set("LoadingSpinnerTrackBrush",      "#CBD5E1");

            // Scrollbar
            Set("ScrollTrackBrush",            "#E2E8F0");
            Set("ScrollThumbBrush",            "#94A3B8");
            Set("ScrollThumbHoverBrush",       "#64748B");

            // Semantic
            Set("SuccessBrush",                "#15803D");
            Set("WarningBrush",                "#B45309");
            Set("DangerBrush",                 "#B91C1C");

            // Operation colors — darker so they read on white
            Set("OpInsertBrush",               "#15803D");
            Set("OpUpdateBrush",               "#B45309");
            Set("OpDeleteBrush",               "#B91C1C");
            Set("OpDdlBrush",                  "#1D4ED8");
            Set("OpInsertSoftBrush",           "#DCFCE7");
            Set("OpUpdateSoftBrush",           "#FEF3C7");
            Set("OpDeleteSoftBrush",           "#FEE2E2");
            Set("OpDdlSoftBrush",              "#DBEAFE");
            Set("OpInsertBorderBrush",         "#86EFAC");
            Set("OpUpdateBorderBrush",         "#FCD34D");
            Set("OpDeleteBorderBrush",         "#FCA5A5");
            Set("OpDdlBorderBrush",            "#93C5FD");

            // Badges
            Set("BadgeTotalBrush",             "#2563EB");
            Set("BadgeInsertBrush",            "#15803D");
            Set("BadgeUpdateBrush",            "#B45309");
            Set("BadgeDeleteBrush",            "#B91C1C");
            Set("BadgeNeutralBrush",           "#475569");
            Set("BadgeForegroundBrush",        "#FFFFFF");
            Set("DeltaMarkerBrush",            "#EA580C");
        }
        else
        {
            // 0 — Foundations
            Set("ShellBackgroundBrush",       "#0B1220");
            Set("PrimaryBackgroundBrush",     "#0B1220");
            Set("SecondaryBackgroundBrush",   "#111827");
            Set("SurfaceBrush",               "#151E2E");
            Set("CardBackgroundBrush",        "#1A2436");
            Set("ControlBackgroundBrush",     "#1E2A3C");

            // 1 — Borders
            Set("BorderBrush",                "#243044");
            Set("BorderSubtleBrush",          "#1E2A3C");
            Set("DataGridSeparatorBrush",     "#1E2A3C");

            // 2 — Text & icons
            Set("TextPrimaryBrush",           "#F8FAFC");
            Set("TextSecondaryBrush",         "#94A3B8");
            Set("TextMutedBrush",             "#64748B");

            // 3 — Interaction states
            Set("HoverBackgroundBrush",       "#22FFFFFF");   // ~13% white
            Set("AccentBrush",                "#3B82F6");
            Set("AccentHoverBrush",           "#60A5FA");
            Set("AccentBrandBrush",           "#EAB308");     // brand yellow

            // 4 — Title bar
            Set("TitleBarBackgroundBrush",    "#0B1220");
            Set("TitleBarForegroundBrush",    "#FFFFFF");
            Set("TitleBarSecondaryBrush",     "#94A3B8");
            Set("TitleBarHoverBrush",         "#22FFFFFF");
            Set("TitleBarBorderBrush",        "#1E2A3C");
            Set("TitleBarBrandBrush",         "#EAB308");

            // 5 — Window chrome
            Set("WindowOuterBorderBrush",      "#3D4F66");

            // 6 — Info / banners
            Set("InfoBannerBackgroundBrush",   "#172554");
            Set("InfoBannerBorderBrush",       "#1E3A8A");
            Set("InfoBannerForegroundBrush",   "#BFDBFE");

            // 7 — Selection / highlight
            Set("SelectionBrush",              "#1E3A5F");
            Set("HighlightHoverBrush",         "#243B55");

            // 8 — Loading overlay / spinner
            Set("LoadingOverlayBackgroundBrush", "#C2101014");
            Set("LoadingSpinnerTrackBrush",      "#1E2A3C");

            // 9 — Scrollbar
            Set("ScrollTrackBrush",            "#111827");
            Set("ScrollThumbBrush",            "#475569");
            Set("ScrollThumbHoverBrush",       "#94A3B8");

            // 10 — Semantic
            Set("SuccessBrush",                "#22C55E");
            Set("WarningBrush",                "#F59E0B");
            Set("DangerBrush",                 "#EF4444");

            // 11 — Op colors + badges + delta markers
            Set("OpInsertBrush",               "#22C55E");
            Set("OpUpdateBrush",               "#F59E0B");
            Set("OpDeleteBrush",               "#EF4444");
            Set("OpDdlBrush",                  "#60A5FA");
            // The soft and border variants reuse the base operation colors with an alpha prefix.
            // For example, "#1A22C55E" is OpInsertBrush's "#22C55E" with alpha 1A.
            Set("OpInsertSoftBrush",           "#1A22C55E");
            Set("OpUpdateSoftBrush",           "#1AF59E0B");
            Set("OpDeleteSoftBrush",           "#1AEF4444");
            Set("OpDdlSoftBrush",              "#1A3B82F6");
            Set("OpInsertBorderBrush",         "#5522C55E");
            Set("OpUpdateBorderBrush",         "#55F59E0B");
            Set("OpDeleteBorderBrush",         "#55EF4444");
            Set("OpDdlBorderBrush",            "#553B82F6");

            // Badges
            Set("BadgeTotalBrush",             "#2563EB");
            Set("BadgeInsertBrush",            "#15803D");
            Set("BadgeUpdateBrush",            "#B45309");
            Set("BadgeDeleteBrush",            "#B91C1C");
            Set("BadgeNeutralBrush",           "#475569");
            Set("BadgeForegroundBrush",        "#FFFFFF");
            Set("DeltaMarkerBrush",            "#EA580C");
        }

        // Update SystemColors so native WPF widgets fall back to our palette
        // instead of the system defaults.
        {
            // Window and control backgrounds share one color, and window and control text share
            // another.
            string winBg, winFg;
            if (light) { winBg = "#FFFFFF"; winFg = "#0F172A"; }
            else       { winBg = "#1E2A3C"; winFg = "#F8FAFC"; }
            SetSys(SystemColors.WindowBrushKey,      winBg);
            SetSys(SystemColors.ControlBrushKey,     winBg);
            SetSys(SystemColors.WindowTextBrushKey,  winFg);
            SetSys(SystemColors.ControlTextBrushKey, winFg);
            SetSys(SystemColors.ScrollBarBrushKey, light ? "#E2E8F0" : "#111827");
        }
        // These keys are looked up as Color values rather than brushes, so raw Color objects are
        // stored here.
        app.Resources[SystemColors.WindowColorKey] = (Color)ColorConverter.ConvertFromString(light ? "#FFFFFF" : "#1E2A3C")!;
        app.Resources[SystemColors.WindowTextColorKey] = (Color)ColorConverter.ConvertFromString(light ? "#0F172A" : "#F8FAFC")!;

        // Saves the normalized CurrentTheme, so the file only ever holds "Light" or "Dark" as
        // written by this method.
        if (persist)
            WriteSavedTheme(CurrentTheme);

        // Raised whether or not the theme actually changed, so applying the current theme again
        // still notifies handlers.
        ThemeChanged?.Invoke(null, EventArgs.Empty);

        // Refresh every visible window — both its direct background/foreground
        // properties and every style-driven control within it
        foreach (Window w in app.Windows)
            RefreshWindow(w);
    }

    /// <summary>
    /// Refresh a window's visible appearance by re-applying its brushes and
    /// re-binding its elements to their implicit styles so the next render
    /// reads the current theme.
    /// </summary>
    public static void RefreshWindow(Window window)
    {
        // 1. Explicit direct properties
        if (!window.AllowsTransparency)
        {
            // Skipped for windows that allow transparency, so their background stays as set. A
            // missing key makes TryFindResource return null, and the property is then left alone.
            // The brush object itself is assigned, not a resource reference, so later themes need
            // another refresh.
            var bg = Application.Current?.TryFindResource("PrimaryBackgroundBrush") as Brush;
            if (bg is not null) window.Background = bg;
        }
        var fg = Application.Current?.TryFindResource("TextPrimaryBrush") as Brush;
        if (fg is not null) window.Foreground = fg;

        // 2. Walk the logical and visual trees and re-apply styles so the new
        //    theme resources are re-read on the next measure/layout pass.
        var seen = new HashSet<DependencyObject>();
        // One set is shared by the logical and visual walks, so an element found in both trees is
        // processed only once.
        RefreshSubtree(window, seen);

        window.InvalidateVisual();

        // Deferred pass — re-apply one more time after the dispatcher settles.
        window.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() =>
            {
                // Uses a fresh set, since the first pass's set would skip everything. Running at
                // Loaded priority means elements added to the trees after the first pass are also
                // visited.
                RefreshSubtree(window, new HashSet<DependencyObject>());
            }));
    }

    private static void RefreshSubtree(DependencyObject parent, HashSet<DependencyObject> seen)
    {
        // Add returns false for an element already seen, which stops repeats and cycles between
        // the two trees.
        if (parent is null || !seen.Add(parent)) return;

        if (parent is FrameworkElement fe)
        {
            // Scroll and grid parts: drop any local style and re-bind to the
            // implicit style for their type.
            var isScrollOrList = parent is ScrollBar
                || parent is ScrollViewer
                || parent is DataGrid
                || parent is DataGridRowHeader
                || parent is DataGridColumnHeader
                || parent is DataGridCell
                || parent is DataGridRow;

            // For these types any local style is cleared unconditionally, so a style set in XAML
            // on such an element is dropped. The implicit style is looked up by exact runtime
            // type. If none is found, the element keeps only its default style.
            if (isScrollOrList)
            {
                fe.ClearValue(FrameworkElement.StyleProperty);
                if (Application.Current?.TryFindResource(fe.GetType()) is Style)
                    fe.SetResourceReference(FrameworkElement.StyleProperty, fe.GetType());
            }
            else
            {
                // Other elements: bind to the implicit style only when no local style is set.
                if (fe.ReadLocalValue(FrameworkElement.StyleProperty) == DependencyProperty.UnsetValue)
                {
                    if (Application.Current?.TryFindResource(fe.GetType()) is Style)
                        fe.SetResourceReference(FrameworkElement.StyleProperty, fe.GetType());
                }
            }
            // Runs for every FrameworkElement, whichever branch above was taken.
            fe.UpdateDefaultStyle();
        }

        // Rich text boxes are also handed to Helpers.SqlHighlight.ApplyTheme on each pass,
        // including the deferred one.
        if (parent is RichTextBox rtb)
            Helpers.SqlHighlight.ApplyTheme(rtb);

        // Logical children can be plain content such as strings, and OfType drops those before
        // recursing.
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            RefreshSubtree(child, seen);

        // VisualTreeHelper throws for objects that are not Visual or Visual3D, so only those are
        // asked for visual children.
        if (parent is Visual or System.Windows.Media.Media3D.Visual3D)
        {
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
                RefreshSubtree(VisualTreeHelper.GetChild(parent, i), seen);
        }
    }

    private static string ReadSavedTheme()
    {
        try
        {
            // A missing file, a missing or null "theme" value, unparseable JSON, or a non-string
            // value (where GetString throws) all yield "Dark". Any other string passes through
            // unchecked, and ApplyTheme normalizes it.
            if (!File.Exists(SettingsPath)) return "Dark";
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            if (doc.RootElement.TryGetProperty("theme", out var v))
                return v.GetString() ?? "Dark";
        }
        catch { }
        return "Dark";
    }

    private static void WriteSavedTheme(string theme)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Writes {"theme":"Light"} or {"theme":"Dark"}, matching the property name
            // ReadSavedTheme looks for. If the write fails, the theme stays applied for this
            // session but is not saved.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new { theme }));
        }
        catch { }
    }
}
