/*
 * Builds WPF elements in code from a few fixed fonts, hex colours and styles: labels, glyph icons,
 * flat buttons, cards and column grids. Colours are passed as hex strings and turned into frozen
 * brushes by Brush, which every other builder calls. Buttons share one sealed template and take
 * their colours from the style name. Post hands work to the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AlnoTec
{
    // The small drawing kit every page is built with.
    internal static class Ui
    {
        internal static readonly FontFamily Sans = new FontFamily("Segoe UI");
        internal static readonly FontFamily Mono = new FontFamily("Consolas");
        /// <summary>
        /// WPF reads the comma list as a fallback: the second family is used for glyphs the first
        /// font lacks or when it is not installed.
        /// </summary>
        internal static readonly FontFamily Glyphs = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        /// <summary>
        /// Kept as a hex string, not a brush, because every builder takes colours as text and
        /// passes them through Brush.
        /// </summary>
        internal const string Accent = "#B9DC7E";

        internal static SolidColorBrush Brush(string hex)
        {
            // Accepts forms such as "#RRGGBB" and "#AARRGGBB"; "#00FFFFFF" has zero alpha, so it
            // paints nothing.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // A frozen brush cannot change afterwards and may be used from any thread.
            brush.Freeze();
            return brush;
        }

        internal static TextBlock Label(string text, double size, string color, bool bold = false)
        {
            // Labels wrap by default; Button switches its label to NoWrap.
            return new TextBlock
            {
                Text = text, FontFamily = Sans, FontSize = size, Foreground = Brush(color),
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap
            };
        }

        // Segoe MDL2 / Fluent codepoints for the glyphs the pages name.
        internal static TextBlock Icon(string name, double size, string color)
        {
            string glyph;
            // "downloads" and "mark" share one glyph.
            switch (name)
            {
                case "downloads": case "mark": glyph = "\uE896"; break;
                case "lock": glyph = "\uE72E"; break;
                case "arrow": glyph = "\uE72A"; break;
                case "folder": glyph = "\uE8B7"; break;
                case "resume": glyph = "\uE768"; break;
                case "pause": glyph = "\uE769"; break;
                case "link": glyph = "\uE71B"; break;
                case "settings": glyph = "\uE713"; break;
                case "setup": glyph = "\uE703"; break;
                case "browse": glyph = "\uE774"; break;
                case "exit": glyph = "\uE7E8"; break;
                // An unknown name throws when the page is built, rather than showing an empty box.
                default: throw new ArgumentException("Unknown icon " + name, "name");
            }
            return new TextBlock
            {
                Text = glyph, FontFamily = Glyphs, FontSize = size, Foreground = Brush(color),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Built once, in the static initializer, and shared by every button.
        /// </summary>
        private static readonly ControlTemplate Flat = FlatTemplate();
        private static ControlTemplate FlatTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            // Each template binding passes the button's own property through, so Background,
            // border and padding set on a button show in the shared template.
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
            border.AppendChild(presenter);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            // When two triggers set the same property, WPF applies the later one, so the disabled
            // opacity of 0.5 wins over the hover opacity of 0.85.
            template.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(UIElement.OpacityProperty, 0.85) } });
            template.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false, Setters = { new Setter(UIElement.OpacityProperty, 0.5) } });
            // Sealing makes the shared template read-only.
            template.Seal();
            return template;
        }

        /// <summary>
        /// Styles: light, primary, nav and active (the highlighted nav item). The content is a
        /// horizontal StackPanel whose first child is the label, so callers can rewrite the text;
        /// an icon and a detail follow it.
        /// </summary>
        internal static Button Button(string text, string style, string icon = null, TextBlock detail = null)
        {
            // Example: "active" gives "#F9FAF4" with a semibold label at 15; "nav" gives
            // "#C6CEC2", normal weight, at 15; "light" and "primary" give "#232A25", semibold, at
            // 14.
            bool nav = style == "nav" || style == "active";
            string fore = nav ? (style == "active" ? "#F9FAF4" : "#C6CEC2") : "#232A25";
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var label = Label(text, nav ? 15 : 14, fore, !nav || style == "active");
            // The text stays on one line; the row takes the width it needs.
            label.TextWrapping = TextWrapping.NoWrap;
            label.VerticalAlignment = VerticalAlignment.Center;
            // The label must stay the first child, since callers replace its text through
            // Children[0].
            row.Children.Add(label);
            if (icon != null)
            {
                var glyph = Icon(icon, 14, fore);
                glyph.Margin = new Thickness(8, 0, 0, 0);
                row.Children.Add(glyph);
            }
            if (detail != null)
            {
                detail.Margin = new Thickness(8, 0, 0, 0); detail.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(detail);
            }
            // Nav and other unknown style names get a transparent background and border. The
            // border stays 1 pixel wide in every style, so buttons of different styles have the
            // same size.
            var button = new Button
            {
                Content = row, Template = Flat, Cursor = Cursors.Hand, FontFamily = Sans,
                Padding = nav ? new Thickness(12, 9, 12, 9) : new Thickness(14, 7, 14, 7),
                HorizontalContentAlignment = nav ? HorizontalAlignment.Left : HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brush(style == "primary" ? Accent : style == "light" ? "#FFFFFF" : style == "active" ? "#343D36" : "#00FFFFFF"),
                BorderBrush = Brush(style == "light" ? "#C9D0C5" : style == "primary" ? Accent : "#00FFFFFF"),
                BorderThickness = new Thickness(1)
            };
            // The spoken name comes from the text given here; underscores are dropped, so "_Save"
            // is announced as "Save". A later change to the label text leaves this name unchanged
            // unless the caller sets it again.
            AutomationProperties.SetName(button, text.Replace("_", ""));
            return button;
        }

        internal static Border Card(UIElement child, string background = "#FFFFFF", string border = "#D7DCD3", double padding = 16, double radius = 10)
        {
            return new Border
            {
                Child = child, Background = Brush(background), BorderBrush = Brush(border),
                BorderThickness = new Thickness(1), Padding = new Thickness(padding), CornerRadius = new CornerRadius(radius)
            };
        }

        /// <summary>
        /// Negative widths are star shares, 0 is Auto and positive widths are pixels.
        /// </summary>
        internal static Grid Columns(params double[] widths)
        {
            var grid = new Grid();
            // Example: Columns(-1, 0, 120) gives a star column of share 1, an Auto column and a
            // 120-pixel column.
            foreach (var w in widths)
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = w < 0 ? new GridLength(-w, GridUnitType.Star) : w == 0 ? GridLength.Auto : new GridLength(w)
                });
            return grid;
        }

        internal static void Place(Grid grid, UIElement child, int column = 0)
        {
            // Only the column is set, so the child sits in row 0 unless the caller sets a row.
            Grid.SetColumn(child, column);
            grid.Children.Add(child);
        }

        // Adds child below what the panel holds, top pixels down; its other margins are kept.
        internal static void Add(Panel panel, FrameworkElement child, double top)
        {
            // Thickness is a struct, so the margin is copied and rebuilt with the new top.
            var m = child.Margin;
            child.Margin = new Thickness(m.Left, top, m.Right, m.Bottom);
            panel.Children.Add(child);
        }

        // Gives an input box the common look and the name screen readers announce.
        internal static void Field(Control input, string name)
        {
            input.FontFamily = Sans; input.FontSize = 14;
            input.Padding = new Thickness(8, 6, 8, 6);
            input.BorderBrush = Brush("#C9D0C5");
            // Without this name a screen reader has no label to announce for the box.
            AutomationProperties.SetName(input, name);
        }

        // Runs action on the UI thread; callbacks from the browser or a worker use it.
        internal static void Post(Action action)
        {
            // BeginInvoke queues the action and returns at once, so the caller does not wait for
            // it to run. It needs Application.Current to be set.
            Application.Current.Dispatcher.BeginInvoke(action);
        }
    }
}
