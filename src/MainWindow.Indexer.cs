using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AlnoTec;

partial class MainWindow
{
    void AddWebsiteAddress(Grid toolbar, Button reload, Button home)
    {
        websiteAddress = new TextBox();
        Ui.Field(websiteAddress, "Website address");
        websiteAddress.ToolTip = "Enter your NZB search website address";
        var go = Ui.Button("Go", "primary");
        Action submit = () =>
        {
            // Only HTTP or HTTPS addresses are accepted; anything else leaves the current page.
            if (!IndexerNavigation.TryAddress(websiteAddress.Text, out var destination)) { siteStatus.Text = "Enter an HTTP or HTTPS website address."; return; }
            requestedSiteUrl = destination.AbsoluteUri; addressDirty = false;
            // Before the site is ready the address is only stored, and is used when navigation
            // becomes possible.
            if (siteReady) NavigateRequestedPage();
        };
        // Only typed edits mark the address dirty, so page updates do not block ShowAddress.
        websiteAddress.TextChanged += (_, _) => { if (websiteAddress.IsKeyboardFocusWithin) addressDirty = true; };
        websiteAddress.KeyDown += (_, e) => { if (e.Key == Key.Return) { e.Handled = true; submit(); } };
        go.Click += (_, _) => submit();
        Ui.Place(toolbar, websiteAddress, 6);
        Ui.Place(toolbar, go, 8);
        toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var details = Ui.Columns(new double[] { 0, 8, 0 });
        bookmarksButton = Ui.Button("Bookmarks", "light");
        Grid.SetIsSharedSizeScope(toolbar, true);
        toolbar.ColumnDefinitions[2].SharedSizeGroup = "IndexerButton";
        toolbar.ColumnDefinitions[4].SharedSizeGroup = "IndexerButton";
        details.ColumnDefinitions[0].SharedSizeGroup = "IndexerButton";
        // The toolbar buttons take the address box's height so the row lines up.
        reload.Height = home.Height = bookmarksButton.Height = websiteAddress.Height;
        reload.Padding = home.Padding = bookmarksButton.Padding = new Thickness(11, 8, 11, 8);
        bookmarksButton.ToolTip = "Save the current page or open a bookmarked indexer.";
        var bookmarkMenu = new ContextMenu { PlacementTarget = bookmarksButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        bookmarksButton.ContextMenu = bookmarkMenu;
        bookmarksButton.Click += (_, _) => { PopulateBookmarks(bookmarkMenu); bookmarkMenu.IsOpen = true; };
        bookmarksButton.ContextMenuOpening += (_, _) => PopulateBookmarks(bookmarkMenu);
        Ui.Place(details, bookmarksButton, 0);
        Ui.Place(details, pageDefault, 2);
        details.HorizontalAlignment = HorizontalAlignment.Right;
        toolbar.Children.Add(details);
        // Under 800 px wide the details move to a second row spanning every column; otherwise they
        // sit in column 9.
        Action<double> fit = width =>
        {
            if (width < 800)
            {
                Grid.SetRow(details, 1); Grid.SetColumn(details, 0); Grid.SetColumnSpan(details, toolbar.ColumnDefinitions.Count);
                details.Margin = new Thickness(0, 5, 0, 0);
            }
            else { Grid.SetRow(details, 0); Grid.SetColumn(details, 9); Grid.SetColumnSpan(details, 1); details.Margin = new Thickness(14, 0, 0, 0); }
        };
        fit(content.ActualWidth - toolbar.Margin.Left - toolbar.Margin.Right);
        toolbar.SizeChanged += (_, e) => { if (e.WidthChanged) fit(e.NewSize.Width); };
    }

    void PopulateBookmarks(ContextMenu menu)
    {
        menu.Items.Clear();
        // Only a loaded page on a ready site can be bookmarked.
        var current = siteReady && websiteLoaded ? visibleBookmarkPage : null;
        var save = BookmarkMenuItem("Bookmark this page");
        save.IsEnabled = current != null && !settings.IndexerBookmarks.Exists(bookmark => bookmark.Url == current);
        // Re-checks on click, since the page may have changed while the menu was open.
        save.Click += (_, _) => { if (siteReady && websiteLoaded && current == visibleBookmarkPage && current != null) AddBookmark(current); };
        menu.Items.Add(save);
        if (settings.IndexerBookmarks.Count == 0) return;
        menu.Items.Add(new Separator());
        var rename = BookmarkMenuItem("Rename bookmark");
        var remove = BookmarkMenuItem("Remove bookmark");
        foreach (var bookmark in settings.IndexerBookmarks)
        {
            var url = bookmark.Url;
            var open = BookmarkItem(bookmark);
            open.IsEnabled = siteReady;
            open.Click += (_, _) =>
            {
                if (!siteReady || !GeekNavigation.CanSaveStartPage(url)) return;
                requestedSiteUrl = url; addressDirty = false; NavigateRequestedPage();
            };
            menu.Items.Add(open);
            var renameMatch = BookmarkItem(bookmark);
            renameMatch.Click += (_, _) => RenameBookmark(bookmark);
            rename.Items.Add(renameMatch);
            var removeMatch = BookmarkItem(bookmark);
            removeMatch.Click += (_, _) => RemoveBookmark(url);
            remove.Items.Add(removeMatch);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(rename);
        menu.Items.Add(remove);
    }

    static MenuItem BookmarkMenuItem(object header) => new()
    {
        Header = header, FontFamily = Ui.Sans, FontSize = 17, MinHeight = 38, VerticalContentAlignment = VerticalAlignment.Center,
    };

    static MenuItem BookmarkItem(IndexerBookmark bookmark)
    {
        var url = bookmark.Url;
        var text = bookmark.Name;
        if (string.IsNullOrEmpty(text))
        {
            // Unnamed bookmarks show host plus path and fragment, leaving out a bare "/" path.
            var uri = new Uri(url); text = uri.Authority + (uri.PathAndQuery == "/" ? "" : uri.PathAndQuery) + uri.Fragment;
        }
        var label = new TextBlock { Text = text, Foreground = Ui.B("#232A25"), TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 420 };
        var item = BookmarkMenuItem(label);
        item.ToolTip = url; item.Tag = url;
        System.Windows.Automation.AutomationProperties.SetName(item, string.IsNullOrEmpty(bookmark.Name) ? url : bookmark.Name);
        return item;
    }

    string PromptBookmarkName(string title, string url, string initialName)
    {
        var panel = new StackPanel { Margin = new(20) };
        Ui.Add(panel, Ui.Label("Bookmark name", 14, "#232A25", true), 0);
        var name = new TextBox { Text = initialName }; Ui.Field(name, "Bookmark name"); Ui.Add(panel, name, 6);
        var address = Ui.Label(url, 13, "#546259", false);
        address.TextWrapping = TextWrapping.NoWrap;
        address.TextTrimming = TextTrimming.CharacterEllipsis;
        address.ToolTip = url;
        Ui.Add(panel, address, 6);
        Ui.Add(panel, Ui.Label("Leave the name blank to show the web address.", 13, "#546259", false), 4);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = Ui.Button("Cancel", "light"); cancel.IsCancel = true; cancel.Margin = new(0, 0, 8, 0); actions.Children.Add(cancel);
        var save = Ui.Button("Save", "primary"); save.IsDefault = true; actions.Children.Add(save);
        Ui.Add(panel, actions, 16);
        var dialog = new Window
        {
            Title = title, Owner = this, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize, Width = 420, SizeToContent = SizeToContent.Height, Content = panel, Background = Ui.B("#F7F7F2"),
        };
        save.Click += (_, _) => dialog.DialogResult = true;
        dialog.ContentRendered += (_, _) => { name.Focus(); name.SelectAll(); };
        // Returns null on cancel; an empty name is saved and shows the web address.
        return dialog.ShowDialog() == true ? name.Text : null;
    }

    void AddBookmark(string url)
    {
        if (!GeekNavigation.CanSaveStartPage(url)) return;
        var name = PromptBookmarkName("Bookmark this page", url, "");
        if (name == null) return;
        var model = CopySettings();
        // Checked against the freshly copied settings, so a duplicate added meanwhile is not saved
        // twice.
        if (model.IndexerBookmarks.Exists(bookmark => bookmark.Url == url)) return;
        model.IndexerBookmarks.Add(new IndexerBookmark(url, name));
        SaveBookmarks(model, "Bookmark saved.");
    }

    void RenameBookmark(IndexerBookmark bookmark)
    {
        var name = PromptBookmarkName("Rename bookmark", bookmark.Url, bookmark.Name);
        if (name == null) return;
        var model = CopySettings();
        var found = model.IndexerBookmarks.FindIndex(item => item.Url == bookmark.Url);
        if (found < 0) return;
        model.IndexerBookmarks[found] = new IndexerBookmark(bookmark.Url, name);
        SaveBookmarks(model, "Bookmark name saved.");
    }

    void RemoveBookmark(string url)
    {
        var model = CopySettings();
        if (model.IndexerBookmarks.RemoveAll(bookmark => bookmark.Url == url) == 0) return;
        SaveBookmarks(model, "Bookmark removed.");
    }

    void SaveBookmarks(AppSettings model, string message)
    {
        try
        {
            SettingsStore.Save(model);
            // Settings are replaced only after the save succeeds, so a failed save leaves them
            // unchanged.
            settings = model;
            siteStatus.Text = message;
        }
        catch (Exception ex) { siteStatus.Text = "Could not save bookmarks. " + ex.GetBaseException().Message; }
    }

    void ShowAddress(string url)
    {
        // Never overwrites text the user is still typing in the address box.
        if (websiteAddress == null || (websiteAddress.IsKeyboardFocusWithin && addressDirty)) return;
        websiteAddress.Text = GeekNavigation.CanBrowse(url) ? url : "";
        addressDirty = false;
    }

    static bool SameOriginBlob(string url, string page) =>
        url != null && url.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) &&
        IndexerNavigation.TryWebUrl(url.Substring(5), out var resource) && IndexerNavigation.TryWebUrl(page, out var document) &&
        IndexerNavigation.Origin(resource) == IndexerNavigation.Origin(document);

    static bool IsHttpsIndexer(string url) =>
        IndexerNavigation.TryWebUrl(url, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Password autosave is on only while every tracked indexer view sits on a committed HTTPS
    /// page.
    /// </summary>
    void ConfigureIndexerPasswords(CoreWebView2 core, int lifetime)
    {
        secureIndexerViews.Add(core, false);
        var committed = false;
        var navigation = 0UL;
        Action<bool> allowSave = secure =>
        {
            // Events from an earlier site lifetime or after exit must not touch the shared
            // profile.
            if (lifetime != siteLifetime || exiting || !secureIndexerViews.ContainsKey(core)) return;
            secureIndexerViews[core] = secure;
            // One insecure view disables saving for the whole profile, which all views share.
            var enabled = !secureIndexerViews.ContainsValue(false);
            if (core.Profile.IsPasswordAutosaveEnabled != enabled)
                core.Profile.IsPasswordAutosaveEnabled = enabled;
        };
        // A new navigation keeps saving only if the previous page was committed and the target is
        // also HTTPS.
        core.NavigationStarting += (_, e) => { navigation = e.NavigationId; allowSave(committed && IsHttpsIndexer(e.Uri)); };
        core.ContentLoading += (_, e) =>
        {
            if (navigation != e.NavigationId) return;
            committed = !e.IsErrorPage && IsHttpsIndexer(core.Source);
            allowSave(committed);
        };
        core.NavigationCompleted += (_, e) =>
        {
            if (navigation != e.NavigationId) return;
            // A failed navigation leaves the committed state from content loading as it was.
            if (e.IsSuccess) committed = IsHttpsIndexer(core.Source);
            allowSave(committed);
        };
    }

    void GuardIndexerRequests(CoreWebView2 core, IndexerNavigation scope, int lifetime)
    {
        ConfigureIndexerPasswords(core, lifetime);
        core.FrameNavigationStarting += (_, e) =>
        {
            if (e.Cancel) return;
            // Links handed to the indexer handler are cancelled here so the frame does not load
            // them too.
            if (OpenIndexerLink(e.Uri)) { e.Cancel = true; return; }
            // An in-scope frame may not navigate out of scope; frames already outside scope are
            // not restricted.
            if (GeekNavigation.CanBrowse(e.Uri) && scope.MayNavigate(core.Source) && !scope.MayNavigate(e.Uri))
                e.Cancel = true;
        };
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (_, e) =>
        {
            if (e.ResourceContext == CoreWebView2WebResourceContext.Document && e.Request.Headers.Contains("Sec-Fetch-Dest") &&
                string.Equals(e.Request.Headers.GetHeader("Sec-Fetch-Dest"), "document", StringComparison.OrdinalIgnoreCase) &&
                OpenIndexerLink(e.Request.Uri)) e.Response = core.Environment.CreateWebResourceResponse(null, 204, "", "");
        };
    }

    const long MaximumManifestBytes = 64L * 1024 * 1024;

    /// <summary>
    /// async void driven by DownloadStarting; the deferral holds the download until the file is
    /// checked, and must always complete.
    /// </summary>
    async void IndexerDownload(CoreWebView2DownloadStartingEventArgs e, int lifetime, IndexerNavigation scope, string document)
    {
        var download = e.DownloadOperation;
        download.BytesReceivedChanged += (sender, _) =>
        {
            // Cancels only while the source page is still in scope; for example 64 MiB plus one
            // byte stops the transfer.
            if (exiting || lifetime != siteLifetime || !scope.MayNavigate(document) || ((CoreWebView2DownloadOperation)sender).BytesReceived <= MaximumManifestBytes) return;
            ((CoreWebView2DownloadOperation)sender).Cancel();
            if (siteReady && visibleBookmarkPage == document) siteStatus.Text = "This manifest is too large to add.";
        };
        var deferral = e.GetDeferral();
        // ".nzb" is always appended, so the extension seen below is taken from that name.
        var name = DownloadName(download.Uri, download.ResultFilePath, download.MimeType) + ".nzb";
        var extension = Path.GetExtension(name).ToLowerInvariant();
        var hasExtension = !string.IsNullOrEmpty(extension);
        bool sourceAllowed(string url) => GeekNavigation.CanBrowse(url) && scope.MayNavigate(url);
        // A fetch from the exact link is allowed only for an in-scope source whose extension is a
        // known release type and that looks like an NZB either as reported or as a forced
        // octet-stream.
        bool fetch = sourceAllowed(download.Uri) && (!hasExtension || IndexerNavigation.ReleaseTypes.ContainsKey(extension)) &&
            (GeekNavigation.IsNzbDownload(download.Uri, download.ResultFilePath, download.MimeType, package: true) ||
             GeekNavigation.IsNzbDownload(download.Uri, name, "application/octet-stream", scope.ReleasePage, sourceAllowed));
        try
        {
            // When not fetching, the expected size is the download's own total so the displayed
            // copy can be checked against it.
            var result = await Web.VisibleManifest(lifetime, () => lifetime == siteLifetime && !exiting && scope.MayNavigate(document) ? Document(e.ResultFilePath) : Path.Combine(Path.GetTempPath(), "AlnoTec"), sourceUrl: fetch ? download.Uri : null, expectedSizeBytes: fetch ? 0 : download.TotalBytesToReceive);
            if (result.Validate)
            {
                if (fetch) name = DownloadName(download.Uri, result.Path, download.MimeType) + ".nzb";
                else try { NzbDocument.ValidateDisplayed(result.Path); }
                catch (Exception ex) { if (File.Exists(result.Path)) File.Delete(result.Path); throw new InvalidDataException("The manifest shown on this page could not be validated. Archive and source manifests are saved only when fetched from the indexer's exact link. " + ex.Message, ex); }
            }
            if (ApplyIndexerFile()) e.ResultFilePath = result.Path;
            else if (File.Exists(result.Path)) File.Delete(result.Path);
        } catch (Exception ex) when (ApplyIndexerFile()) { e.Cancel = true; DeleteRejectedDestination(e.ResultFilePath, 0); SaveFailure(ex, name); }
        // The release save is always released, even if completing the deferral throws.
        try { deferral.Complete(); } finally { indexer.LeaveReleaseSave(); }

        // Returns false once the site or page has moved on, so the file is discarded rather than
        // kept for a stale page.
        bool ApplyIndexerFile()
        {
            if (exiting || lifetime != siteLifetime || !scope.MayNavigate(document)) return false;
            settings = SettingsStore.Current;
            // Without the page-default box checked the current settings stay and only the file is
            // kept.
            if (!pageDefault.IsChecked.Value) return true;
            try
            {
                var folder = Document(settings.Folder);
                if (fetch) NzbDocument.AddBookmark(folder, document, download.Uri);
                var model = CopySettings();
                model.Folder = folder;
                model.Filename = NzbDocument.ClearPattern;
                model.Template = NzbDocument.TakenClearTemplates().Last();
                model.Profile = null;
                model.BookmarkFolders = new();
                SettingsStore.Save(model);
                settings = model;
                pageDefault.IsChecked = false;
                return true;
            } catch (Exception ex) { e.Cancel = true; SaveFailure(ex, name); return false; }
        }
        void SaveFailure(Exception ex, string name)
        {
            if (exiting || lifetime != siteLifetime || !scope.MayNavigate(document)) return;
            // A recognised manifest error drops the name so the same release may be tried again.
            if (fetch && NzbDocument.Recognised(ex))
            {
                indexer.NzbNames.Remove(name);
                indexer.WarnAboutFile(download.Uri, document);
            }
            else siteStatus.Text = ex.Message;
        }
    }

    void OpenIndexerPopup(CoreWebView2NewWindowRequestedEventArgs e, CoreWebView2 parent, IndexerNavigation parentScope, int lifetime)
    {
        e.Handled = true;
        // At most three user-started popups; everything else is swallowed because Handled is
        // already set.
        if (!e.IsUserInitiated || exiting || indexerPopups.Count >= 3) return;
        if (!string.IsNullOrEmpty(e.Uri) && e.Uri != "about:blank" && !parentScope.MayNavigate(e.Uri) &&
            !SameOriginBlob(e.Uri, parent.Source)) return;
        var deferred = e.GetDeferral();
        Dispatcher.BeginInvoke((Action)(() =>
        {
            var popup = CreateIndexerWindow(parent);
            WebView2 web;
            try
            {
                popup.RequestedTheme = Ui.SystemTheme ? CoreWebView2PreferredColorScheme.Auto :
                    Ui.Lightness(Ui.Dark.DarkPage) < 0.5 ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
                web = new WebView2();
                popup.Content = web;
            }
            catch (Exception ex)
            {
                // The deferral is completed before closing so WebView2 is not left waiting on a
                // dead request.
                try { deferred.Complete(); } finally { popup.Close(); }
                if (lifetime == siteLifetime) indexer.ShowFailure(ex, "Could not open this indexer service: ");
                return;
            }
            popup.Closed += (_, _) => indexerPopups.Remove(popup);
            indexerPopups.Add(popup);
            ConfigureBrowserTheme(web, popup.RequestedTheme);
            web.Loaded += async (_, _) =>
            {
                // The window may outlive its site; a stale popup closes itself instead of opening.
                if (lifetime != siteLifetime || exiting) { if (popup.IsVisible) popup.Close(); return; }
                try { await web.EnsureCoreWebView2Async(); } catch (Exception ex)
                {
                    try { deferred.Complete(); } finally { popup.Close(); }
                    if (lifetime == siteLifetime) indexer.ShowFailure(ex, "Could not open this indexer service: ");
                    return;
                }
                if (lifetime != siteLifetime || exiting) { if (popup.IsVisible) popup.Close(); return; }
                var scope = parentScope.ForPopup(web.CoreWebView2.Source, parent.Source);
                // A popup outside the parent's allowed scope is completed with no new window and
                // closed.
                if (scope == null) { deferred.Complete(); popup.Close(); return; }
                ConfigureBrowserThemeResources(web, popup.RequestedTheme);
                web.CoreWebView2.Profile.PreferredTrackingPreventionLevel = CoreWebView2TrackingPreventionLevel.Off;
                GuardIndexerRequests(web.CoreWebView2, scope, lifetime);
                // Popups never count as release pages, so only the exact link can fetch from them.
                popup.Tag = scope; scope.ReleasePage = false;
                Action focusIndexer = () => Web.Focus(web, "verification or indexer service");
                web.CoreWebView2.DownloadStarting += (_, e) => IndexerDownload(e, lifetime, scope, web.CoreWebView2.Source);
                web.CoreWebView2.NewWindowRequested += (_, e) =>
                {
                    e.Handled = true;
                    if (IndexerNavigation.OpenExternal(e.Uri, true)) return;
                    OpenIndexerPopup(e, web.CoreWebView2, scope, lifetime);
                };
                web.CoreWebView2.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Default;
                web.CoreWebView2.DocumentTitleChanged += (_, _) => popup.Title = (web.CoreWebView2.DocumentTitle == "" ? "Indexer service" : web.CoreWebView2.DocumentTitle) + " — AlnoTec";
                // Focus is queued both now and on Loaded, since either may come first.
                web.CoreWebView2.SourceChanged += (_, _) => { if (!scope.MayNavigate(web.CoreWebView2.Source)) popup.Close(); }; popup.Loaded += (_, _) => web.Dispatcher.BeginInvoke((Action)focusIndexer); web.Dispatcher.BeginInvoke((Action)focusIndexer);
                try { e.NewWindow = web.CoreWebView2; deferred.Complete(); }
                catch (Exception ex)
                {
                    try { deferred.Complete(); } finally { popup.Close(); }
                    if (lifetime == siteLifetime) indexer.ShowFailure(ex, "Could not open this indexer service: ");
                }
            };
        }));
    }

    /// <summary>
    /// Inline manifests are tracked one navigation at a time; a pending record is handed on only
    /// after both its committed navigation and its response body (or an over-size verdict) have
    /// been seen, in either order.
    /// </summary>
    void WatchInlineNzb(CoreWebView2 core, IndexerNavigation scope, int lifetime)
    {
        InlineDocument pending = null;
        ulong currentNavigation = 0;
        Action check = () =>
        {
            // Waits until the navigation has committed and either a body is being read or
            // Content-Length already ruled the body too large.
            if (pending == null || !pending.Committed || (!pending.TooLarge && pending.Body == null)) return;
            // Clearing pending before reading means a later event for the same navigation cannot
            // start a second save of the same response.
            var release = pending; pending = null;
            ReadInlineNzb(core, scope, lifetime, release, () => currentNavigation == release.Navigation);
        };
        Action discard = () => { if (pending?.Body != null) CloseUnusedBody(pending.Body); pending = null; };
        core.NavigationStarting += (_, e) =>
        {
            if (!e.Cancel) currentNavigation = e.NavigationId;
            if (e.Cancel || !GeekNavigation.CanBrowse(e.Uri)) { discard(); return; }
            var release = GeekNavigation.IsNzbDownload(e.Uri, "", "application/octet-stream");
            // A redirect keeps the navigation id, so a release link that redirects to a neutral
            // URL still counts as a release link.
            if (pending?.Navigation == e.NavigationId && e.IsRedirected) release |= pending.ReleaseLink;
            discard();
            // The query is kept but the fragment dropped, so later request and source comparisons
            // ignore anything after '#'.
            pending = new() { Navigation = e.NavigationId, Url = new Uri(e.Uri).GetLeftPart(UriPartial.Query), ReleaseLink = release };
        };
        core.WebResourceRequested += (_, e) =>
        {
            if (pending == null || e.Request.Uri != pending.Url) return;
            if (e.ResourceContext == CoreWebView2WebResourceContext.Document) pending.DocumentRequested = true;
            else pending.Ambiguous = true;
        };
        core.FrameNavigationStarting += (_, e) => { if (pending != null && e.Uri == pending.Url) pending.Ambiguous = true; };
        core.WebResourceResponseReceived += (_, e) =>
        {
            if (pending == null || e.Request.Uri != pending.Url || e.Response.StatusCode is < 200 or >= 300) return;
            var request = e.Request.Headers;
            // With Sec-Fetch-Dest present only top-level document fetches count; without it the
            // response counts only if this URL was requested as a document and never as a
            // subresource or frame.
            if (request.Contains("Sec-Fetch-Dest")
                ? !string.Equals(request.GetHeader("Sec-Fetch-Dest"), "document", StringComparison.OrdinalIgnoreCase)
                : !pending.DocumentRequested || pending.Ambiguous) return;
            var headers = e.Response.Headers;
            if (!headers.Contains("Content-Type")) return;
            var media = headers.GetHeader("Content-Type").Split(';')[0].Trim().ToLowerInvariant();
            var likelyNzb = media is "application/x-nzb" or "application/nzb";
            // Generic XML or text is accepted only when the navigation began at a release link;
            // the two NZB media types are accepted from any link.
            if (!likelyNzb && (!pending.ReleaseLink || media is not ("text/xml" or "application/xml" or "text/plain"))) return;
            // Attachments are left to DownloadStarting, which discards the pending record, so the
            // same file is not handled twice.
            if (headers.Contains("Content-Disposition") && headers.GetHeader("Content-Disposition").TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase)) return;
            // NumberStyles.None rejects signs and spaces, so an unparsable or negative length
            // never marks the response too large.
            pending.TooLarge = headers.Contains("Content-Length") && long.TryParse(headers.GetHeader("Content-Length"), NumberStyles.None, CultureInfo.InvariantCulture, out var size) && size > MaximumManifestBytes;
            if (!pending.TooLarge && pending.Body == null) pending.Body = ReadResponseBody(e.Response);
            check();
        };
        core.NavigationCompleted += (_, e) =>
        {
            if (pending == null || e.NavigationId != pending.Navigation) return;
            // A failed navigation, or one that ends on a different URL, drops the record and
            // disposes any body already being read.
            if (!e.IsSuccess || !IndexerNavigation.TryWebUrl(core.Source, out var source) || source.GetLeftPart(UriPartial.Query) != pending.Url) { discard(); return; }
            pending.Committed = true;
            check();
        };
        core.DownloadStarting += (_, _) => discard();
    }

    /// <summary>
    /// async void so the caller need not wait; the body stream is disposed once its read finishes,
    /// and failures are only traced.
    /// </summary>
    static async void CloseUnusedBody(System.Threading.Tasks.Task<Stream> pending)
    {
        try { (await pending).Dispose(); }
        catch (Exception ex) { System.Diagnostics.Trace.TraceError($"Inline NZB body cleanup failed: {ex}"); }
    }

    static async System.Threading.Tasks.Task<Stream> ReadResponseBody(CoreWebView2WebResourceResponseView response)
    {
        // The whole response is copied into memory; a size limit applies only where the
        // Content-Length check has run first.
        var buffer = new byte[81920];
        var output = new MemoryStream();
        var body = await response.GetContentAsync();
        while (true)
        {
            var read = await body.ReadAsync(buffer, 0, buffer.Length);
            if (read == 0) break;
            output.Write(buffer, 0, read);
        }
        output.Position = 0;
        return output;
    }

    /// <summary>
    /// Replays the displayed URL as a fresh GET and saves it only if every response seen during the
    /// replay came from that same URL with no body.
    /// </summary>
    static async System.Threading.Tasks.Task SaveDisplayedManifest(CoreWebView2 core, string url, string path, Func<bool> current)
    {
        var attempt = Guid.NewGuid().ToString("N");
        Dictionary<string, byte[]> requests = null;
        var responses = new List<System.Threading.Tasks.Task<Stream>>();
        var failed = false;
        void Request(object _, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // Only records a failure; any request during the replay that is not a plain GET of the
            // same URL spoils the attempt.
            if (current() && (failed || e.Request.Uri != url || !Ui.SameCase(e.Request.Method, "GET") || e.Request.Content != null)) failed = true;
        }
        void Committed(object _, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            if (!current() || failed || e.Request.Uri != url || !Ui.SameCase(e.Request.Method, "GET") || e.Request.Content != null) { failed = true; return; }
            // Non-200 responses, such as redirects, are skipped rather than failing the attempt.
            if (e.Response.StatusCode != 200) return;
            responses.Add(e.Response.GetContentAsync());
        }
        // Any completed navigation ends the wait, including one not started by this replay.
        void Finish(object _, CoreWebView2NavigationCompletedEventArgs e) => attempt = null;
        core.WebResourceRequested += Request;
        core.WebResourceResponseReceived += Committed;
        core.NavigationCompleted += Finish;
        try
        {
            var replay = core.Environment.CreateWebResourceRequest(url, "GET", null,
                "Accept: application/x-nzb, application/nzb, application/pkcs7-mime, application/cms, application/octet-stream;q=0.9, application/xml;q=0.7, text/xml;q=0.7, text/plain;q=0.5, */*;q=0.1");
            // The header carries the attempt id so replayed requests can be told apart from the
            // page's own.
            replay.Headers.SetHeader("X-AlnoTec-Replay", attempt);
            core.NavigateWithWebResourceRequest(replay);
            while (attempt != null)
            {
                await System.Threading.Tasks.Task.Delay(10);
                // Polls every 10 ms; leaving the page or site during the replay aborts it instead
                // of saving a manifest from another page.
                if (!current()) throw new IOException("The search page changed before the displayed manifest could be saved.");
            }
            foreach (var response in responses)
            {
                var body = await response;
                if (body == null) { failed = true; continue; }
                var bytes = new MemoryStream();
                body.CopyTo(bytes);
                if (bytes.Length == 0 || bytes.Length > NzbDocument.MaximumSize) { failed = true; continue; }
                // Bodies are keyed by their SHA-256, so identical replies collapse into one entry
                // and only distinct bodies are merged.
                requests ??= new();
                var data = bytes.ToArray();
                using (var hash = SHA256.Create()) requests[BitConverter.ToString(hash.ComputeHash(data))] = data;
            }
            // No usable 200 body, or any failure, rejects the save.
            if (failed || requests == null) throw new InvalidDataException("This page did not replay the same manifest as a standalone direct response. The release URL was not added.");
            var direct = NzbDocument.MergeOrExtract(requests.Values.ToArray());
            NzbDocument.Finish(direct, path);
        }
        finally
        {
            core.WebResourceRequested -= Request;
            core.WebResourceResponseReceived -= Committed;
            core.NavigationCompleted -= Finish;
        }
    }

    async void ReadInlineNzb(CoreWebView2 core, IndexerNavigation scope, int lifetime, InlineDocument release, Func<bool> sameDocument)
    {
        Stream current = null;
        try
        {
            if (release.Body != null) current = await release.Body;
            // A recognised body triggers a replay save; anything else falls back to asking the
            // user to paste the manifest.
            if (current != null && NzbDocument.Recognised(current)) try
            {
                await SaveDisplayedManifest(core, release.Url, release.DeferredPath, () => lifetime == siteLifetime && !exiting && !scope.PasswordEntry && sameDocument() && scope.MayNavigate(core.Source));
            }
            finally { indexer.LeaveReleaseSave(); current.Dispose(); }
            else
            {
                // Creating and at once deleting the target proves it can be written and does not
                // yet exist before the page is stopped and the dialog shown.
                using (var writeTest = new FileStream(release.DeferredPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
                core.Stop();
                var body = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 170, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                body.AcceptsTab = false; Ui.Field(body, "NZB manifest contents");
                var note = Ui.Label("AlnoTec found an NZB link, but the page did not send a recognizable NZB response. Paste the manifest contents below, or cancel and open the linked NZB file.", 16, "#546259", false);
                var panel = new StackPanel { Margin = new(20) };
                Ui.Add(panel, Ui.Card(note), 0);
                Ui.Add(panel, Ui.Label("NZB manifest contents", 14, "#232A25", true), 12);
                Ui.Add(panel, body, 6);
                var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                var cancel = Ui.Button("Ca_ncel", "light"); cancel.IsCancel = true; cancel.Margin = new(0, 0, 8, 0); actions.Children.Add(cancel);
                var save = Ui.Button("_Save Document", "primary"); actions.Children.Add(save);
                Ui.Add(panel, actions, 16);
                var dialog = new Window
                {
                    Title = "Save NZB document", Owner = this, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize, Width = 560, SizeToContent = SizeToContent.Height, Content = panel, Background = Ui.B("#F7F7F2"),
                };
                save.Click += (_, _) =>
                {
                    try { siteStatus.Text = indexer.SaveNzb(body.Text, release.DeferredPath); indexer.WarnAboutFile(release.Url, core.Source); ApplySaveOptions(); }
                    catch (Exception ex) when (!FatalException.IsFatal(ex)) { indexer.ShowFailure(ex); return; }
                    dialog.DialogResult = true;
                };
                dialog.ContentRendered += (_, _) => body.Focus();
                if (dialog.ShowDialog() != true) siteStatus.Text = "NZB document save cancelled.";
            }
        } catch (Exception ex) when (!FatalException.IsFatal(ex))
        {
            siteStatus.Text = $"{ex.Message} Use Back to return to the search page.";
        }
    }

    void DrawLegalSettings()
    {
        var panel = new StackPanel();
        Ui.Add(panel, Ui.Label("Legal", 19, "#232A25", true), 0);
        var actions = new WrapPanel();
        AddPolicyLink(actions, "Terms of Use", "https://app-policies.example/terms.html");
        AddPolicyLink(actions, "Privacy Policy", "https://app-policies.example/privacy.html");
        AddDocumentButton(actions, "Browser component notices", "AlnoTec.WebView.LICENSE.txt", "AlnoTec.WebView.NOTICE.txt");
        Ui.Add(panel, actions, 10);
        Ui.Add(body, Ui.Card(panel), 10);
    }

    void AddPolicyLink(Panel actions, string title, string url)
    {
        var link = new Hyperlink(new Run(title)) { NavigateUri = new Uri(url), ToolTip = url };
        System.Windows.Automation.AutomationProperties.SetName(link, title);
        link.RequestNavigate += (_, e) => { e.Handled = true; OpenWeb(e.Uri.AbsoluteUri); };
        var label = Ui.Label("", 14, "#232A25", false);
        label.Margin = new(0, 0, 18, 4);
        label.Inlines.Add(link);
        actions.Children.Add(label);
    }

    void AddDocumentButton(Panel actions, string title, params string[] resources)
    {
        var button = Ui.Button(title, "light");
        button.Margin = new(0, 0, 8, 4);
        button.Click += (_, _) =>
        {
            try { ShowDocument(title, string.Join(Environment.NewLine + Environment.NewLine, resources.Select(ReadDocument))); }
            catch (Exception ex) { Alert(ex.Message); }
        };
        actions.Children.Add(button);
    }

    static string ReadDocument(string resource)
    {
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream(resource) ?? throw new InvalidDataException("This document is missing from the installed copy of AlnoTec.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
