/*
 * Builds and runs the main window's shell: the sidebar rail, the page banner, page navigation, the
 * settings cards for the media player and the Pro upgrade, and the update indicator. The
 * constructor loads settings and the job queue, lays out the shell and navigates to a start page,
 * and the Loaded handler then starts the queue and the update checks. Each Navigate cancels the
 * previous view's token through BeginView, rebuilds the rail and draws the new page into a fresh
 * body from ScrollBody. Update state moves from the UpdateCycle through RenderUpdateIndicator into
 * RefreshPageTitle, which places the shared headerActions either in the page banner or in the
 * browser toolbar slot.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace AlnoTec
{
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// Shows read-only text in a modal dialog owned by this window, and returns only after the
        /// dialog closes.
        /// </summary>
        void ShowDocument(string title, string text)
        {
            var panel = new DockPanel { Margin = new Thickness(16) };
            var close = Ui.Button("Close", "light");
            // IsCancel lets the Escape key or a click on this button close the dialog without a
            // click handler.
            close.IsCancel = true;
            close.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            close.Margin = new Thickness(0, 12, 0, 0);
            // The button is docked and added before the text box, so the text box, as the
            // DockPanel's last child, fills the remaining space above it.
            DockPanel.SetDock(close, Dock.Bottom);
            panel.Children.Add(close);
            var document = new TextBox {
                Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(16),
                FontFamily = Ui.Sans, FontSize = 15,
                Foreground = Ui.Brush("#232A25"), Background = Ui.Brush("#FFFFFF"),
                BorderBrush = Ui.Brush("#D7DCD3")
            };
            // Screen readers announce the dialog title as the name of the text area.
            AutomationProperties.SetName(document, title);
            panel.Children.Add(document);
            var window = new Window {
                Title = title + " · AlnoTec", Owner = this,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = 660, Height = 500, MinWidth = 300, MinHeight = 220,
                Background = Ui.Brush("#F7F7F2"), Content = panel
            };
            // Focus is set once the content has rendered, when the text box is in the visual tree
            // and can take keyboard focus.
            window.ContentRendered += (s, e) => document.Focus();
            window.ShowDialog();
        }

        /// <summary>
        /// Drops the references to controls that exist only on Settings. RefreshVlcSettings returns
        /// early when settingsVlcButton is null, so later refreshes update only the cached state
        /// and do not touch controls that are no longer shown.
        /// </summary>
        void ReleaseSettingsControls()
        {
            serverPanel = null;
            settingsVlcButton = null;
            settingsVlcDescription = settingsVlcStatus = null;
        }

        /// <summary>
        /// Appends a card to the current body, so ScrollBody must have created body first.
        /// </summary>
        void DrawProUpgradeSettings()
        {
            var card = new StackPanel();
            Ui.Add(card, Ui.Label("Upgrade to AlnoTec Pro", 19, "#232A25", true), 0);
            Ui.Add(card, Ui.Label("• Use your own news servers", 14, "#232A25", false), 8);
            Ui.Add(card, Ui.Label("• Access any Usenet indexing website", 14, "#232A25", false), 4);
            Ui.Add(card, Ui.Label("• Upload NZB files", 14, "#232A25", false), 4);
            var www = Ui.Button("Visit pro-upgrade.example", "light", "arrow");
            www.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            www.ToolTip = "https://pro-upgrade.example";
            www.Click += delegate { OpenWeb("https://pro-upgrade.example"); };
            Ui.Add(card, www, 12);
            Ui.Add(body, Ui.Card(card, "#FFFFFF", "#D7DCD3", 20, 10), 10);
        }

        /// <summary>
        /// The controls are stored in fields so that RefreshVlcSettings can relabel them later; the
        /// call at the end sets their first state.
        /// </summary>
        void DrawVlcSettings()
        {
            var card = new StackPanel();
            Ui.Add(card, Ui.Label("VLC media player", 19, "#232A25", true), 0);
            settingsVlcDescription = Ui.Label(
                "Play any video/audio format using VLC player", 13, "#546259", false);
            Ui.Add(card, settingsVlcDescription, 6);
            settingsVlcButton = Ui.Button("Install VLC player", "light");
            settingsVlcButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            settingsVlcStatus = Ui.Label("", 13, "#546259", false);
            settingsVlcButton.Click += async delegate {
                // An installed copy that cannot be repaired is managed in Windows; a repair is chosen
                // when one is possible, and otherwise the button runs a fresh install.
                if (settingsVlcInstalled && !settingsVlcRepairable) { CheckVlcButton_Click(settingsVlcButton, null); return; }
                // A repair runs only for an installed, repairable copy; in every other case that
                // reaches this line, a fresh install runs.
                bool repair = settingsVlcInstalled && settingsVlcRepairable;
                var task = InstallVlc(repair);
                // The token belongs to the current view, and Navigate cancels it through
                // BeginView, so leaving the page ends the wait below.
                CancellationToken token = viewToken.Token;
                // Waits up to 60 seconds for the installer. A cancelled delay only completes the
                // WhenAny and throws nothing here.
                var completed = await Task.WhenAny(task, Task.Delay(
                    TimeSpan.FromSeconds(60), token));
                // After navigation the install keeps running; it is handed to an observer, and no
                // control of the old page is updated.
                if (token.IsCancellationRequested) {
                    ObserveDetachedVlcSetup(task);
                    return;
                }
                // On a timeout the button's page shows that the install continues, and no error is
                // flagged.
                if (completed != task) RefreshVlcSettings(
                    "Installation is still running. You can leave this page; AlnoTec will continue.",
                    false);
            };
            Ui.Add(card, settingsVlcButton, 10);
            Ui.Add(card, settingsVlcStatus, 7);
            Ui.Add(body, Ui.Card(card, "#FFFFFF", "#D7DCD3", 20, 10), 10);
            RefreshVlcSettings();
        }

        /// <summary>
        /// Re-probes the installed and repairable state only while no player operation is busy. A
        /// state change clears the stored result, so an outdated message is dropped. A result that
        /// is passed in replaces the stored one. The method returns before it touches any control
        /// once the Settings controls are released.
        /// </summary>
        void RefreshVlcSettings(string result = null, bool error = false)
        {
            if (!playerBusy) {
                bool installed = isVlcInstalled();
                bool repairable = installed && canRepairVlc();
                if (installed != settingsVlcInstalled || repairable != settingsVlcRepairable)
                    vlcResult = null;
                settingsVlcInstalled = installed;
                settingsVlcRepairable = repairable;
            }
            if (result != null) { vlcResult = result; vlcError = error; }
            if (settingsVlcButton == null) return;
            // Not installed gives "Install"; installed and repairable gives "Repair"; installed
            // and not repairable gives "Manage", which the click handler sends to
            // CheckVlcButton_Click.
            string ready = !settingsVlcInstalled ? "Install VLC player" :
                settingsVlcRepairable ? "Repair VLC player" : "Manage VLC in Windows";
            // While the player is busy, the button shows the progress text and stays disabled.
            string label = playerBusy ? vlcProgress : ready;
            ((TextBlock)((StackPanel)settingsVlcButton.Content).Children[0]).Text = label;
            AutomationProperties.SetName(settingsVlcButton, label);
            settingsVlcButton.IsEnabled = !playerBusy;
            settingsVlcDescription.Visibility = settingsVlcInstalled ?
                Visibility.Collapsed : Visibility.Visible;
            // The status text comes first from the stored result, then from the hint for an
            // edition managed in Windows, and otherwise is empty, which collapses the status line.
            settingsVlcStatus.Text = vlcResult ?? (settingsVlcInstalled && !settingsVlcRepairable ?
                "This edition of VLC is managed through Windows Installed apps." : "");
            // The colour is grey when there is no result, brown for an error and green for a
            // success.
            settingsVlcStatus.Foreground = Ui.Brush(vlcResult == null ? "#546259" :
                vlcError ? "#965018" : "#31643D");
            settingsVlcStatus.Visibility = settingsVlcStatus.Text.Length == 0 ?
                Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Catches every exception, cancellation included, so a detached install that faults raises
        /// nothing from this async void method.
        /// </summary>
        static async void ObserveDetachedVlcSetup(Task task)
        {
            try { await task; } catch (OperationCanceledException) { } catch { }
        }

        /// <summary>
        /// Pushes the cycle's available release and waiting flag, together with the window's
        /// status, busy and error fields, into the indicator.
        /// </summary>
        void RefreshUpdateIndicator()
        {
            RenderUpdateIndicator(updates.Available, updateStatus, updateBusy,
                updates.Waiting, updateError);
        }

        /// <summary>
        /// Calling this again does nothing once the timer exists, and nothing happens when updates
        /// are not configured. Checks run every six hours, and the first one is queued on the
        /// dispatcher so that it runs after the current handler.
        /// </summary>
        void StartUpdateChecks()
        {
            if (!UpdateService.IsConfigured || updateTimer != null) return;
            updateTimer = new System.Windows.Threading.DispatcherTimer {
                Interval = TimeSpan.FromHours(6)
            };
            updateTimer.Tick += async delegate { await RunUpdateCycle(false); };
            // Stopping the timer on Close keeps ticks from starting update cycles for a window
            // that is gone.
            Closed += delegate { updateTimer.Stop(); };
            updateTimer.Start();
            Dispatcher.BeginInvoke(new Action(async () => await RunUpdateCycle(false)));
        }

        /// <summary>
        /// True while anything is in progress that an update must wait for: exiting, an active job,
        /// imports, player work, site transfers or a signup.
        /// </summary>
        bool UpdateMustWait()
        {
            return exiting || activeJob != null || imports != 0 || playerBusy ||
                siteTransfers.Count != 0 || SignupInProgress;
        }

        /// <summary>
        /// True on the account page, during a checkout, in the geek account flow, during connection
        /// tests or a Pro server edit, while a Settings signup can resume, and on setup step 1
        /// while the news credentials are being edited.
        /// </summary>
        bool SignupInProgress
        {
            // Keep automatic update checks away from Newsgroup Direct checkout and account
            // credentials.
            get { return page == NewsAccountPage ||
                (newsAccountView != null && newsAccountView.HasCheckoutInProgress) ||
                geekAccountFlow ||
                setupConnectionTests > 0 || ProServerEditInProgress ||
                (page == "Settings" && newsAccountView != null &&
                    newsAccountView.Route == NewsAccountRoute.SettingsSignup &&
                    newsAccountView.CanResumeSignupPage) ||
                (page == "Connection setup" && step == 1 && editingNewsCredentials); }
        }

        /// <summary>
        /// Passing nulls makes the main constructor load the settings from SettingsStore and open
        /// the queue in the default data folder.
        /// </summary>
        internal MainWindow() : this(null, null) { }

        internal MainWindow(AppSettings initial, JobStore store)
        {
            // Connects the update cycle to UpdateService for checking, downloading, spotting a
            // release that was tried before, and launching the installer.
            updates = new UpdateCycle(
                cancel => UpdateService.CheckAsync(cancel),
                (release, progress, cancel) =>
                    UpdateService.DownloadAsync(release, progress, cancel),
                release => UpdateService.PreviouslyAttempted(release),
                (release, path) =>
                    UpdateService.LaunchInstaller(release, path, false));
            // When loading fails, default settings are used and the error text is kept. A
            // migration warning is kept the same way, and either one is shown after Loaded.
            try {
                settings = initial ?? SettingsStore.Load();
                settingsError = settings.MigrationWarning;
            } catch (Exception e) {
                settingsError = e.Message;
                settings = new AppSettings();
            }
            // Unless a store is passed in, the queue lives in a "Queue" folder under
            // Program.DataPath.
            queue = store ?? new JobStore(System.IO.Path.Combine(
                Program.DataPath, "Queue"));
            Title = "AlnoTec";
            Width = 1090; Height = 740; MinWidth = 820; MinHeight = 510;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The window opens maximized; Width and Height give its size when it is restored.
            WindowState = WindowState.Maximized;
            shell.Background = Background = Ui.Brush("#F7F7F2");
            FontFamily = Ui.Sans; UseLayoutRounding = true;
            System.Windows.Media.TextOptions.SetTextFormattingMode(this, System.Windows.Media.TextFormattingMode.Display);
            sidebar.Background = Ui.Brush("#202622");
            Ui.Place(shell, sidebar, 0);
            Ui.Place(shell, pane, 1);

            pageTitle.TextWrapping = TextWrapping.NoWrap;
            pageTitle.TextTrimming = TextTrimming.CharacterEllipsis;
            var banner = Ui.Columns(-1, 8, 0);
            Ui.Place(banner, pageTitle, 0);
            updateNotice.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            updateNotice.TextWrapping = TextWrapping.NoWrap;
            updateNotice.TextTrimming = TextTrimming.CharacterEllipsis;
            updateNotice.MaxWidth = 220;
            updateNotice.Margin = new Thickness(0, 0, 10, 0);
            Ui.Place(headerActions, updateNotice, 0);
            // The first child of the button content becomes updateLabel, and the icon is then
            // inserted in front of it.
            var updateContent = (StackPanel)updateButton.Content;
            updateLabel = (TextBlock)updateContent.Children[0];
            updateLabel.Margin = new Thickness(8, 0, 0, 0);
            updateContent.Children.Insert(0, Ui.Icon("downloads", 17, "#232A25"));
            updateButton.Background = updateButton.BorderBrush = Ui.Brush(Ui.Accent);
            updateButton.Height = 36;
            updateButton.Padding = new Thickness(10, 0, 10, 0);
            updateButton.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            updateButton.Click += async (s, e) => await RunUpdateCycle(true);
            // The tooltip still appears on a disabled button, so the status stays readable while
            // an update is busy or waiting.
            ToolTipService.SetShowOnDisabled(updateButton, true);
            Ui.Place(headerActions, updateButton, 1);
            Ui.Place(banner, pageUpdateSlot, 2);
            pageBanner = new Border {
                Child = banner, Height = 55, Padding = new Thickness(31, 0, 18, 0),
                BorderBrush = Ui.Brush("#D7DCD3"), BorderThickness = new Thickness(0, 0, 0, 1)
            };
            DockPanel.SetDock(pageBanner, Dock.Top);
            pane.Children.Add(pageBanner);
            // The width is watched because RefreshPageTitle hides the update label on a narrow
            // browser page.
            pane.SizeChanged += (s, e) => { if (e.WidthChanged) RefreshPageTitle(); };
            // Starts with no release, which hides the update button and the actions.
            RenderUpdateIndicator(null, null, false, false, false);
            content.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            content.VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
            pane.Children.Add(content);
            Content = shell;
            // Setup starts at step 2 once news is configured, and at step 1 otherwise.
            step = settings.IsNewsConfigured ? 2 : 1;
            // Browse opens when news is configured, or when Pro has a geek start URL; otherwise
            // Pro opens Settings and the standard edition opens Connection setup.
            bool geek = Edition.IsPro && !string.IsNullOrEmpty(settings.GeekStartUrl);
            Navigate(settings.IsNewsConfigured || geek ? "Browse NZBs" :
                Edition.IsPro ? "Settings" : "Connection setup");
            // The alert, the queue and the update checks wait until the window is loaded.
            Loaded += delegate {
                if (settingsError != null) Alert(settingsError);
                StartQueue();
                StartUpdateChecks();
            };
            // Re-probes the player whenever the window is activated on Settings, so changes made
            // outside the app appear.
            Activated += (s, e) => {
                if (page == "Settings" && !playerBusy && !exiting) RefreshVlcSettings();
            };
            InitializeWindowLifecycle();
        }

        /// <summary>
        /// For example, an available release with waiting true shows "Update ready" and a disabled
        /// button. With busy true the button is also disabled, and a non-empty status replaces the
        /// default tooltip.
        /// </summary>
        void RenderUpdateIndicator(UpdateRelease available, string status,
            bool busy, bool waiting, bool error)
        {
            bool present = available != null;
            updateButton.Visibility = present ? Visibility.Visible : Visibility.Collapsed;
            updateButton.IsEnabled = present && !busy && !waiting;
            updateNotice.Text = status ?? "";
            RefreshPageTitle();
            if (!present) return;
            string label = waiting ? "Update ready" : "Install update · " + available.Version;
            updateLabel.Text = label;
            string tip = "Download and install AlnoTec " + available.Version +
                ". The app will restart after current work finishes.";
            if (busy || waiting || error) if (!string.IsNullOrEmpty(status)) tip = status;
            updateButton.ToolTip = tip;
            AutomationProperties.SetName(updateButton, label);
            AutomationProperties.SetHelpText(updateButton, tip);
            updateNotice.ToolTip = status;
            updateNotice.Foreground = Ui.Brush(error ? "#965018" : "#546259");
        }

        /// <summary>
        /// The Settings controls are released and the old view is cancelled before page changes.
        /// page is set before RefreshPageTitle and DrawRail because both read it.
        /// </summary>
        void Navigate(string target)
        {
            // Keep a signup checkout while the operator moves from the account page to Settings.
            if (page == NewsAccountPage && target == "Settings" && newsAccountView != null)
                newsAccountView.RetainCheckoutForSettings();
            if (page == "Settings") ReleaseSettingsControls();
            // Leaving setup clears the credential-edit flag, so SignupInProgress stops holding
            // back updates.
            if (target != "Connection setup") editingNewsCredentials = false;
            BeginView();
            page = target;
            RefreshPageTitle();
            DrawRail();
            if (page == "Connection setup") { DrawSetup(); return; }
            // The body must exist before the Draw methods add to it. The account page replaces the
            // scroller with its own view, and setup returns before this line because it draws its
            // own content.
            content.Content = ScrollBody(30);
            if (page == NewsAccountPage) { content.Content = newsAccountView; return; }
            if (page == "Browse NZBs") DrawSite();
            else if (page == "Downloads") DrawJobs();
            else DrawSettings();
        }

        /// <summary>
        /// On the browser page the banner is hidden and the update actions move to the site toolbar
        /// slot; every other page uses the banner slot.
        /// </summary>
        void RefreshPageTitle()
        {
            bool browser = page == "Browse NZBs";
            pageTitle.Text = browser ? "" : page;
            pageBanner.Visibility = browser ? Visibility.Collapsed : Visibility.Visible;
            var slot = browser ? siteUpdateSlot : pageUpdateSlot;
            // An element can have only one parent, so headerActions is detached from its previous
            // ContentControl before it is moved.
            if (slot != null && !ReferenceEquals(slot.Content, headerActions)) {
                var previous = headerActions.Parent as ContentControl;
                if (previous != null) previous.Content = null;
                slot.Content = headerActions;
            }
            // On the browser page below 1050 pixels, for example at 900, only the icon of the
            // update button remains.
            updateLabel.Visibility = browser && pane.ActualWidth < 1050 ?
                Visibility.Collapsed : Visibility.Visible;
            bool update = updateButton.Visibility == Visibility.Visible;
            headerActions.Visibility = update ? Visibility.Visible : Visibility.Collapsed;
            updateNotice.Visibility = !browser && update && !string.IsNullOrEmpty(updateNotice.Text) ?
                Visibility.Visible : Visibility.Collapsed;
            // The gap before the site slot appears only when there is an update button.
            if (siteUpdateSlot != null)
                siteUpdateSlot.Margin = new Thickness(update ? 8 : 0, 0, 0, 0);
        }

        void OnSiteStatusCreated()
        {
            // DrawRail also calls this binding, so whichever of the rail label and the site status
            // exists second completes it.
            BindBrowserRailStatus();
        }

        void OnSiteToolbarCreated()
        {
            // The site toolbar now exists, so the update actions can move into its slot.
            RefreshPageTitle();
        }

        void BindBrowserRailStatus()
        {
            if (browserRailStatus == null || siteStatus == null) return;
            // The converter reduces the status to one line for the rail, and the tooltip below
            // shows the full text.
            browserRailStatus.SetBinding(TextBlock.TextProperty, new Binding("Text") {
                Source = siteStatus,
                Converter = new SingleLineBrowserStatus(),
                Mode = BindingMode.OneWay
            });
            browserRailStatus.SetBinding(ToolTipProperty, new Binding("Text") {
                Source = siteStatus
            });
        }

        /// <summary>
        /// Cancels and disposes the previous view's token so async work started for the old page
        /// stops, then gives the new view a fresh token and the next screenId.
        /// </summary>
        void BeginView()
        {
            if (viewToken != null) { viewToken.Cancel(); viewToken.Dispose(); }
            viewToken = new CancellationTokenSource();
            screenId++;
        }

        System.Windows.Controls.ScrollViewer ScrollBody(int topMargin, int leftMargin = 31)
        {
            // Replaces the shared body field that the Draw methods and Header add to. The Settings
            // page gets a SettingsScrollViewer.
            body = new StackPanel { Margin = new Thickness(leftMargin, topMargin, 31, 34), MaxWidth = 1000 };
            var scroller = page == "Settings" ? new SettingsScrollViewer() : new ScrollViewer();
            scroller.Content = body;
            scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            return scroller;
        }

        void DrawRail()
        {
            // The sidebar is rebuilt on each navigation; clearing browserRailStatus keeps the
            // binding off a label that was removed.
            sidebar.Children.Clear(); browserRailStatus = null;
            var top = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(Edition.IsPro ? 15 : 22, 27, 8, 38) };
            var mark = Ui.Card(Ui.Icon("mark", 25, "#202622"), Ui.Accent, Ui.Accent, 4, 7);
            top.Children.Add(mark);
            var title = Ui.Label("AlnoTec", Edition.IsPro ? 19 : 23, "#F9FAF4", true);
            title.Margin = new Thickness(Edition.IsPro ? 6 : 10, 0, 0, 0); title.TextWrapping = TextWrapping.NoWrap;
            top.Children.Add(title);
            DockPanel.SetDock(top, Dock.Top); sidebar.Children.Add(top);

            var bottom = new StackPanel { Margin = new Thickness(12, 12, 12, 19) };
            bottom.Children.Add(Nav("Settings", "settings"));
            if (!Edition.IsPro) bottom.Children.Add(Nav("Connection setup", "setup"));
            Button exit = Ui.Button("Exit AlnoTec", "nav", "exit");
            exit.ToolTip = "Quit AlnoTec. Closing the window keeps it running in the notification area.";
            exit.Click += delegate { ExitApplication(); };
            bottom.Children.Add(exit);
            Border divider = new Border { Height = 1, Background = Ui.Brush("#3A433B"), Margin = new Thickness(8, 13, 8, 16) };
            bottom.Children.Add(divider);
            var statusRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 0) };
            statusRow.Children.Add(new Border { Background = Ui.Brush(settings.IsNewsConfigured ? "#98CF9D" : "#B2AA89"), Width = 7, Height = 7, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 8, 0) });
            serverStatus.Text = settings.IsNewsConfigured ? "Server configured" : "Server not linked";
            // serverStatus and railSpeed persist across rebuilds, so each is detached from its old
            // panel before it is added again.
            if (serverStatus.Parent is Panel statusParent) statusParent.Children.Remove(serverStatus);
            statusRow.Children.Add(serverStatus);
            bottom.Children.Add(statusRow);
            if (railSpeed.Parent is Panel speedParent) speedParent.Children.Remove(railSpeed);
            railSpeed.Margin = new Thickness(12, 6, 0, 0); bottom.Children.Add(railSpeed); ShowRailRate();
            DockPanel.SetDock(bottom, Dock.Bottom); sidebar.Children.Add(bottom);

            var middle = new StackPanel { Margin = new Thickness(12, 0, 12, 0) };
            Ui.Add(middle, Nav("Browse NZBs", "browse"), 4);
            failedCount = Ui.Label("", 11, "#FFC094", true);
            RefreshFailedCount();
            Ui.Add(middle, Nav("Downloads", "downloads", failedCount), 4);
            if (Edition.IsPro && page == "Browse NZBs") {
                browserRailStatus = Ui.Label("", 12, "#C6CEC2", false);
                browserRailStatus.Height = 72;
                browserRailStatus.Margin = new Thickness(12, 16, 8, 0);
                browserRailStatus.TextTrimming = TextTrimming.WordEllipsis;
                AutomationProperties.SetName(browserRailStatus, "Browser status");
                middle.Children.Add(browserRailStatus);
                BindBrowserRailStatus();
            }
            DockPanel.SetDock(middle, Dock.Top); sidebar.Children.Add(middle);
            // The guide is added last, so in the DockPanel it fills the space left below the
            // middle section.
            if (!Edition.IsPro && page == "Browse NZBs") sidebar.Children.Add(BrowseDownloadGuide());
        }

        void RefreshFailedCount()
        {
            // Counts jobs in the "Failed" state: 0 hides the label, 1 gives "1 failed download"
            // and 3 gives "3 failed downloads".
            int failed = queue.Jobs.Count(j => j.State == "Failed");
            failedCount.Text = failed == 1 ? "1 failed download" : failed + " failed downloads";
            failedCount.Visibility = failed == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        void ShowRailRate()
        {
            // The speed and connection count are shown only while the active job's note reads
            // "Downloading".
            bool live = activeJob != null && activeJob.Note == "Downloading";
            railSpeed.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
            if (live) railSpeed.Text = "↓  " + Rate(activeJob.BytesPerSecond) +
                "\n" + ConnectionCount(activeJob);
        }

        Button Nav(string name, string icon, TextBlock detail = null)
        {
            // On the account page, Settings or Connection setup is highlighted instead, depending
            // on where the account view returns to.
            bool active = page == name || (page == NewsAccountPage && newsAccountView != null &&
                name == (newsAccountView.ReturnsToSettings ? "Settings" : "Connection setup"));
            var b = Ui.Button(name, active ? "active" : "nav", icon, detail);
            b.Click += delegate { Navigate(name); };
            return b;
        }

        /// <summary>
        /// Adds a title and subtitle to body, which ScrollBody must have created.
        /// </summary>
        void Header(string title, string subtitle)
        {
            Ui.Add(body, Ui.Label(title, 34, "#232A25", true), 0);
            Ui.Add(body, Ui.Label(subtitle, 15, "#546259", false), 6);
        }
    }
}
