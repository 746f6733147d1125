/*
 * Handles window shutdown, a few window events, small helper controls and data holders for the
 * browser and settings pages, and the import of NZB data into the download queue. Files reach the
 * queue through ImportFile (a single browser download) or the file dialog, which passes them one
 * at a time to ImportLocalNzbs. Both read each file as a stream and hand it to ImportStream.
 * ImportStream stages a job off the UI thread and then appends it, or discards it if
 * queueGeneration changed while staging. The shared `imports` counter and the `exiting` flag
 * together decide when a pending window close can finally run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;

namespace AlnoTec
{
    partial class MainWindow : Window
    {
        private void BeginExitCleanup()
        {
            // Set before the guard so that every call, including a repeated one, marks the window
            // as exiting; other handlers check this flag to skip alerts and navigation.
            exiting = true;
            // The guard makes the cancellations and disposals below run at most once, however many
            // times shutdown is requested.
            if (cleanupStarted)
                return;
            cleanupStarted = true;
            if (viewToken != null)
                viewToken.Cancel();
            maintenanceCancellation.Cancel();
            if (transferCancellation != null)
                transferCancellation.Cancel();
            DisposeSite();
            if (newsAccountView != null)
            {
                newsAccountView.Dispose();
                newsAccountView = null;
            }
            if (draftNewsPassword != null)
                draftNewsPassword.Clear();
        }

        /// <summary>
        /// A job is runnable only while it is "Queued" and it either has local files or a news
        /// server is configured; a queued job without local files waits while news settings are
        /// missing.
        /// </summary>
        private bool RunnableJob(Job j)
        {
            return j.State == "Queued" && (HasLocalFiles(j) || settings.IsNewsConfigured);
        }

        private static bool RunnableNewsServer(NewsServer s) { return s.Enabled; }

        private bool ConfirmInstall(UpdateRelease release)
        {
            // The default result is No, so only an explicit Yes returns true.
            return MessageBox.Show(this, "Install AlnoTec " + release.Version
                    + " for your Windows account and open the installed app? Your portable executable stays in its current folder.",
                    "Update portable AlnoTec", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No)
                == MessageBoxResult.Yes;
        }

        private static void LaunchInstall(UpdateRelease release, string path)
        {
            UpdateService.LaunchInstaller(release, path, false);
        }

        private void WindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only width changes refresh the title; resizing height alone leaves it as it is.
            if (e.WidthChanged)
                RefreshPageTitle();
        }

        private void StartupReady(object sender, RoutedEventArgs e)
        {
            if (settingsError != null)
                Alert(settingsError);
            StartQueue();
            StartUpdateChecks();
        }

        private void SettingsPoll(object sender, EventArgs e)
        {
            // VLC settings are re-read only while the Settings page is showing, the player is idle
            // and the window is not closing.
            if (page == "Settings" && !playerBusy && !exiting)
                RefreshVlcSettings(null, false);
        }

        private void RetryBrowserClick(object sender, RoutedEventArgs e)
        {
            requestedSiteUrl = null;
            NavigateRequestedPage();
        }

        private void WebView2DownloadClick(object sender, RoutedEventArgs e)
        {
            // Canonical WebView2 runtime link from Microsoft's official WebView2 page.
            OpenWeb("https://developer.microsoft.com/en-us/microsoft-edge/webview2/#download");
        }

        private void BrowserNewProfileClick(object sender, RoutedEventArgs e)
        {
            DisposeSite();
            DrawSite();
        }

        /// <summary>
        /// Non-interactive overlay that shows an instruction label and a cloud glyph.
        /// MeasureOverride switches between a side-by-side and a stacked layout based on the height
        /// available.
        /// </summary>
        sealed class BrowseGuideLayout : Grid
        {
            const string Instruction = "Click this icon beneath a release to download it...";
            readonly StackPanel group;
            readonly TextBlock instruction;
            readonly System.Windows.Shapes.Path glyph;

            internal BrowseGuideLayout()
            {
                Margin = new Thickness(4, 0, 4, 0);
                group = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                instruction = Ui.Label(Instruction, 13.0, "#F6F8F2", true);
                group.Children.Add(instruction);
                // Freezing the parsed geometry makes it unmodifiable, so WPF does not track
                // changes to it.
                Geometry cloud = Geometry.Parse("F0 M6.4,20.5 C2.8,20.5 0,17.8 0,14.2 C0,11.3 1.8,8.9 4.7,7.8 C5.1,3.4 8.2,0 12.2,0 C14.9,0 17,1.2 18.6,3.3 C19.3,3.0 20,2.9 20.8,2.9 C23.4,2.9 25.2,5.2 25.2,8.6 C27.7,9.6 29.2,11.9 29.2,14.6 C29.2,18 26.5,20.5 22.9,20.5 Z M11.6,6 L15.4,6 L15.4,11.8 L19.6,11.8 L13.5,17.9 L7.6,11.8 L11.6,11.8 Z");
                cloud.Freeze();
                glyph = new System.Windows.Shapes.Path
                {
                    Data = cloud,
                    Fill = Ui.Brush("#B1B9B4"),
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                group.Children.Add(glyph);
                Children.Add(group);
                AutomationProperties.SetName(this, "NZBGeek download guide");
                AutomationProperties.SetName(glyph, "NZBGeek cloud download icon");
                // Hit testing is off so mouse input passes through to whatever lies beneath the
                // guide.
                IsHitTestVisible = false;
            }

            protected override Size MeasureOverride(Size available)
            {
                // Example: at 300×80 the layout is compact, so the group is horizontal, 158 wide,
                // with a 29 icon and an 8 gap, leaving 158−29−8 = 121 for the text; at 300×200 it
                // stacks, the text is 158 wide and the icon is 34 with an 11 top gap.
                bool compact = available.Height < 115.0;
                group.Orientation = compact
                    ? Orientation.Horizontal : Orientation.Vertical;
                // The width is 190 below 58 of height and 158 otherwise, but never more than the
                // available width and never negative.
                double groupWidth = Math.Min(
                    available.Height < 58.0 ? 190.0 : 158.0,
                    Math.Max(0.0, available.Width));
                double iconWidth = compact ? 29.0 : 34.0;
                double gap = compact ? 8.0 : 11.0;
                instruction.Width = compact
                    ? Math.Max(0.0, groupWidth - iconWidth - gap) : groupWidth;
                glyph.Width = iconWidth;
                // Keeps the icon at a 29.2:20.5 width-to-height ratio, for example 29 wide gives
                // about 20.36 high.
                glyph.Height = iconWidth * 20.5 / 29.2;
                glyph.Margin = compact
                    ? new Thickness(gap, 0, 0, 0)
                    : new Thickness(0, gap, 0, 0);
                return base.MeasureOverride(available);
            }
        }

        sealed class InlineDocument
        {
            internal ulong Navigation;
            internal string Url;
            internal bool ReleaseLink;
            internal bool Committed;
            internal bool DocumentRequested;
            internal bool Ambiguous;
            internal Task<Stream> Body;
            internal bool TooLarge;
        }

        sealed class SingleLineBrowserStatus : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter,
                CultureInfo culture)
            {
                // A null or non-string value becomes empty; "\r\n" is replaced before the single
                // characters so a Windows line break yields one space, not two, e.g. "a\r\nb\tc"
                // becomes "a b c".
                return (value as string ?? "")
                    .Replace("\r\n", " ")
                    .Replace('\r', ' ')
                    .Replace('\n', ' ')
                    .Replace('\t', ' ');
            }

            public object ConvertBack(object value, Type targetType, object parameter,
                CultureInfo culture)
            {
                // Only one-way bindings can use this converter.
                throw new NotSupportedException();
            }
        }

        sealed class SettingsScrollViewer : ScrollViewer
        {
            const double DistancePerNotch = 24.0;
            double? pendingWheelOffset;

            /// <summary>
            /// Scrolls a fixed 24 per wheel notch, or one viewport per notch when the system wheel
            /// setting is negative. The event is always marked handled so outer scroll viewers do
            /// not also scroll.
            /// </summary>
            protected override void OnMouseWheel(MouseWheelEventArgs e)
            {
                if (e.Handled)
                    return;
                e.Handled = true;
                int lines = SystemParameters.WheelScrollLines;
                double scrollable = ScrollableHeight;
                if (e.Delta == 0 || lines == 0 || scrollable <= 0.0)
                    return;
                double eachLine = lines < 0
                    ? ViewportHeight : DistancePerNotch;
                // VerticalOffset lags until layout runs, so quick notches build on the last
                // requested offset: from 100, two Delta=120 notches give 76 then 52 rather than 76
                // twice.
                double requested = (pendingWheelOffset ?? VerticalOffset)
                    - eachLine * e.Delta / 120.0;
                // The target is clamped to between 0 and ScrollableHeight.
                var bounded = Math.Max(0.0, Math.Min(scrollable, requested));
                pendingWheelOffset = bounded;
                ScrollToVerticalOffset(bounded);
            }

            protected override void OnScrollChanged(ScrollChangedEventArgs e)
            {
                // Once the scroll has actually been applied, the next wheel step starts from the
                // real offset again.
                pendingWheelOffset = null;
                base.OnScrollChanged(e);
            }
        }

        sealed class QueueRowTarget
        {
            internal Job Job;
            internal Border Card;
            internal Border Marker;
        }

        /// <summary>
        /// Keeps the exact handler delegates it subscribed with, so Detach can remove those same
        /// instances; Operation must be set before Detach or Dispose runs.
        /// </summary>
        sealed class BrowserTransfer : IDisposable
        {
            internal Microsoft.Web.WebView2.Wpf.WebView2 View;
            internal CoreWebView2DownloadOperation Operation;
            internal string Folder;
            internal string Path;
            internal string Title;
            internal bool TooLarge;
            internal bool Ended;
            internal EventHandler<object> Changed;
            internal EventHandler<object> Progress;

            internal void Detach()
            {
                Operation.BytesReceivedChanged -= Progress;
                Operation.StateChanged -= Changed;
            }

            /// <summary>
            /// Ends the transfer once its download has finished either way; it is then no longer
            /// cancelled when the site closes.
            /// </summary>
            public void Dispose()
            {
                // The Ended flag makes Dispose idempotent, so the handlers are detached only once.
                if (Ended)
                    return;
                Ended = true;
                Detach();
            }
        }

        static class PasswordSource
        {
            /// <summary>
            /// The password the form submits: what the box holds, or the saved password while the
            /// box is empty.
            /// </summary>
            internal static string SubmittedValue(PasswordBox box, string saved)
            {
                // A null saved password yields "", so the result is never null.
                return box.Password.Length > 0 ? box.Password : saved ?? "";
            }
        }

        private async Task ImportFile(string filePath, string title)
        {
            try
            {
                // A browser download without a .nzb name takes its title from the manifest here,
                // so an unreadable file is reported like any other failed import.
                title = title ?? ManifestTitle(filePath, null);
                // The stream stays open across the await until ImportStream has finished staging,
                // and is disposed afterwards.
                using (var data = File.OpenRead(filePath))
                    await ImportStream(title, data);
            }
            catch (Exception ex)
            {
                // Failures from reading the title, opening the file or importing it all end here;
                // no alert is shown once shutdown has begun.
                if (!exiting)
                    Alert(ex.GetBaseException().Message);
            }
        }

        private async void AddClick(object sender, RoutedEventArgs e)
        {
            // An exception escaping an async void handler would reach the dispatcher, so every
            // failure, including the Pro check, becomes an alert here.
            try { await ChooseLocalNzbs(); }
            catch (Exception ex) { if (!exiting) Alert(ex.GetBaseException().Message); }
        }

        private async Task ChooseLocalNzbs()
        {
            var open = new Microsoft.Win32.OpenFileDialog();
            open.Title = "Add NZB files";
            open.Filter = "NZB files (*.nzb)|*.nzb";
            open.InitialDirectory = AppSettings.WindowsDownloadsFolder();
            open.Multiselect = true;
            open.CheckFileExists = true;
            // NZB files are data; never let a selection alter the process cwd.
            open.RestoreDirectory = true;
            if (open.ShowDialog(this) != true)
                return;
            var failures = await ImportLocalNzbs(open.FileNames);
            if (failures.Count > 0 && !exiting)
            {
                // At most five failures are listed; with 8 failures the alert shows 5 lines
                // followed by "And 3 more."
                string message = string.Join(Environment.NewLine, failures.Take(5));
                if (failures.Count > 5)
                    message += Environment.NewLine + "And " + (failures.Count - 5) + " more.";
                Alert("Some NZB files could not be added." + Environment.NewLine
                    + message);
            }
        }

        private async Task<List<string>> ImportLocalNzbs(string[] files)
        {
            // Throws before any file is opened; the caller turns this into an alert.
            if (!Edition.IsPro)
                throw new InvalidOperationException("Local NZB files require AlnoTec Pro.");
            int generation = queueGeneration;
            var failures = new List<string>();
            foreach (string file in files)
            {
                // The loop stops early if shutdown starts or the queue generation changes between
                // files; files already imported stay in the queue.
                if (exiting || generation != queueGeneration)
                    break;
                try
                {
                    using (var data = File.OpenRead(file))
                        await ImportStream(Path.GetFileNameWithoutExtension(file), data);
                }
                catch (Exception ex)
                {
                    // A failing file is recorded and the loop moves on to the next file instead of
                    // aborting the batch.
                    failures.Add(Path.GetFileName(file) + " — " + ex.GetBaseException().Message);
                }
            }
            return failures;
        }

        async Task ImportStream(string title, Stream data)
        {
            // The 500 limit counts imports still in flight, so parallel imports cannot overshoot
            // it; for example, 498 jobs plus 2 running imports rejects a third.
            if (queue.Jobs.Count + imports >= 500)
                throw new InvalidOperationException("Remove old queue entries before adding more files.");
            imports++;
            try
            {
                int generation = queueGeneration;
                // Staging runs on the thread pool; the generation is captured first so a change
                // made during the await can be detected afterwards.
                Job staged = await Task.Run(() => queue.Stage(title, data));
                if (generation != queueGeneration)
                {
                    try { queue.Remove(staged); }
                    catch
                    {
                        // If the stale job cannot be removed, it is put back into the list marked
                        // "Removal pending" so it stays visible, and the error is rethrown to the
                        // caller.
                        staged.State = "Removal pending";
                        queue.Jobs.Add(staged);
                        if (!exiting && page == "Downloads") Navigate("Downloads");
                        throw;
                    }
                }
                else
                {
                    queue.Append(staged);
                    if (!exiting)
                    {
                        if (page == "Browse NZBs" || page == "Downloads") Navigate("Downloads");
                        StartQueue();
                    }
                }
            }
            finally
            {
                imports--;
                // When a close was deferred, the last import to finish closes the window, but only
                // once no job is active.
                if (exiting && imports == 0 && activeJob == null) Close();
            }
        }
    }
}
