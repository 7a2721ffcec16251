/*
 * Maps an operation or status string to a brush for XAML bindings. The text is upper-cased and
 * scanned for keywords in a fixed order, and the matching application resource key is looked up. A
 * frozen built-in brush is used when that resource is missing. As a markup extension it always
 * hands back the one shared instance.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace PridaNix.Converters
{
    /// <summary>
    /// Resolves Operation / status text to theme-aware brushes (application resources).
    /// </summary>
    public sealed class OperationBrushConverter : MarkupExtension, IValueConverter
    {
        public static readonly OperationBrushConverter Instance = new OperationBrushConverter();

        /// <summary>
        /// Frozen fallback brushes, one per category, used only when the keyed application resource
        /// cannot be found.
        /// </summary>
        private static readonly SolidColorBrush FallbackInsert = Freeze(Color.FromRgb(21, 128, 61));
        private static readonly SolidColorBrush FallbackDelete = Freeze(Color.FromRgb(185, 28, 28));
        private static readonly SolidColorBrush FallbackUpdate = Freeze(Color.FromRgb(180, 83, 9));
        private static readonly SolidColorBrush FallbackDdl = Freeze(Color.FromRgb(29, 78, 216));
        private static readonly SolidColorBrush FallbackDefault = Freeze(Color.FromRgb(100, 116, 139));

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            // Non-string or null input becomes an empty string, which matches no keyword and falls
            // through to the muted brush.
            var op = (value as string)?.ToUpperInvariant() ?? "";

            // Checks run in order and match substrings, so "Row Update" gets the update brush and
            // text containing both INSERT and DELETE gets the insert brush.
            if (op.Contains("INSERT"))
                return ThemeBrush("OpInsertBrush", FallbackInsert);
            if (op.Contains("DELETE"))
                return ThemeBrush("OpDeleteBrush", FallbackDelete);
            if (op.Contains("UPDATE") || op.Contains("MODIFY"))
                return ThemeBrush("OpUpdateBrush", FallbackUpdate);
            if (op.Contains("CREATE") || op.Contains("ALTER") || op.Contains("DROP") || op.Contains("TRUNCATE"))
                return ThemeBrush("OpDdlBrush", FallbackDdl);

            return ThemeBrush("TextMutedBrush", FallbackDefault);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
            => throw new NotSupportedException();

        public override object ProvideValue(IServiceProvider serviceProvider)
            => Instance;

        /// <summary>
        /// Returns the fallback when there is no running application, no resource with this key, or
        /// a resource that is not a Brush.
        /// </summary>
        private static Brush ThemeBrush(string key, Brush fallback)
            => Application.Current?.TryFindResource(key) as Brush ?? fallback;

        private static SolidColorBrush Freeze(Color color)
        {
            var brush = new SolidColorBrush(color);
            if (brush.CanFreeze)
                brush.Freeze();
            return brush;
        }
    }
}
