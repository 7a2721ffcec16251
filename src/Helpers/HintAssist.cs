/*
 * Shows a placeholder hint over empty TextBox and ComboBox controls through an attached Hint
 * property. Setting the property hooks the control's Loaded event and its text or selection
 * events, and each of those calls UpdateAdorner. UpdateAdorner clears any earlier hint adorner and
 * adds a new one only when the hint is non-empty and the control's text is empty. The hint is
 * drawn by a non-interactive adorner, so nothing shows until the control sits under an adorner
 * layer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace PridaNix.Helpers
{
    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty =
            DependencyProperty.RegisterAttached(
                "Hint",
                typeof(string),
                typeof(HintAssist),
                new PropertyMetadata(default(string), OnHintChanged));

        public static string GetHint(DependencyObject obj)
        {
            return (string)obj.GetValue(HintProperty);
        }

        public static void SetHint(DependencyObject obj, string value)
        {
            obj.SetValue(HintProperty, value);
        }

        private static void OnHintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBox textBox)
            {
                // Removing before adding keeps a single subscription per event even when the hint
                // is set several times.
                textBox.Loaded -= Control_Loaded;
                textBox.Loaded += Control_Loaded;
                textBox.TextChanged -= TextBox_TextChanged;
                textBox.TextChanged += TextBox_TextChanged;

                // A control that is already loaded will not raise Loaded again, so the hint is
                // refreshed right away.
                if (textBox.IsLoaded)
                {
                    UpdateAdorner(textBox);
                }
            }
            else if (d is ComboBox comboBox)
            {
                comboBox.Loaded -= Control_Loaded;
                comboBox.Loaded += Control_Loaded;
                // Catches TextChanged bubbling up from the text box inside the ComboBox's
                // template, so typing into an editable combo also refreshes the hint.
                comboBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(ComboBox_TextChanged));
                comboBox.SelectionChanged -= ComboBox_SelectionChanged;
                comboBox.SelectionChanged += ComboBox_SelectionChanged;

                if (comboBox.IsLoaded)
                {
                    UpdateAdorner(comboBox);
                }
            }
        }

        private static void Control_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement control)
            {
                UpdateAdorner(control);
            }
        }

        private static void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                UpdateAdorner(textBox);
            }
        }

        private static void ComboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                UpdateAdorner(comboBox);
            }
        }

        private static void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                UpdateAdorner(comboBox);
            }
        }

        private static void UpdateAdorner(FrameworkElement control)
        {
            // Without an adorner layer no hint can be drawn; the method returns quietly and a
            // later Loaded or text event tries again.
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(control);
            if (layer == null)
            {
                return;
            }

            // Remove existing hint adorners
            Adorner[]? adorners = layer.GetAdorners(control);
            if (adorners != null)
            {
                foreach (Adorner adorner in adorners)
                {
                    if (adorner is HintAdorner)
                    {
                        layer.Remove(adorner);
                    }
                }
            }

            string hintText = GetHint(control);
            if (string.IsNullOrEmpty(hintText))
            {
                return;
            }

            // Only TextBox and ComboBox text is read; any other control yields null and counts as
            // empty.
            string? textValue = control is TextBox textBox ? textBox.Text :
                                control is ComboBox comboBox ? comboBox.Text : null;

            if (!string.IsNullOrEmpty(textValue))
            {
                return; // Hide hint if there's text
            }

            layer.Add(new HintAdorner(control, hintText));
        }

        private sealed class HintAdorner : Adorner
        {
            private readonly string _hint;

            public HintAdorner(UIElement adorned, string hint) : base(adorned)
            {
                _hint = hint;
                // Hit testing is off so clicks pass through the hint to the control beneath it.
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext dc)
            {
                // Default format for hint text
                var typeface = new Typeface(
                    new FontFamily("Segoe UI"),
                    FontStyles.Italic,
                    FontWeights.Normal,
                    FontStretches.Normal
                );

                // Size 11 text in the control's current DPI (PixelsPerDip) so it renders at the
                // right physical scale.
                var formattedText = new FormattedText(
                    _hint,
                    System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    11, // Font size
                    new SolidColorBrush(Color.FromRgb(100, 116, 139)), // TextSecondary
                    VisualTreeHelper.GetDpi(this).PixelsPerDip
                );

                // Draw inside with padding
                dc.DrawText(formattedText, new Point(8, Math.Max(0, (AdornedElement.RenderSize.Height - formattedText.Height) / 2)));
            }
        }
    }
}
