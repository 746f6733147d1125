/*
 * Handles three parts of the main window: drag-reordering of the Downloads queue, the tabbed
 * connection setup page, and the embedded WebView2 site browser with its NZB downloads. During a
 * queue drag, GapTarget finds the row under the pointer and RouteQueueDrag checks the drop, shows
 * a before/after marker and auto-scrolls with one shared DispatcherTimer; on commit it calls
 * MoveJobTo. DrawSite builds the browser page once and keeps siteLayout; OpenSite then creates the
 * WebView2 asynchronously and ConfigureWebsiteView wires its events. Each async step and callback
 * captures siteLifetime, and DisposeSite increments it, so work belonging to an older browser
 * instance stops. StartWebDownload cancels each browser download unless it is an NZB, saves
 * accepted files to a temporary folder, imports them and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AlnoTec {
  internal partial class MainWindow {
    /// <summary>
    /// Returns the first other queue row whose card, stretched by 6 px above and below, contains
    /// the pointer. It returns null when no queue drag is active or no row matches. The dragged
    /// job's own row is skipped, so hovering over it gives null. Near a shared gap two cards can
    /// both match, and the earlier child wins.
    /// </summary>
    QueueRowTarget GapTarget(Panel list, DragEventArgs e) {
      if (queueDragSource == null) return null;
      Point pointer = e.GetPosition(list);
      foreach (Border card in list.Children.OfType<Border>()) {
        QueueRowTarget target = card.Tag as QueueRowTarget;
        if (target == null || target.Job == queueDragSource) continue;
        // The card's top-left corner in list coordinates, so the pointer and the card are measured
        // in the same space.
        Point origin = card.TranslatePoint(new Point(), list);
        double offset = pointer.Y - origin.Y;
        // A row also takes the pointer within 6 px of its edges, so the gaps between cards still hit a row.
        if (pointer.X >= origin.X && pointer.X <= origin.X + card.ActualWidth && offset >= -6 && offset <= card.ActualHeight + 6) return target;
      }
      return null;
    }
    void RouteQueueDrag(QueueRowTarget target, DragEventArgs e, bool commit) {
      // Effects start as None, so every early return reports the drop as refused.
      e.Handled = true; e.Effects = DragDropEffects.None;
      if (target == null || !CanDropQueueRow(target.Job, e)) { ClearQueueMarker(); StopQueueScroll(); return; }
      Border card = target.Card;
      bool after = QueueDropAfter(target.Job, e.GetPosition(card).Y, card.ActualHeight);
      e.Effects = DragDropEffects.Move;
      // On commit the marker and auto-scroll are cleared before the move, so nothing from the drag
      // stays on screen.
      if (commit) { ClearQueueMarker(); StopQueueScroll(); MoveJobTo(queueDragSource, target.Job, after); return; }
      ScrollQueueDuringDrag(card, e);
      Border marker = target.Marker;
      // Only one marker is shown at a time; moving to another row collapses the previous marker
      // first.
      if (queueDropMarker != marker) ClearQueueMarker();
      // The negative margins push the marker 13 px into the gap below or above the card and 10 px
      // past each side edge.
      marker.Margin = after ? new Thickness(-10, 0, -10, -13) : new Thickness(-10, -13, -10, 0);
      marker.VerticalAlignment = after ? VerticalAlignment.Bottom : VerticalAlignment.Top;
      marker.Visibility = Visibility.Visible;
      queueDropMarker = marker;
    }
    bool CanDropQueueRow(Job target, DragEventArgs e) {
      // The source job must still be in the queue, because an update can remove it during the
      // drag. This check also keeps the IndexOf results in QueueDropAfter valid. Passing false to
      // GetDataPresent disables format conversion, so only the queue's own drag format is
      // accepted.
      return page == "Downloads" && queueDragSource != null && queueDragSource != target && queue.Jobs.Contains(queueDragSource) && queue.Jobs.Contains(target)
        && CanReorderJob(queueDragSource) && CanReorderJob(target) && (e.AllowedEffects & DragDropEffects.Move) != 0 && e.Data.GetDataPresent(queueDragFormat, false);
    }
    // The middle fifth of a row keeps the drag direction, so the marker does not flicker on the boundary.
    bool QueueDropAfter(Job target, double y, double height) {
      // Example with a 50 px row: y below 20 drops before and y above 30 drops after. Between 20
      // and 30, a source that sits above the target in the queue drops after it.
      if (y < height * 0.4) return false;
      if (y > height * 0.6) return true;
      return queue.Jobs.IndexOf(queueDragSource) < queue.Jobs.IndexOf(target);
    }
    void ClearQueueMarker() {
      if (queueDropMarker != null) queueDropMarker.Visibility = Visibility.Collapsed;
      queueDropMarker = null;
    }
    /// <summary>
    /// The scroll zone is min(44, 15% of the viewer height). Example: in a 200 px viewer the edge
    /// is 30 px, so the pointer at y 10 scrolls up 24 px every 60 ms and at y 180 scrolls down.
    /// </summary>
    void ScrollQueueDuringDrag(Border card, DragEventArgs e) {
      ScrollViewer host = QueueAncestor<ScrollViewer>(card);
      if (host == null || host.ScrollableHeight <= 0) { StopQueueScroll(); return; }
      double y = e.GetPosition(host).Y, edge = Math.Min(44, host.ActualHeight * 0.15);
      double direction = y < edge ? -24 : y > host.ActualHeight - edge ? 24 : 0;
      if (direction == 0) { StopQueueScroll(); return; }
      // The tick reads these fields on each run, so a later drag only updates them and reuses the
      // timer.
      queueScrollHost = host; queueScrollStep = direction;
      if (queueScrollTimer == null) {
        queueScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        queueScrollTimer.Tick += delegate {
          ScrollViewer viewer = queueScrollHost;
          // The tick stops itself when the drag has ended, the page has changed, the viewer is
          // gone or hidden, or the offset has reached the end in the scroll direction.
          if (queueDragSource == null || page != "Downloads" || viewer == null || !viewer.IsVisible || (queueScrollStep < 0 && viewer.VerticalOffset <= 0) || (queueScrollStep > 0 && viewer.VerticalOffset >= viewer.ScrollableHeight)) { StopQueueScroll(); return; }
          viewer.ScrollToVerticalOffset(viewer.VerticalOffset + queueScrollStep);
        };
      }
      if (!queueScrollTimer.IsEnabled) queueScrollTimer.Start();
    }
    void StopQueueScroll() {
      if (queueScrollTimer != null) queueScrollTimer.Stop();
      // The timer is kept for reuse; only the host reference is released.
      queueScrollHost = null;
    }
    /// <summary>
    /// Builds the two setup tabs and selects one from the 1-based step. render gives the selected
    /// tab a new scroll body and then calls DrawSetupSection, so step must be set before each
    /// render.
    /// </summary>
    void DrawSetup() {
      TabControl tabs = new TabControl {
        Background = Ui.Brush("#F7F7F2"), BorderThickness = new Thickness(0), Margin = new Thickness(31, 18, 0, 0), Padding = new Thickness(0),
        HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch
      };
      System.Windows.Automation.AutomationProperties.SetName(tabs, "Connection setup sections");
      tabs.Items.Add(SetupTab("News server"));
      tabs.Items.Add(SetupTab("NZBGeek"));
      // Step 1 selects "News server" (index 0) and step 2 selects "NZBGeek" (index 1).
      tabs.SelectedIndex = step - 1;
      Action render = delegate {
        TabItem item = (TabItem)tabs.SelectedItem;
        item.Content = ScrollBody(20, 0);
        DrawSetupSection();
      };
      // Selection changes bubbling up from controls inside a tab are not tab switches.
      tabs.SelectionChanged += delegate(object sender, SelectionChangedEventArgs e) {
        // Events also arrive after another page has replaced the tabs in content, and when the
        // selection drops to -1; both cases are ignored.
        if (e.OriginalSource != tabs || content.Content != tabs || tabs.SelectedIndex < 0) return;
        BeginView();
        // Only the selected tab keeps its controls; a tab is rebuilt by render when it is shown
        // again.
        foreach (TabItem item in e.RemovedItems) item.Content = null;
        step = tabs.SelectedIndex + 1;
        render();
      };
      // The tabs are placed in content first, so later SelectionChanged events pass the content
      // check.
      content.Content = tabs; render();
    }
    /// <summary>
    /// Replaces the TabItem template with a bordered label. The parts named "outline" and "label"
    /// let the trigger setters reach them. Because the focus trigger is added after the selection
    /// trigger, a focused selected tab gets the orange border over the dark one.
    /// </summary>
    static TabItem SetupTab(string title) {
      TabItem item = new TabItem { Header = title, FontFamily = Ui.Sans, FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0) };
      System.Windows.Automation.AutomationProperties.SetName(item, title);
      FrameworkElementFactory outline = new FrameworkElementFactory(typeof(Border), "outline");
      outline.SetValue(Border.CursorProperty, Cursors.Hand); outline.SetValue(Border.BackgroundProperty, Ui.Brush("#FFFFFF")); outline.SetValue(Border.BorderBrushProperty, Ui.Brush("#D7DCD3")); outline.SetValue(Border.BorderThicknessProperty, new Thickness(2)); outline.SetValue(Border.CornerRadiusProperty, new CornerRadius(6)); outline.SetValue(Border.PaddingProperty, new Thickness(19, 8, 19, 8)); outline.SetValue(Border.MarginProperty, new Thickness(0, 0, 6, 0));
      FrameworkElementFactory label = new FrameworkElementFactory(typeof(TextBlock), "label");
      label.SetValue(TextBlock.TextProperty, title); label.SetValue(TextBlock.ForegroundProperty, Ui.Brush("#232A25")); outline.AppendChild(label);
      ControlTemplate template = new ControlTemplate(typeof(TabItem)) { VisualTree = outline };
      Trigger selected = new Trigger { Property = TabItem.IsSelectedProperty, Value = true };
      selected.Setters.Add(new Setter(Border.BackgroundProperty, Ui.Brush("#202622"), "outline")); selected.Setters.Add(new Setter(Border.BorderBrushProperty, Ui.Brush("#202622"), "outline")); selected.Setters.Add(new Setter(TextBlock.ForegroundProperty, Ui.Brush("#FFFFFF"), "label"));
      template.Triggers.Add(selected);
      Trigger focused = new Trigger { Property = TabItem.IsKeyboardFocusedProperty, Value = true };
      focused.Setters.Add(new Setter(Border.BorderBrushProperty, Ui.Brush("#B77129"), "outline")); template.Triggers.Add(focused);
      item.Template = template;
      return item;
    }
    /// <summary>
    /// Ignores addresses that are not on the site. The address is kept in requestedSiteUrl, which
    /// NavigateRequestedPage uses once and clears when the browser is ready.
    /// </summary>
    void OpenGeekSite(string url) { if (!GeekNavigation.IsSite(url)) return; geekAccountFlow = url == Providers.GeekSignupUrl || url == Providers.GeekAccountUrl; requestedSiteUrl = url; Navigate("Browse NZBs"); }
    // Free falls back to the site's front page; Pro opens a blank page until a home page is saved.
    string BrowserHome() {
      // A null result makes NavigateRequestedPage show about:blank.
      if (GeekNavigation.CanSaveStartPage(settings.GeekStartUrl)) return settings.GeekStartUrl;
      return Edition.IsPro ? null : "https://nzbgeek.info/";
    }
    void DrawSite() {
      // Later visits reuse the cached layout. A pending request is navigated now only if the
      // browser is ready; otherwise ConfigureWebsiteView navigates it at the end of its setup.
      if (siteLayout != null) { content.Content = siteLayout; if (siteReady && requestedSiteUrl != null) NavigateRequestedPage(); return; }
      siteLayout = new DockPanel();
      // Free places status in column 6 and the checkbox in column 7; Pro uses a different column
      // layout that holds the address box.
      Grid toolbar = siteToolbar = Edition.IsPro ? Ui.Columns(0, 7, 0, 7, 0, 12, -1, 7, 0, 0) : Ui.Columns(0, 7, 0, 7, 0, 14, -1, 0);
      Grid toolbarLine = Ui.Columns(-1, 0); toolbarLine.Margin = new Thickness(18, 10, 18, 10); Ui.Place(toolbarLine, toolbar, 0);
      siteUpdateSlot = new ContentControl { VerticalAlignment = VerticalAlignment.Top, HorizontalContentAlignment = HorizontalAlignment.Right, VerticalContentAlignment = VerticalAlignment.Center }; Ui.Place(toolbarLine, siteUpdateSlot, 1);
      Button back = Ui.Button("Back", "light"), reload = Ui.Button("Reload", "light"), home = Ui.Button("Home", "light");
      // Reload and Home are enabled in ConfigureWebsiteView; Back follows the browser's history.
      back.IsEnabled = false; reload.IsEnabled = false; home.IsEnabled = false;
      siteStatus = Ui.Label(Edition.IsPro ? "Opening browser…" : "Opening NZBGeek…", 13, "#546259"); siteStatus.TextTrimming = TextTrimming.CharacterEllipsis; siteStatus.TextWrapping = TextWrapping.NoWrap;
      OnSiteStatusCreated();
      pageDefault = new CheckBox { Content = "Set current page as home page", IsEnabled = false, FontFamily = Ui.Sans, FontSize = 13, Foreground = Ui.Brush("#232A25"), VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
      pageDefault.Click += delegate {
        // Settings are changed on a copy, and the field is replaced only after Save succeeds, so a
        // failed save leaves the in-memory settings unchanged. RefreshPageDefault then sets the
        // checkbox back to match the stored value, which undoes a refused or failed toggle.
        string saved = siteReady ? visibleBookmarkPage : null;
        if (!websiteLoaded || !GeekNavigation.CanSaveStartPage(saved)) { RefreshPageDefault(); return; }
        // Unchecking stores an empty string in place of an address.
        try { AppSettings updated = CopySettings(); updated.GeekStartUrl = pageDefault.IsChecked == true ? new Uri(saved).AbsoluteUri : ""; SettingsStore.Save(updated); settings = updated; }
        catch (Exception) { siteStatus.Text = "The home page could not be saved."; }
        RefreshPageDefault();
      };
      Ui.Place(toolbar, back, 0);
      Ui.Place(toolbar, reload, 2);
      Ui.Place(toolbar, home, 4);
      if (Edition.IsPro) AddWebsiteAddress(toolbar, reload, home);
      else {
        Ui.Place(toolbar, siteStatus, 6);
        Ui.Place(toolbar, pageDefault, 7);
        // On narrow windows the checkbox moves to a second row under the buttons.
        toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Below 500 px the checkbox moves to row 1, spans every column and gets a 5 px top gap;
        // otherwise it sits in row 0, column 7. Example: a 480 px toolbar stacks and a 520 px one
        // does not.
        Action<double> fit = delegate(double width) { bool stack = width < 500; Grid.SetRow(pageDefault, stack ? 1 : 0); Grid.SetColumn(pageDefault, stack ? 0 : 7); Grid.SetColumnSpan(pageDefault, stack ? toolbar.ColumnDefinitions.Count : 1); pageDefault.HorizontalAlignment = HorizontalAlignment.Right; pageDefault.Margin = stack ? new Thickness(0, 5, 0, 0) : new Thickness(0); };
        // First estimate before layout: the content width minus the 18 px side margins, so 800 px
        // gives 764.
        fit(content.ActualWidth - toolbarLine.Margin.Left - toolbarLine.Margin.Right);
        // The toolbar occupies the visible content width, not the full workspace behind its margins.
        toolbar.SizeChanged += delegate(object sender, SizeChangedEventArgs e) { if (e.WidthChanged) fit(e.NewSize.Width); };
      }
      DockPanel.SetDock(toolbarLine, Dock.Top); siteLayout.Children.Add(toolbarLine);
      Grid host = new Grid(); if (Edition.IsPro) CreateIndexerWelcome(host); siteLayout.Children.Add(host);
      int lifetime = siteLifetime;
      // The guard makes the callback skip OpenSite once DisposeSite has advanced siteLifetime or
      // the app is exiting, so a stale host never receives a browser.
      BrowserRuntime.WhenAttached(host, delegate { return lifetime == siteLifetime && !exiting; }, delegate { OpenSite(host, back, reload, home); });
      content.Content = siteLayout; OnSiteToolbarCreated();
    }
    /// <summary>
    /// Uses the pending request once and otherwise the home page. With no home, the indexer state
    /// is cleared, a blank page is shown and the address box gets focus for typing. Pro registers
    /// the address with indexer.Enter before navigating.
    /// </summary>
    void NavigateRequestedPage() { string url = requestedSiteUrl ?? BrowserHome(); requestedSiteUrl = null; if (url == null) { indexer.Clear(); siteView.CoreWebView2.Navigate("about:blank"); if (websiteAddress != null) websiteAddress.Focus(); return; } if (Edition.IsPro) indexer.Enter(url); siteView.CoreWebView2.Navigate(url); }
    // The checkbox always mutates the same current-page pointer that browser navigation maintains.
    void RefreshPageDefault() { string current = siteReady ? visibleBookmarkPage : null; bool available = websiteLoaded && current != null; pageDefault.IsEnabled = available; pageDefault.IsChecked = available && string.Equals(current, settings.GeekStartUrl, StringComparison.Ordinal); pageDefault.ToolTip = available ? "Open this page on startup and when you click Home." : "Choose a browsing page to save."; }
    // Home is the only user-persisted Websites location. Browsing history stays session-only.
    void RememberVisiblePage(string source) {
      // The address is normalized to AbsoluteUri, the same form the checkbox saves, so the ordinal
      // comparison in RefreshPageDefault can match it.
      visibleBookmarkPage = GeekNavigation.CanSaveStartPage(source) ? new Uri(source).AbsoluteUri : null;
      RefreshPageDefault();
    }
    /// <summary>
    /// Free shows only the authority, for example "nzbgeek.info"; Pro shows nothing.
    /// </summary>
    static string IdleSiteStatus(string url) { return Edition.IsPro ? String.Empty : new Uri(url).Authority; }
    async void OpenSite(Grid host, Button back, Button reload, Button home) {
      int lifetime = siteLifetime;
      try {
        CoreWebView2Environment environment = await BrowserRuntime.Environment(AppSettings.AppData);
        // DisposeSite can run during the await; in that case siteLayout is null or the lifetime
        // has changed.
        if (exiting || siteLayout == null || lifetime != siteLifetime) return;
        WebView2 web = siteView = new WebView2 {
          CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = AppSettings.AppData },
          DefaultBackgroundColor = System.Drawing.Color.White
        };
        Ui.Place(host, web);
        await web.EnsureCoreWebView2Async(environment);
        // After this await, identity is checked instead, because DisposeSite clears siteView, and
        // a new browser may have replaced it.
        if (exiting || siteView != web) return;
        ConfigureWebsiteView(web, back, reload, home);
      } catch (Exception) {
        // siteView is still null when the failure happened before the control was created.
        CoreWebView2 died = siteView == null ? null : siteView.CoreWebView2;
        if (died != null) RemoveIndexerView(died);
        // The dead control is disposed and cleared, so a new attempt starts with no leftover view.
        if (siteView != null) { siteView.Dispose(); siteView = null; }
        siteStatus.Text = Edition.IsPro ? "The embedded browser is unavailable. Check the Microsoft WebView2 runtime." : "The Websites tab could not open NZBGeek.";
        // The failed page offers the runtime download and a fresh browser in place of the dead one.
        StackPanel recover = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Button runtime = Ui.Button("Download the WebView2 runtime", "light", "arrow"), again = Ui.Button("Try again", "primary"); again.Margin = new Thickness(8, 0, 0, 0);
        runtime.Click += WebView2DownloadClick; again.Click += BrowserNewProfileClick;
        recover.Children.Add(runtime); recover.Children.Add(again); Ui.Place(host, recover);
      }
    }
    /// <summary>
    /// The one place the site browser is joined: its request guards, popups, downloads and inline
    /// NZBs, the toolbar buttons, and the page state kept from each navigation.
    /// </summary>
    void ConfigureWebsiteView(WebView2 web, Button back, Button reload, Button home) {
      CoreWebView2 core = web.CoreWebView2;
      int lifetime = siteLifetime;
      BrowserRuntime.Configure(core);
      // Attached before the guards, so an address entered in AlnoTec is granted before it is checked.
      core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
        // about:blank and same-origin blob addresses always pass. Any other address must pass
        // CanBrowse and then be accepted by indexer.Start under its navigation id, or it is
        // cancelled. Because of short-circuiting, Start is never called for addresses that fail
        // CanBrowse.
        if (e.Uri != "about:blank" && !SameOriginBlob(e.Uri, core.Source) && (!GeekNavigation.CanBrowse(e.Uri) || !indexer.Start(e.Uri, e.NavigationId))) e.Cancel = true;
      };
      // Marks the navigation as committed in the indexer once its content starts to load.
      core.ContentLoading += delegate(object sender, CoreWebView2ContentLoadingEventArgs e) { indexer.Commit(e.NavigationId); };
      GuardIndexerRequests(core, indexer, lifetime);
      core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) { OpenIndexerPopup(e, core, indexer, lifetime); };
      // The document address is read when the download starts and passed as the page it came from.
      core.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs e) { IndexerDownload(e, lifetime, indexer, core.Source); };
      WatchInlineNzb(core, indexer, lifetime);
      core.SourceChanged += delegate { ShowAddress(core.Source); };
      core.HistoryChanged += delegate { back.IsEnabled = core.CanGoBack; };
      core.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
        // ResumeDocument runs for every completed navigation, including failed ones, before the
        // success check below.
        indexer.ResumeDocument(e.NavigationId);
        // A failed or cancelled navigation, such as a link that became a download, leaves the page
        // that is still shown.
        if (!e.IsSuccess || lifetime != siteLifetime || exiting) return;
        // websiteLoaded makes the home-page checkbox available from now on.
        websiteLoaded = true;
        RememberVisiblePage(core.Source);
        geekAccountFlow = IsGeekAccountPage(core.Source, core.DocumentTitle);
        siteStatus.Text = IdleSiteStatus(core.Source);
      };
      back.Click += delegate { if (core.CanGoBack) core.GoBack(); };
      reload.Click += delegate { core.Reload(); };
      home.Click += RetryBrowserClick;
      // Reload and Home stay disabled until the core exists, so their handlers never see a missing
      // view.
      reload.IsEnabled = home.IsEnabled = true;
      // siteReady is set before the first navigation, so DrawSite and the checkbox treat the view
      // as usable from here on.
      siteReady = true;
      NavigateRequestedPage();
    }
    static string AttachmentName(string suggested, string disposition) {
      // A filename* value with a UTF-8 prefix is decoded first; otherwise the plain filename is
      // used, and a malformed header keeps the suggested name. Example:
      // filename*=UTF-8''My%20Show.nzb gives "My Show.nzb".
      if (!String.IsNullOrWhiteSpace(disposition)) try {
          ContentDisposition parsed = new ContentDisposition(disposition);
          string extended = parsed.Parameters["filename*"];
          // Substring(7) skips exactly the seven characters of "UTF-8''".
          if (!String.IsNullOrEmpty(extended) && extended.StartsWith("UTF-8''", StringComparison.OrdinalIgnoreCase)) suggested = Uri.UnescapeDataString(extended.Substring(7));
          else if (!String.IsNullOrEmpty(parsed.FileName)) suggested = parsed.FileName;
        }
        catch (FormatException) { }
      // Only the text after the last slash or backslash is kept; with no separator LastIndexOf
      // gives -1 and the whole name stays. Example: "C:\Temp\a.nzb" becomes "a.nzb", and null
      // becomes "".
      string clean = (suggested ?? "").Replace('\\', '/'); return clean.Substring(clean.LastIndexOf('/') + 1);
    }
    static bool IsGeekAccountPage(string url, string title) {
      if (!GeekNavigation.IsSite(url)) return false;
      string path = new Uri(url).AbsolutePath;
      // The site root titled "Geek - Logon" is an account page as well.
      if (path == "/" && String.Equals((title ?? "").Trim(), "Geek - Logon", StringComparison.OrdinalIgnoreCase)) return true;
      // Example: "/register" and "/Logon/Reset" both count as account pages.
      return path.IndexOf("register", StringComparison.OrdinalIgnoreCase) >= 0 || path.IndexOf("logon", StringComparison.OrdinalIgnoreCase) >= 0 || path.IndexOf("recover", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    // Free prefers the suggested name; Pro first checks that the file really is an NZB manifest.
    static string ManifestTitle(string path, string suggested) {
      // Free trusts a supplied name without opening the file.
      if (!Edition.IsPro && !String.IsNullOrWhiteSpace(suggested)) return suggested;
      // DTDs are ignored, external resources are not resolved, and reading stops at
      // MaximumManifestBytes characters.
      XmlReaderSettings options = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, MaxCharactersInDocument = MaximumManifestBytes };
      try {
        using (XmlReader reader = XmlReader.Create(path, options)) {
          reader.MoveToContent();
          // In Pro, a wrong root element or malformed XML propagates as an exception; in Free,
          // malformed XML falls through to the default title.
          if (Edition.IsPro && reader.LocalName != "nzb") throw new InvalidDataException("The attachment is not an NZB manifest.");
          if (!String.IsNullOrWhiteSpace(suggested)) return suggested;
          // Only meta elements that appear before the first file element are considered; the first
          // non-empty name or title wins and is cut to 240 characters.
          if (reader.LocalName == "nzb") while (reader.Read()) {
              if (reader.NodeType != XmlNodeType.Element) continue;
              if (reader.LocalName == "file") break;
              string type = reader.GetAttribute("type");
              if (reader.LocalName == "meta" && (type == "name" || type == "title")) {
                string name = reader.ReadElementContentAsString().Trim();
                if (name.Length > 0) return name.Length > 240 ? name.Substring(0, 240) : name;
              }
            }
        }
      }
      catch (XmlException) { if (Edition.IsPro) throw; }
      // Default titles used when no name is found.
      return Edition.IsPro ? "NZB download" : "NZBGeek release";
    }
    /// <summary>
    /// The download starts out cancelled. Only after every check passes is Cancel cleared, and the
    /// file is sent to release.nzb inside a new, uniquely named temporary folder.
    /// </summary>
    void StartWebDownload(CoreWebView2DownloadStartingEventArgs e, int lifetime, string document) {
      // Every browser download is cancelled unless it is an NZB taken into Downloads.
      e.Handled = true; e.Cancel = true;
      CoreWebView2DownloadOperation operation = e.DownloadOperation;
      // A download from a stale or unready browser stays cancelled without a message.
      if (lifetime != siteLifetime || exiting || !siteReady) return;
      // The queue generation is captured, so the import is skipped if the queue was replaced while
      // the file was transferring.
      int generation = queueGeneration;
      string folder = null;
      try {
        string fileName = AttachmentName(e.ResultFilePath, operation.ContentDisposition);
        if (!GeekNavigation.IsNzbDownload(operation.Uri, fileName, operation.MimeType, document, operation.ContentDisposition)) {
          siteStatus.Text = Edition.IsPro ? "Choose an NZB file to add to Downloads." : "Choose an NZB file from NZBGeek to add to Downloads.";
          return;
        }
        // Reject manifests over the 64 MB import cap.
        if (operation.TotalBytesToReceive.GetValueOrDefault() > MaximumManifestBytes) { siteStatus.Text = "This NZB exceeds the manifest size limit."; return; }
        folder = Path.Combine(Path.GetTempPath(), "AlnoTec-web-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        BrowserTransfer transfer = new BrowserTransfer { View = siteView, Operation = operation, Folder = folder, Path = Path.Combine(folder, "release.nzb") };
        // Example: "Show.nzb" gives the title "Show"; "Show.xml" gives null.
        transfer.Title = fileName.EndsWith(".nzb", StringComparison.OrdinalIgnoreCase) ? fileName.Substring(0, fileName.Length - 4) : null;
        e.ResultFilePath = transfer.Path;
        // Example: 3,000 of 12,000 bytes shows 25%; with an unknown total, or below 1%, the text
        // shows "receiving".
        transfer.Progress = delegate(object sender, object args) { Ui.Post(delegate { int percent = operation.TotalBytesToReceive > 0 ? (int)Math.Min(100, Math.Floor((double)operation.BytesReceived / operation.TotalBytesToReceive.Value * 100)) : 0; siteStatus.Text = "NZBGeek  ·  " + (percent > 0 ? percent + "%" : "receiving"); }); };
        transfer.Changed = delegate(object sender, object args) {
          // On completion the transfer is untracked first. The import runs only when the same
          // view, browser lifetime and queue generation still hold and the app is not exiting. The
          // finally block awaits folder cleanup after the import, on every path. An interrupted
          // transfer is cleaned as well, but reports only to a current view.
          if (operation.State == CoreWebView2DownloadState.Completed) Ui.Post(async delegate { bool current = ReferenceEquals(siteView, transfer.View); transfer.Dispose(); siteTransfers.Remove(transfer); try { if (!current || lifetime != siteLifetime || generation != queueGeneration || exiting) return; await ImportFile(transfer.Path, transfer.Title); siteStatus.Text = "NZB added to Downloads · " + operation.Uri; } finally { await CleanWebTemp(folder); } });
          else if (operation.State == CoreWebView2DownloadState.Interrupted) Ui.Post(async delegate { bool current = ReferenceEquals(siteView, transfer.View); transfer.Dispose(); siteTransfers.Remove(transfer); await CleanWebTemp(folder); if (current) siteStatus.Text = "The NZB transfer was interrupted."; });
        };
        operation.BytesReceivedChanged += transfer.Progress; operation.StateChanged += transfer.Changed;
        // Tracking the transfer lets DisposeSite cancel it if the browser is torn down first.
        siteTransfers.Add(transfer); e.Cancel = false; siteStatus.Text = "Receiving NZB…";
      }
      catch (Exception) { siteStatus.Text = "The NZB transfer could not start. Check the temporary folder."; if (folder != null) DiscardWebTemp(folder); }
    }
    /// <summary>
    /// Resets all browser state, so the next DrawSite builds a new layout and browser.
    /// </summary>
    void DisposeSite() {
      // Cancel queued callbacks from a detached profile before its host is removed or reopened.
      siteLifetime++;
      if (bookmarksButton != null) { bookmarksButton.ContextMenu.IsOpen = false; bookmarksButton = null; }
      // Iterates over a copy, so the loop is unaffected if closing a popup removes it from the
      // list.
      foreach (Window popup in indexerPopups.ToArray()) popup.Close();
      secureIndexerViews.Clear(); indexer.Clear();
      websiteAddress = null; indexerWelcome = null; addressDirty = false;
      siteReady = websiteLoaded = false; visibleBookmarkPage = null; geekAccountFlow = false;
      // Only unfinished transfers are detached, cancelled and their folders deleted; finished ones
      // are cleaned by their own handlers. A COM error from a view that is already closed is
      // ignored.
      foreach (BrowserTransfer transfer in siteTransfers.ToArray()) if (!transfer.Ended) { try { transfer.Detach(); transfer.Operation.Cancel(); } catch (System.Runtime.InteropServices.COMException) { } DiscardWebTemp(transfer.Folder); }
      siteTransfers.Clear();
      // The control is disposed last, after transfers that reference it have been cancelled.
      if (siteView != null) { siteView.Dispose(); siteView = null; }
      siteLayout = null;
    }
    // Windows may hold a freshly downloaded file for a moment after its transfer reports completion.
    static async void DiscardWebTemp(string folder) { for (int attempt = 0; attempt < 4; attempt++) { await Task.Delay(250 * (attempt + 1)); try { if (!Directory.Exists(folder)) return; Directory.Delete(folder, true); return; } catch (Exception) { } } }
    // The download handlers await this cleanup before they report the outcome.
    static async Task CleanWebTemp(string folder) { for (int attempt = 0; attempt < 4; attempt++) { try { if (!Directory.Exists(folder)) return; Directory.Delete(folder, true); return; } catch (Exception) { await Task.Delay(250 * (attempt + 1)); } } }
  }
}
