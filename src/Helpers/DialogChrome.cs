using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using Brushes = System.Windows.Media.Brushes;

namespace PridaNix.Helpers
{
    /// <summary>
    /// Gives dialog windows a raised card look with a strong drop shadow and,
    /// for windows that had native chrome, a draggable full-width header with
    /// a close button. The owner of each dialog is dimmed while it is open.
    /// </summary>
    public static class DialogChrome
    {
        private static readonly DependencyProperty AppliedProperty =
            DependencyProperty.RegisterAttached(
                "Applied",
                typeof(bool),
                typeof(DialogChrome));

        private static readonly DependencyProperty DimHookedProperty =
            DependencyProperty.RegisterAttached(
                "DimHooked",
                typeof(bool),
                typeof(DialogChrome));

        private const double DimOpacity = 0.52;

        private static readonly Dictionary<Window, DimState> States = new();

        private sealed class DimState
        {
            public int Count;
            public double OriginalOpacity = 1;
            public DimAdorner? Scrim;
        }

        /// <summary>
        /// Adorner laid over the owner's own content to dim it.
        /// Hit testing is off; the adorner is removed when the last dialog
        /// for that owner closes.
        /// </summary>
        private sealed class DimAdorner : Adorner
        {
            // A single frozen brush shared by every scrim.
            private static readonly SolidColorBrush ScrimBrush = CreateBrush();

            private static SolidColorBrush CreateBrush()
            {
                var brush = new SolidColorBrush(Color.FromArgb(102, 15, 23, 42));
                brush.Freeze();
                return brush;
            }

            public DimAdorner(UIElement adorned) : base(adorned)
            {
                IsHitTestVisible = false;

                // Cover the adorned element as it changes size.
                if (adorned is FrameworkElement element)
                {
                    element.SizeChanged += OnAdornedSizeChanged;
                }
            }

            private void OnAdornedSizeChanged(object sender, SizeChangedEventArgs e) => InvalidateVisual();

            /// <summary>Unhooks the size handler once the scrim is removed.</summary>
            public void Detach()
            {
                if (AdornedElement is FrameworkElement element)
                {
                    element.SizeChanged -= OnAdornedSizeChanged;
                }
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                drawingContext.DrawRectangle(
                    ScrimBrush,
                    null,
                    new Rect(AdornedElement.RenderSize));
            }
        }

        private const double ShadowMargin = 18;

        private static bool _installed;

        /// <summary>
        /// Applies the chrome to every dialog-style window by hooking
        /// <c>ContentControl.Content</c> and <c>Loaded</c> for all windows.
        /// Chromeless windows get a strong lift shadow around their own card;
        /// windows with native chrome are converted to a borderless card with
        /// a draggable title bar and a close button.
        /// The main shell window is excluded.
        /// </summary>
        public static void Install()
        {
            if (_installed)
            {
                return;
            }

            _installed = true;

            // Overriding metadata can only succeed once per (property, type);
            // a failure here only loses the content callback.
            try
            {
                var old = ContentControl.ContentProperty.GetMetadata(typeof(Window));
                ContentControl.ContentProperty.OverrideMetadata(
                    typeof(Window),
                    new FrameworkPropertyMetadata(old.DefaultValue, (d, e) =>
                    {
                        old.PropertyChangedCallback?.Invoke(d, e);
                        OnWindowContentChanged(d, e);
                    }));
            }
            catch (ArgumentException)
            {
                // Metadata already overridden for this type. Fine to ignore.
            }

            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnLoaded));
        }

        private static void OnWindowContentChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is not Window w || IsMainShell(w))
            {
                return;
            }

            if (e.NewValue == null)
            {
                return; // a window being emptied, not set
            }

            // Apply on the first Content set; dialogs that assign Content
            // later are handled by OnLoaded (below).
            if (Equals(w.GetValue(AppliedProperty), true))
            {
                return;
            }

            // A window whose Content is already OUR bordered card was chromed
            // by an earlier pass; leave it alone (guards re-entrant hooks).
            if (e.NewValue is Border card
                && card.Tag is string tag
                && tag == "DialogCard")
            {
                return;
            }

            w.SetValue(AppliedProperty, true);
            ApplyCard(w);
        }

        private static bool IsMainShell(Window w)
        {
            var name = w.GetType().Name;
            return name == "MainWindow" || name == "MainDashboard";
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Window w || IsMainShell(w))
            {
                return;
            }

            // Fallback for dialogs whose chrome was not applied when Content
            // was set. The Applied flag makes this a no-op otherwise.
            if (!Equals(w.GetValue(AppliedProperty), true) && w.Content != null)
            {
                w.SetValue(AppliedProperty, true);
                ApplyCard(w);
            }

            // Dim the owner for EVERY dialog that opens — modal and
            // non-modal — release on close. Refcounted by owner so stacked
            // dialogs dim once and restore once.
            if (Equals(w.GetValue(DimHookedProperty), true))
            {
                return;
            }

            w.SetValue(DimHookedProperty, true);
            BeginDim(w.Owner);
            w.Closed += (_, _) => EndDim(w.Owner);
        }

        private static void ApplyCard(Window w)
        {
            if (w.WindowStyle == WindowStyle.None)
            {
                TryEnableTransparency(w);
                EnhanceExistingCard(w);
                return;
            }

            ConvertToRaisedCard(w);
        }

        /// <summary>
        /// AllowsTransparency can only be set before the window is shown;
        /// an already-visible window keeps its current rendering.
        /// </summary>
        private static void TryEnableTransparency(Window w)
        {
            try
            {
                w.AllowsTransparency = true;
                w.Background = Brushes.Transparent;
            }
            catch
            {
                // already visible / native handle exists — keep as is.
            }
        }

        /// <summary>
        /// For chromeless windows that already draw their own card: lift it
        /// with a shadow and give the window room to cast one.
        /// </summary>
        private static void EnhanceExistingCard(Window w)
        {
            if (w.Content is not Border card)
            {
                // Chromeless window without its own card: wrap content in one
                // so it still gets the raised shadow + a real background.
                WrapContentInCard(w, addTitleBar: false);
                return;
            }

            // DialogCard marks the card so the Content-changed hook skips it.
            card.Tag = "DialogCard";

            if (card.Margin.Left < ShadowMargin)
            {
                card.Margin = new Thickness(ShadowMargin);
            }

            card.CornerRadius = card.CornerRadius.TopLeft > 0 ? card.CornerRadius : new CornerRadius(8);
            card.BorderThickness = new Thickness(1);
            card.SetResourceReference(Border.BorderBrushProperty, FirstExisting(w, "WindowFrameBorderBrush", "BorderBrush", "CardBorderBrush", "AppBorderBrush"));

            if (card.Background == null || Equals(card.Background, Brushes.Transparent))
            {
                card.SetResourceReference(Border.BackgroundProperty, FirstExisting(w, "CardBackgroundBrush", "CardBrush", "PrimaryBackgroundBrush", "ShellBackgroundBrush"));
            }

            card.Effect = StrongShadow();
            GrowForShadow(w);
        }

        /// <summary>
        /// For windows with native chrome: convert to a borderless window with
        /// a draggable title bar, a close button and a strong shadow.
        /// </summary>
        private static void ConvertToRaisedCard(Window w)
        {
            TryEnableTransparency(w);
            w.WindowStyle = WindowStyle.None;
            w.Background = Brushes.Transparent;

            WindowChrome.SetWindowChrome(w, new WindowChrome
            {
                CaptionHeight = 44,
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(8),
                ResizeBorderThickness = w.ResizeMode == ResizeMode.NoResize
                    ? new Thickness(0)
                    : new Thickness(8),
                UseAeroCaptionButtons = false
            });

            WrapContentInCard(w, addTitleBar: true);
            GrowForShadow(w);

            // The title bar adds vertical space; grow the fixed height if any.
            if (!double.IsNaN(w.Height))
            {
                w.Height += 44;
            }

            if (w.MinHeight > 0)
            {
                w.MinHeight += 44 + ShadowMargin * 2;
            }

            if (w.MinWidth > 0)
            {
                w.MinWidth += ShadowMargin * 2;
            }
        }

        private static void WrapContentInCard(Window w, bool addTitleBar)
        {
            var content = w.Content as UIElement;
            w.Content = null;

            var card = new Border
            {
                // Marks this card as the one this helper created for the
                // window — the Content-changed hook skips re-chroming it.
                Tag = "DialogCard",
                Margin = new Thickness(ShadowMargin),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                SnapsToDevicePixels = true,
                Effect = StrongShadow()
            };

            card.SetResourceReference(Border.BackgroundProperty, FirstExisting(w, "CardBackgroundBrush", "CardBrush", "PrimaryBackgroundBrush", "ShellBackgroundBrush"));
            card.SetResourceReference(Border.BorderBrushProperty, FirstExisting(w, "WindowFrameBorderBrush", "BorderBrush", "CardBorderBrush", "AppBorderBrush"));

            var panel = new DockPanel();

            if (addTitleBar)
            {
                var titleBar = BuildTitleBar(w);
                DockPanel.SetDock(titleBar, Dock.Top);
                panel.Children.Add(titleBar);
            }

            if (content != null)
            {
                panel.Children.Add(content);
            }

            card.Child = panel;
            w.Content = card;
        }

        private static FrameworkElement BuildTitleBar(Window w)
        {
            var bar = new Border
            {
                Height = 44,
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(8, 8, 0, 0),
                Cursor = Cursors.SizeAll
            };

            bar.SetResourceReference(Border.BackgroundProperty, FirstExisting(w, "HeaderBackgroundBrush", "SecondaryBackgroundBrush", "TitleBarBackgroundBrush", "CardBackgroundBrush"));
            bar.SetResourceReference(Border.BorderBrushProperty, FirstExisting(w, "BorderBrush", "BorderSubtleBrush"));

            // Keep the bar clickable under WindowChrome (DragMove + close).
            WindowChrome.SetIsHitTestVisibleInChrome(bar, true);
            bar.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    try { w.DragMove(); } catch { }
                }
            };

            var grid = new Grid();

            var title = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 52, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title") { Source = w });
            title.SetResourceReference(TextBlock.ForegroundProperty, FirstExisting(w, "TextPrimaryBrush"));

            var glyph = new TextBlock
            {
                Text = "\uE8BB",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            glyph.SetResourceReference(TextBlock.ForegroundProperty, FirstExisting(w, "TextSecondaryBrush", "TextPrimaryBrush"));

            var close = new Button
            {
                Width = 44,
                Height = 44,
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = "Close",
                Content = glyph
            };

            // Strip the default button chrome so only the glyph + red hover
            // show through: just a background border + content presenter.
            var border = new FrameworkElementFactory(typeof(Border), "bd");
            border.SetValue(Border.BackgroundProperty,
                new TemplateBindingExtension(Control.BackgroundProperty));

            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty,
                HorizontalAlignment.Center);
            presenter.SetValue(ContentPresenter.VerticalAlignmentProperty,
                VerticalAlignment.Center);

            border.AppendChild(presenter);

            close.Template = new ControlTemplate(typeof(Button))
            {
                VisualTree = border
            };

            WindowChrome.SetIsHitTestVisibleInChrome(close, true);
            close.Click += (_, _) =>
            {
                try
                {
                    // Dialog close path fires the caller's DialogResult-based flow.
                    w.DialogResult = false;
                }
                catch
                {
                    w.Close();
                }
            };

            close.MouseEnter += (_, _) =>
            {
                close.Background = new SolidColorBrush(Color.FromRgb(232, 17, 35));
                glyph.Foreground = Brushes.White;
            };
            close.MouseLeave += (_, _) =>
            {
                close.Background = Brushes.Transparent;
                glyph.SetResourceReference(TextBlock.ForegroundProperty, FirstExisting(w, "TextSecondaryBrush", "TextPrimaryBrush"));
            };

            grid.Children.Add(title);
            grid.Children.Add(close);
            bar.Child = grid;

            return bar;
        }

        /// <summary>
        /// Dark lift shadow so dialogs clearly read as "above" the windows
        /// behind them.
        /// </summary>
        private static DropShadowEffect StrongShadow()
        {
            return new DropShadowEffect
            {
                BlurRadius = 28,
                ShadowDepth = 6,
                Direction = 270,
                Opacity = 0.55,
                Color = Color.FromRgb(0, 0, 0)
            };
        }

        /// <summary>
        /// Adds shadow headroom to the window so its own drop shadow is not
        /// clipped by the window rectangle.
        /// </summary>
        private static void GrowForShadow(Window w)
        {
            if (!double.IsNaN(w.Width))
            {
                w.Width += ShadowMargin * 2;
            }

            if (!double.IsNaN(w.Height))
            {
                w.Height += ShadowMargin * 2;
            }
        }

        /// <summary>
        /// Returns the first resource key that the window can resolve, so we
        /// never bind to a missing theme entry; falls back to the first key.
        /// </summary>
        private static object FirstExisting(Window w, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (w.TryFindResource(key) != null)
                {
                    return key;
                }
            }

            return keys[0];
        }

        /// <summary>
        /// Increments the dim refcount; the first open scrims the owner. No-op for a null owner.
        /// </summary>
        private static void BeginDim(Window? owner)
        {
            if (owner == null)
            {
                return;
            }

            if (!States.TryGetValue(owner, out var state))
            {
                state = new DimState { OriginalOpacity = owner.Opacity };
                States[owner] = state;
            }

            state.Count++;
            if (state.Count != 1)
            {
                return; // owner already scrimmed or faded
            }

            if (!TryShowScrim(owner, state))
            {
                owner.Opacity = DimOpacity; // no adorner layer — safe fallback
            }
        }

        /// <summary>
        /// Draws the adorner scrim over the owner's content — or installs an
        /// adorner decorator when the owner has none in its visual tree.
        /// Returns false when scrimming is impossible; callers fall back to
        /// opacity dimming.
        /// </summary>
        private static bool TryShowScrim(Window owner, DimState state)
        {
            if (owner.Content is not UIElement content)
            {
                return false;
            }

            var layer = AdornerLayer.GetAdornerLayer(content);
            if (layer == null)
            {
                // No decorator in the owner's template — install one
                // around the content, then retrieve the layer.
                owner.Content = null;
                owner.Content = new AdornerDecorator { Child = content };
                layer = AdornerLayer.GetAdornerLayer(content);
                if (layer == null)
                {
                    return false;
                }
            }

            state.Scrim = new DimAdorner(content);
            layer.Add(state.Scrim);
            return true;
        }

        /// <summary>
        /// Decrements the dim refcount and restores the owner once the last dialog closes.
        /// </summary>
        private static void EndDim(Window? owner)
        {
            if (owner == null || !States.TryGetValue(owner, out var state))
            {
                return;
            }

            state.Count--;
            if (state.Count > 0)
            {
                return; // another dialog for the same owner still open
            }

            if (state.Scrim != null)
            {
                AdornerLayer.GetAdornerLayer(state.Scrim.AdornedElement)
                    ?.Remove(state.Scrim);
                state.Scrim.Detach();
                state.Scrim = null;
            }
            else
            {
                owner.Opacity = state.OriginalOpacity;
            }

            States.Remove(owner);
        }
    }
}
