/*
 * Runs the download queue one job at a time and keeps embedded indexer websites inside their
 * allowed network. StartQueue takes the first runnable job, runs a local extraction or a server
 * download on a worker task, turns the result, cancellation or error into a state and note, saves
 * it, then calls itself to take the next job. GuardIndexerRequests, OpenIndexerPopup and
 * IndexerDownload each capture a lifetime and compare it with siteLifetime, so handlers left from
 * an earlier site session stop blocking work or touching the status text. Popups share the
 * parent's environment and get the same request guard plus their own popup scope.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace AlnoTec;

internal partial class MainWindow : Window {
    /// <summary>
    /// At most one job runs, because every guard returns while activeJob is set. The finally block
    /// clears activeJob and calls this method again, so the queue drains one job after another.
    /// </summary>
    async void StartQueue() {
        if (exiting || activeJob != null || queueStorageFailed || jobFreezeHost != null) return;
        // A waiting update runs before the next job starts. The guards are checked again after the
        // await because the update cycle may have changed them.
        if (updates.Waiting && !updateBusy && !UpdateMustWait()) {
            await RunUpdateCycle(false);
            if (exiting || activeJob != null || queueStorageFailed || jobFreezeHost != null) return;
        }
        if (queue.IsPaused) return;
        var job = queue.Jobs.FirstOrDefault(RunnableJob);
        if (job == null) return;
        // Jobs that already have local files only extract, so they get no checkpoint to resume
        // from.
        var checkpoint = HasLocalFiles(job) ? null : queue.Checkpoint(job);
        // Only enabled servers with a non-empty host take part. An empty array makes the Pro
        // connection limit fall back to 100.
        var servers = settings.Servers.Where(server => server.Enabled && server.Host.Length > 0).ToArray();
        activeJob = job;
        job.State = "Running";
        job.Note = "";
        job.BytesPerSecond = 0;
        job.ActiveConnections = 0;
        job.ConnectionLimit = Edition.IsPro && servers.Length > 0 ? ServerTransfer.FirstTierLimit(servers) : 100;
        // The old percentage is kept only when a checkpoint exists to resume from; otherwise the
        // job starts at 0.
        if (checkpoint == null || !checkpoint.Exists) job.Percent = 0;
        // If the running status cannot be saved, the job goes back to Queued before any transfer
        // or cancellation source exists. This return skips the finally block, so nothing here
        // chains to the next job.
        if (!SaveStatus(job)) {
            job.State = "Queued";
            activeJob = null;
            if (page == "Downloads") Navigate("Downloads");
            return;
        }
        // The token goes to both Task.Run and the engine. Cancelling it leads to the
        // OperationCanceledException branch, where yieldingJob, HasLocalFiles and exiting decide
        // the outcome.
        transferCancellation = new CancellationTokenSource();
        var token = transferCancellation.Token;
        activeCheckpoint = checkpoint;
        if (page == "Downloads") Navigate("Downloads");
        // Settings are copied into locals before the worker starts, so the worker uses the values
        // as they were at start.
        var destination = settings.DownloadFolder;
        var username = settings.NewsUsername;
        var password = settings.NewsPassword;
        DownloadResult result;
        try {
            // Progress created on the UI thread posts each report back to that thread, so this
            // handler can update controls directly.
            IProgress<DownloadProgress> report = new Progress<DownloadProgress>(update => {
                // A job already pausing or being removed keeps its own state and note.
                if (job.State != "Running") return;
                job.Percent = update.Percent;
                job.BytesPerSecond = update.BytesPerSecond;
                job.Note = update.Stage;
                job.ActiveConnections = update.ActiveConnections;
                job.ConnectionLimit = update.ConnectionLimit;
                if (progressBar != null) progressBar.Value = job.Percent;
                if (progressText != null) progressText.Text = RunningText(job);
                ShowRailRate();
            });
            var manifest = queue.Manifest(job);
            // There are three paths: retry extraction with the stored digest, run a multi-server
            // transfer in Pro, or use the single provider host with the default connection count.
            if (HasLocalFiles(job)) {
                result = await Task.Run(() => ExtractionRetry.Run(job.Output, null, token, job.RetryDigest), token);
            } else if (Edition.IsPro) {
                result = await Task.Run(() => DownloadEngine.RunServers(manifest, job.Title, destination, servers, report.Report, token, checkpoint), token);
            } else {
                result = await Task.Run(() => DownloadEngine.RunQueued(manifest, job.Title, destination, Providers.NewsHost, Providers.NewsPort, username, password, DownloadEngine.DefaultConnections, report.Report, token, checkpoint), token);
            }
            job.Output = result.OutputDirectory;
            job.RevealFile = result.RevealFile;
            job.RetryDigest = result.RetryDigest;
            job.Note = result.Message;
            if (result.TransferSeconds > 0) {
                // For example, a peak of 1 gives "Average … · Peak 1 connection.", while 4 gives
                // "connections.".
                job.Note += " Average " + Rate(result.AverageBytesPerSecond) + " · Peak " + result.PeakConnections + (result.PeakConnections == 1 ? " connection." : " connections.");
                if (result.ConnectionLimitHit) job.Note += " The news server limited simultaneous connections.";
            }
            job.State = result.NeedsAttention ? "Needs attention" : "Complete";
        } catch (OperationCanceledException) {
            // A yielding job steps aside instead of failing. If its checkpoint saved 42, it
            // returns to Queued at 42 and a non-empty note gains " 42% complete.".
            if (yieldingJob == job) {
                if (checkpoint != null && checkpoint.SavedPercent > 0) job.Percent = checkpoint.SavedPercent;
                job.State = "Queued";
                if (job.Note.Length > 0 && job.Percent > 0) job.Note += " " + job.Percent + "% complete.";
            } else if (HasLocalFiles(job)) {
                job.State = "Needs attention";
                job.Note = "Extraction stopped. You can retry using the downloaded files.";
            } else {
                // Cancellation while the window is exiting is recorded as Interrupted, so it is
                // not mistaken for a cancel by the user.
                job.State = exiting ? "Interrupted" : "Cancelled";
                job.Note = checkpoint != null && checkpoint.Exists
                    ? "Retry to resume the saved articles."
                    : "Retry to download this release from the beginning.";
            }
        } catch (Exception error) {
            // A yielding job that fails still goes back to the queue if it has a checkpoint to
            // check again.
            if (yieldingJob == job && checkpoint != null && checkpoint.Exists) {
                job.State = "Queued";
                job.Note = "The last saved articles will be checked again.";
            } else {
                job.State = HasLocalFiles(job) ? "Needs attention" : "Failed";
                job.Note = error.GetBaseException().Message;
            }
        } finally {
            // A removal asked for during the run happens only after the transfer has ended. If it
            // fails, the job stays visible as Removal pending. An empty queue clears
            // queueStorageFailed, so StartQueue is no longer blocked.
            if (removingJob == job) {
                try {
                    queue.Remove(job);
                } catch (Exception error) {
                    job.State = "Removal pending";
                    job.Note = "Click Remove to try again. " + error.GetBaseException().Message;
                }
                removingJob = null;
                if (queue.Jobs.Count == 0) queueStorageFailed = false;
            } else {
                SaveStatus(job);
            }
            // This shared state must be cleared before the StartQueue call below, or its activeJob
            // guard would stop the chain.
            activeJob = null;
            yieldingJob = null;
            activeCheckpoint = null;
            job.ActiveConnections = 0;
            job.BytesPerSecond = 0;
            transferCancellation.Dispose();
            transferCancellation = null;
            ShowRailRate();
            RefreshFailedCount();
            if (exiting) {
                // While exiting, the window closes only once no imports are running.
                if (imports == 0) Close();
            } else {
                if (page == "Downloads") Navigate("Downloads");
                StartQueue();
            }
        }
    }

    void GuardIndexerRequests(CoreWebView2 core, IndexerNavigation scope, int lifetime) {
        // The "*" filter for every context and source kind sends each request through
        // WebResourceRequested below.
        ConfigureIndexerPasswords(core, lifetime);
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.NavigationStarting += (s, e) => {
            // Blank and srcdoc documents and blobs from the current origin may load; any other
            // address needs the scope's approval.
            if (e.Uri != "about:blank" && e.Uri != "about:srcdoc" && !SameOriginBlob(e.Uri, core.Source) && !scope.MayNavigate(e.Uri))
                e.Cancel = true;
        };
        core.WebResourceRequested += async (sender, e) => {
            var address = e.Request.Uri;
            // Non-HTTP schemes are not checked here and load as normal.
            if (!address.StartsWith("http:", StringComparison.OrdinalIgnoreCase) && !address.StartsWith("https:", StringComparison.OrdinalIgnoreCase)) return;
            // The deferral makes WebView2 wait for the async decision. Disposing it releases the
            // request, either unchanged or with the 403.
            using (e.GetDeferral()) {
                var allowed = false;
                try {
                    allowed = await scope.AllowRequest(address);
                } catch (Exception) {
                } finally {
                    // If AllowRequest throws, the catch ends the failure here, allowed stays false
                    // and the request still gets an empty 403.
                    if (!allowed || lifetime != siteLifetime || exiting) {
                        // Allowed requests are still refused once the site session has changed or
                        // the app is exiting.
                        e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Blocked", "Content-Length: 0");
                        if (lifetime == siteLifetime && e.ResourceContext == CoreWebView2WebResourceContext.Document)
                            siteStatus.Text = "Enter this address yourself to open a private website.";
                    }
                }
            }
        };
    }
    /// <summary>
    /// The new window is always marked handled, and the finally block completes the deferral
    /// whatever happens.
    /// </summary>
    void OpenIndexerPopup(CoreWebView2NewWindowRequestedEventArgs args, CoreWebView2 parent, IndexerNavigation parentScope, int lifetime) {
        args.Handled = true;
        var deferred = args.GetDeferral();
        Action open = async () => {
            Window popup = null;
            try {
                if (exiting || lifetime != siteLifetime) return;
                var opener = parent.Source;
                var scope = parentScope.PopupScope();
                var view = new WebView2 { AllowExternalDrop = false };
                popup = new Window {
                    Owner = this, ShowInTaskbar = false, Title = "Website", Width = 730, Height = 540,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = view
                };
                indexerPopups.Add(popup);
                // The closed flag lets code after the await see that the user closed the popup
                // while it was loading.
                bool closed = false;
                CoreWebView2 core = null;
                popup.Closed += (s, e) => {
                    closed = true;
                    indexerPopups.Remove(popup);
                    // Removing a secure view recomputes password autosave for the main site. It
                    // stays on only while no remaining entry is false.
                    if (core != null && secureIndexerViews.Remove(core) && lifetime == siteLifetime && !exiting)
                        siteView.CoreWebView2.Profile.IsPasswordAutosaveEnabled = !secureIndexerViews.ContainsValue(false);
                    view.Dispose();
                };
                popup.Show();
                // Creating the view in the parent's environment lets its core be handed back as
                // args.NewWindow.
                await view.EnsureCoreWebView2Async(parent.Environment);
                if (closed || exiting || lifetime != siteLifetime) return;
                core = view.CoreWebView2;
                BrowserRuntime.Configure(core);
                GuardIndexerRequests(core, scope, lifetime);
                core.NavigationStarting += (s, n) => {
                    if (n.Uri != "about:blank") {
                        // Until the popup has its own address, blob origins are compared with the
                        // opener's address.
                        if (!SameOriginBlob(n.Uri, core.Source == "about:blank" ? opener : core.Source) && !scope.Start(n.Uri, n.NavigationId)) n.Cancel = true;
                    }
                };
                // The scope tracks each navigation by NavigationId through Start, Commit and
                // ResumeDocument.
                core.ContentLoading += (s, n) => scope.Commit(n.NavigationId);
                core.NavigationCompleted += (s, n) => {
                    scope.ResumeDocument(n.NavigationId);
                    Uri uri;
                    if (IndexerNavigation.TryWebUrl(core.Source, out uri)) popup.Title = uri.Authority;
                };
                core.DownloadStarting += (s, d) => IndexerDownload(d, lifetime, scope, core.Source == "about:blank" || string.IsNullOrEmpty(core.Source) ? opener : core.Source);
                core.NewWindowRequested += (s, n) => OpenIndexerPopup(n, core, scope, lifetime);
                // Closing is posted to the dispatcher instead of being done inside the WebView2
                // event.
                core.WindowCloseRequested += (s, n) => Dispatcher.BeginInvoke(new Action(() => { if (!closed) popup.Close(); }));
                WatchInlineNzb(core, scope, lifetime);
                // NewWindow is set only after every handler is attached, so the first navigation
                // is already guarded.
                args.NewWindow = core;
            } catch (Exception) {
                // The popup is closed only if it is still tracked, because its Closed handler
                // removes it.
                if (popup != null && indexerPopups.Contains(popup)) popup.Close();
                if (!exiting && lifetime == siteLifetime)
                    siteStatus.Text = "The website window could not open.";
            } finally {
                deferred.Complete();
            }
        };
        open();
    }
    /// <summary>
    /// The built-in download is always cancelled. StartWebDownload takes over only when the address
    /// is inside the scope.
    /// </summary>
    async void IndexerDownload(CoreWebView2DownloadStartingEventArgs e, int lifetime, IndexerNavigation scope, string document) {
        var source = e.DownloadOperation.Uri;
        e.Handled = true;
        e.Cancel = true;
        using (e.GetDeferral()) {
            if (lifetime != siteLifetime || exiting) return;
            bool inside;
            // A blob from the document's own origin is checked through the document address. An
            // exception counts as outside.
            try { inside = await scope.AllowRequest(SameOriginBlob(source, document) ? document : source); } catch (Exception) { inside = false; }
            if (!inside) {
                if (lifetime == siteLifetime) siteStatus.Text = "The download address is outside this website’s allowed network.";
                return;
            }
            // Lifetime and exiting are checked again because they may have changed during the
            // await.
            if (lifetime == siteLifetime && !exiting) StartWebDownload(e, lifetime, document);
        }
    }
}
