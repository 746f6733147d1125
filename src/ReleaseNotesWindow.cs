using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlnoTec
{
    // The "what's new" window, showing one release's notes.
    internal sealed class ReleaseNotesWindow : Window
    {
        internal ReleaseNotesWindow(string notes)
        {
            Title = "AlnoTec - What's new";
            // Keeps 40 px free on each side of the work area, between 280 and 600 wide; on a 1000
            // px work area that gives 600, on 300 px it gives 280.
            Width = Math.Min(600, Math.Max(280, SystemParameters.WorkArea.Width - 80));
            // Clamps MinWidth to Width so it never exceeds the starting width on a narrow screen.
            MinWidth = Math.Min(360, Width); MinHeight = 150;
            // Never below 200, so on a very short work area the window may be taller than the
            // screen, but the body still gets at least 80 px.
            MaxHeight = Math.Max(200, SystemParameters.WorkArea.Height - 80);
            SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.CanResize; ShowInTaskbar = false;
            Background = Ui.Brush("#F7F7F2"); FontFamily = Ui.Sans;

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // A read-only text box so a long changelog scrolls and its text stays
            // selectable. The ceiling reserves room for the button below it within
            // the window's own maximum, so the two never overlap on a short screen.
            var body = new TextBox
            {
                Text = (notes ?? "").Trim(),
                IsReadOnly = true,
                IsReadOnlyCaretVisible = false,
                TextWrapping = TextWrapping.Wrap,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = MaxHeight - 120,
                FontFamily = Ui.Sans,
                FontSize = 14,
                Foreground = Ui.Brush("#232A25"),
                Background = Ui.Brush("#F7F7F2"),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
            };
            System.Windows.Automation.AutomationProperties.SetName(body, "Update changelog");
            grid.Children.Add(body);

            var close = Ui.Button("Close", "primary");
            close.IsCancel = true;
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.Margin = new Thickness(0, 16, 0, 0);
            close.Click += (s, e) => Close();
            Grid.SetRow(close, 1);
            grid.Children.Add(close);

            Content = new Border { Padding = new Thickness(20), Background = Ui.Brush("#F7F7F2"), Child = grid };
        }

        // Shows the changelog at path, owned by and centred on owner when there is one.
        internal static void Open(Window owner, string path)
        {
            // Reads the whole file synchronously; a missing or unreadable path throws here before
            // any window is created.
            var window = new ReleaseNotesWindow(System.IO.File.ReadAllText(path));
            if (owner != null)
            {
                window.Owner = owner; window.Icon = owner.Icon; window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Non-modal, so the caller continues and the owner stays usable while the notes are
            // open.
            window.Show();
        }
    }
}
