/*
 * Builds the indexer page's toolbar, with its address box, a bookmarks menu and a layout that
 * wraps on narrow windows, and stores bookmark edits by saving an edited copy of the settings. It
 * also hooks WebView2 events: one set turns profile password autosave on only while every tracked
 * view shows a committed HTTPS page, and another spots an NZB manifest shown inline as a top-level
 * document and passes it to HandleSiteNzbAsync. Each handler first compares navigation ids or a
 * site lifetime, so that late events from an older navigation or browser are ignored. The legal
 * settings card at the end shows policy links and notices read from embedded resources.
 */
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
        // Stores a valid address as the requested page and clears the dirty flag, but only
        // navigates now if the site is ready.
        Action submit = () =>
        {
            if (!IndexerNavigation.TryAddress(websiteAddress.Text, out var destination)) { siteStatus.Text = "Enter an HTTP or HTTPS website address."; return; }
            requestedSiteUrl = destination.AbsoluteUri; addressDirty = false;
            if (siteReady) NavigateRequestedPage();
        };
        // Only edits made while the box has keyboard focus count as user typing, so ShowAddress
        // can put text in the box without blocking later updates.
        websiteAddress.TextChanged += (_, _) => { if (websiteAddress.IsKeyboardFocusWithin) addressDirty = true; };
        websiteAddress.KeyDown += (_, e) => { if (e.Key == Key.Return) { e.Handled = true; submit(); } };
        go.Click += (_, _) => submit();
        Ui.Place(toolbar, websiteAddress, 6);
        Ui.Place(toolbar, go, 8);
        // Two auto rows let the details group drop to a second row when the toolbar is narrow.
        toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var details = Ui.Columns(0, 8, 0);
        bookmarksButton = Ui.Button("Bookmarks", "light");
        // The shared size group gives the reload and home columns and the Bookmarks column the
        // same width.
        Grid.SetIsSharedSizeScope(toolbar, true);
        toolbar.ColumnDefinitions[2].SharedSizeGroup = "IndexerButton";
        toolbar.ColumnDefinitions[4].SharedSizeGroup = "IndexerButton";
        details.ColumnDefinitions[0].SharedSizeGroup = "IndexerButton";
        reload.Height = home.Height = bookmarksButton.Height = websiteAddress.Height;
        reload.Padding = home.Padding = bookmarksButton.Padding = new Thickness(11, 8, 11, 8);
        bookmarksButton.ToolTip = "Save the current page or open a bookmarked indexer.";
        var bookmarkMenu = new ContextMenu { PlacementTarget = bookmarksButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        bookmarksButton.ContextMenu = bookmarkMenu;
        // A left click does not open a ContextMenu by itself, so the menu is rebuilt and opened
        // here, while ContextMenuOpening rebuilds it on a right click.
        bookmarksButton.Click += (_, _) => { PopulateBookmarks(bookmarkMenu); bookmarkMenu.IsOpen = true; };
        bookmarksButton.ContextMenuOpening += (_, _) => PopulateBookmarks(bookmarkMenu);
        Ui.Place(details, bookmarksButton, 0);
        Ui.Place(details, pageDefault, 2);
        details.HorizontalAlignment = HorizontalAlignment.Right;
        toolbar.Children.Add(details);
        // Under 800 pixels the details group moves to row 1 and spans all columns, so a width of
        // 760 wraps it below the address box. At 800 or more it sits in column 9 of row 0.
        Action<double> fit = width =>
        {
            if (width < 800)
            {
                Grid.SetRow(details, 1); Grid.SetColumn(details, 0); Grid.SetColumnSpan(details, toolbar.ColumnDefinitions.Count);
                details.Margin = new Thickness(0, 5, 0, 0);
            }
            else { Grid.SetRow(details, 0); Grid.SetColumn(details, 9); Grid.SetColumnSpan(details, 1); details.Margin = new Thickness(14, 0, 0, 0); }
        };
        // The first layout uses the content width minus the toolbar's side margins, and later
        // changes come from SizeChanged.
        fit(content.ActualWidth - toolbar.Margin.Left - toolbar.Margin.Right);
        toolbar.SizeChanged += (_, e) => { if (e.WidthChanged) fit(e.NewSize.Width); };
    }

    /// <summary>
    /// Rebuilds the menu each time it opens, so it always reflects the current bookmarks and site
    /// state.
    /// </summary>
    void PopulateBookmarks(ContextMenu menu)
    {
        menu.Items.Clear();
        // The page is captured when the menu opens. The save handler checks it again, so a page
        // that changed while the menu was open is not saved under a stale address.
        var current = siteReady && websiteLoaded ? visibleBookmarkPage : null;
        var save = BookmarkMenuItem("Bookmark this page");
        save.IsEnabled = current != null && !settings.IndexerBookmarks.Exists(bookmark => bookmark.Url == current);
        save.Click += (_, _) => { if (siteReady && websiteLoaded && current == visibleBookmarkPage && current != null) AddBookmark(current); };
        menu.Items.Add(save);
        // With no bookmarks, the menu only has the save item.
        if (settings.IndexerBookmarks.Count == 0) return;
        menu.Items.Add(new Separator());
        var rename = BookmarkMenuItem("Rename bookmark");
        var remove = BookmarkMenuItem("Remove bookmark");
        foreach (var bookmark in settings.IndexerBookmarks)
        {
            // Each bookmark gets three separate items, because a WPF element can have only one
            // parent menu.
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
            var uri = new Uri(url); text = uri.Authority + (uri.PathAndQuery == "/" ? "" : uri.PathAndQuery) + uri.Fragment;
        }
        var label = new TextBlock { Text = text, Foreground = Ui.Brush("#232A25"), TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 420 };
        var item = BookmarkMenuItem(label);
        item.ToolTip = url; item.Tag = url;
        // Screen readers get the full URL when there is no name.
        System.Windows.Automation.AutomationProperties.SetName(item, string.IsNullOrEmpty(bookmark.Name) ? url : bookmark.Name);
        return item;
    }

    /// <summary>
    /// Returns null when the dialog is cancelled or closed, and otherwise the typed text, which may
    /// be empty to mean no name.
    /// </summary>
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
            ResizeMode = ResizeMode.NoResize, Width = 420, SizeToContent = SizeToContent.Height, Content = panel, Background = Ui.Brush("#F7F7F2"),
        };
        save.Click += (_, _) => dialog.DialogResult = true;
        // Focusing and selecting the name after rendering lets typing replace the initial name at
        // once.
        dialog.ContentRendered += (_, _) => { name.Focus(); name.SelectAll(); };
        return dialog.ShowDialog() == true ? name.Text : null;
    }

    void AddBookmark(string url)
    {
        if (!GeekNavigation.CanSaveStartPage(url)) return;
        var name = PromptBookmarkName("Bookmark this page", url, "");
        if (name == null) return;
        // The duplicate check runs again on a fresh copy after the modal prompt, so a URL is never
        // stored twice.
        var model = CopySettings();
        if (model.IndexerBookmarks.Exists(bookmark => bookmark.Url == url)) return;
        model.IndexerBookmarks.Add(new IndexerBookmark(url, name));
        SaveBookmarks(model, "Bookmark saved.");
    }

    void RenameBookmark(IndexerBookmark bookmark)
    {
        var name = PromptBookmarkName("Rename bookmark", bookmark.Url, bookmark.Name);
        if (name == null) return;
        var model = CopySettings();
        // Bookmarks are matched by URL, and a bookmark removed while the dialog was open is left
        // alone.
        var found = model.IndexerBookmarks.FindIndex(item => item.Url == bookmark.Url);
        if (found < 0) return;
        model.IndexerBookmarks[found] = new IndexerBookmark(bookmark.Url, name);
        SaveBookmarks(model, "Bookmark name saved.");
    }

    void RemoveBookmark(string url)
    {
        var model = CopySettings();
        // If no bookmark matched, nothing is saved and no status is shown.
        if (model.IndexerBookmarks.RemoveAll(bookmark => bookmark.Url == url) == 0) return;
        SaveBookmarks(model, "Bookmark removed.");
    }

    /// <summary>
    /// The in-memory settings are replaced only after SettingsStore.Save succeeds, so a failed save
    /// keeps the old bookmarks and shows the innermost exception's message.
    /// </summary>
    void SaveBookmarks(AppSettings model, string message)
    {
        try
        {
            SettingsStore.Save(model);
            settings = model;
            siteStatus.Text = message;
        }
        catch (Exception ex) { siteStatus.Text = "Could not save bookmarks. " + ex.GetBaseException().Message; }
    }

    void ShowAddress(string url)
    {
        // Skips the update while the user has unsubmitted typing in the box. Clearing the flag
        // afterwards undoes the dirty mark that setting Text raises when the box has focus.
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
    /// Each view starts as not secure. Autosave stays on only while no tracked view is marked
    /// false, and the profile property is written only when its value changes.
    /// </summary>
    void ConfigureIndexerPasswords(CoreWebView2 core, int lifetime)
    {
        secureIndexerViews.Add(core, false);
        var committed = false;
        var navigation = 0UL;
        Action<bool> allowSave = secure =>
        {
            // Events from an earlier site lifetime, during exit, or after the view was removed do
            // not change the state.
            if (lifetime != siteLifetime || exiting || !secureIndexerViews.ContainsKey(core)) return;
            secureIndexerViews[core] = secure;
            var enabled = !secureIndexerViews.ContainsValue(false);
            if (core.Profile.IsPasswordAutosaveEnabled != enabled)
                core.Profile.IsPasswordAutosaveEnabled = enabled;
        };
        // A new navigation keeps saving allowed only if the current page was committed over HTTPS
        // and the target is also HTTPS.
        core.NavigationStarting += (_, e) => { navigation = e.NavigationId; allowSave(committed && IsHttpsIndexer(e.Uri)); };
        core.ContentLoading += (_, e) =>
        {
            if (navigation != e.NavigationId) return;
            // Error pages and non-HTTPS sources count as not committed.
            committed = !e.IsErrorPage && IsHttpsIndexer(core.Source);
            allowSave(committed);
        };
        core.NavigationCompleted += (_, e) =>
        {
            if (navigation != e.NavigationId) return;
            // A failed navigation keeps the committed state set when its content loaded.
            if (e.IsSuccess) committed = IsHttpsIndexer(core.Source);
            allowSave(committed);
        };
    }

    /// <summary>
    /// A view whose browser failed no longer counts among the tracked indexer views.
    /// </summary>
    void RemoveIndexerView(CoreWebView2 core) => secureIndexerViews.Remove(core);

    /// <summary>
    /// 64 MiB, which is 67,108,864 bytes.
    /// </summary>
    const long MaximumManifestBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Tracks one top-level navigation at a time. The page is handed off only when the navigation
    /// has completed at the same URL and either a body is open or the page is marked too large.
    /// Both the response handler and the completion handler call check, because those events can
    /// arrive in either order.
    /// </summary>
    void WatchInlineNzb(CoreWebView2 core, IndexerNavigation scope, int lifetime)
    {
        InlineDocument pending = null;
        ulong currentNavigation = 0;
        Action check = () =>
        {
            if (pending == null || !pending.Committed || (!pending.TooLarge && pending.Body == null)) return;
            var release = pending; pending = null;
            // The callback lets the handler tell whether this view is still on that navigation.
            HandleSiteNzbAsync(core, scope, lifetime, release, () => currentNavigation == release.Navigation);
        };
        Action discard = () => { if (pending?.Body != null) CloseUnusedBody(pending.Body); pending = null; };
        core.NavigationStarting += (_, e) =>
        {
            // The id is recorded only for navigations that were not cancelled, so handed-off work
            // can check it is still current.
            if (!e.Cancel) currentNavigation = e.NavigationId;
            if (e.Cancel || !GeekNavigation.CanBrowse(e.Uri)) { discard(); return; }
            var releaseLink = GeekNavigation.IsNzbDownload(e.Uri, "", "application/octet-stream");
            // A redirect keeps the same navigation id and inherits the release-link flag from the
            // first URL.
            if (pending?.Navigation == e.NavigationId && e.IsRedirected) releaseLink |= pending.ReleaseLink;
            discard();
            // The URL is stored without its fragment so it can match request URIs and the final
            // source.
            pending = new() { Navigation = e.NavigationId, Url = new Uri(e.Uri).GetLeftPart(UriPartial.Query), ReleaseLink = releaseLink };
        };
        core.WebResourceRequested += (_, e) =>
        {
            if (pending == null || e.Request.Uri != pending.Url) return;
            // A request for the same URL from any non-document context, or from a frame, marks it
            // ambiguous, since the response might not be the top-level page.
            if (e.ResourceContext == CoreWebView2WebResourceContext.Document) pending.DocumentRequested = true;
            else pending.Ambiguous = true;
        };
        core.FrameNavigationStarting += (_, e) => { if (pending != null && e.Uri == pending.Url) pending.Ambiguous = true; };
        core.WebResourceResponseReceived += (_, e) =>
        {
            if (pending == null || e.Request.Uri != pending.Url || e.Response.StatusCode is < 200 or >= 300) return;
            var request = e.Request.Headers;
            // When Sec-Fetch-Dest is present it must be "document". Without it, the earlier
            // request tracking must show a document request with no other use of the URL.
            if (request.Contains("Sec-Fetch-Dest")
                ? !string.Equals(request.GetHeader("Sec-Fetch-Dest"), "document", StringComparison.OrdinalIgnoreCase)
                : !pending.DocumentRequested || pending.Ambiguous) return;
            var headers = e.Response.Headers;
            if (!headers.Contains("Content-Type")) return;
            var media = headers.GetHeader("Content-Type").Split(';')[0].Trim().ToLowerInvariant();
            var likelyNzb = media is "application/x-nzb" or "application/nzb";
            // NZB media types are always accepted. XML or plain text is accepted only when the
            // link itself looked like a release.
            if (!likelyNzb && (!pending.ReleaseLink || media is not ("text/xml" or "application/xml" or "text/plain"))) return;
            // Attachment responses become downloads, and DownloadStarting discards the pending
            // page.
            if (headers.Contains("Content-Disposition") && headers.GetHeader("Content-Disposition").TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase)) return;
            // NumberStyles.None rejects signs and whitespace, so a header such as "-1" or " 5" is
            // not parsed and the body is opened as usual.
            pending.TooLarge = headers.Contains("Content-Length") && long.TryParse(headers.GetHeader("Content-Length"), NumberStyles.None, CultureInfo.InvariantCulture, out var size) && size > MaximumManifestBytes;
            if (!pending.TooLarge && pending.Body == null) pending.Body = OpenWebNzbAsync(e.Response);
            check();
        };
        core.NavigationCompleted += (_, e) =>
        {
            if (pending == null || e.NavigationId != pending.Navigation) return;
            if (!e.IsSuccess || !IndexerNavigation.TryWebUrl(core.Source, out var source) || source.GetLeftPart(UriPartial.Query) != pending.Url) { discard(); return; }
            pending.Committed = true;
            check();
        };
        core.DownloadStarting += (_, _) => discard();
    }

    /// <summary>
    /// Failures while awaiting or disposing are traced inside the method, so none escape this async
    /// void method.
    /// </summary>
    static async void CloseUnusedBody(System.Threading.Tasks.Task<Stream> pending)
    {
        try { (await pending)?.Dispose(); }
        catch (Exception ex) { System.Diagnostics.Trace.TraceError($"Inline NZB body cleanup failed: {ex}"); }
    }

    static async System.Threading.Tasks.Task<Stream> ReadResponseBody(CoreWebView2WebResourceResponseView response)
    {
        // Copies the whole content into memory in chunks of 81,920 bytes, then rewinds to the
        // start for the reader.
        var buffer = new byte[81920];
        var output = new MemoryStream();
        using var body = await response.GetContentAsync();
        while (true)
        {
            var read = await body.ReadAsync(buffer, 0, buffer.Length);
            if (read == 0) break;
            output.Write(buffer, 0, read);
        }
        output.Position = 0;
        return output;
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
            // Each click reads every resource again and joins them with a blank line, and any
            // failure is shown in an alert.
            try { ShowDocument(title, string.Join(Environment.NewLine + Environment.NewLine, resources.Select(ReadDocument))); }
            catch (Exception ex) { Alert(ex.Message); }
        };
        actions.Children.Add(button);
    }

    static string ReadDocument(string resource)
    {
        // GetManifestResourceStream returns null for a resource name that is not embedded, and
        // that case becomes an error with a readable message.
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream(resource) ?? throw new InvalidDataException("This document is missing from the installed copy of AlnoTec.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
