/*
 * Imports NZB manifests delivered through the site's embedded browser, and drives VLC setup from
 * the settings view. HandleSiteNzbAsync copies a release body into a fresh temp folder under
 * MaximumManifestBytes. When there is no body stream, it asks SaveDisplayedManifest to capture the
 * displayed XML instead. It then reads a title and passes the file to ImportFile. A current()
 * check, built from siteLifetime, exiting, queueGeneration and the caller's document test, ends
 * the work after each await if that context changed. InstallVlc runs runVlcSetup with progress,
 * guarded by playerBusy and vlcAttempt, and stops waiting once maintenanceCancellation fires.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Media.Animation;
using System.Xml.Linq;

namespace AlnoTec;

internal partial class MainWindow : Window
{
    /// <summary>
    /// Returns null instead of throwing when the response content cannot be read (COMException or
    /// NotSupportedException).
    /// </summary>
    private async Task<Stream> OpenWebNzbAsync(CoreWebView2WebResourceResponseView response)
    {
        try { return await response.GetContentAsync(); } catch (COMException) { return null; } catch (NotSupportedException) { return null; }
    }
    private static async Task SaveDisplayedManifest(CoreWebView2 core, string url, string path, Func<bool> current)
    {
        if (!current()) return;
        // The URL is embedded as Base64 so it needs no quoting inside the script literal. The
        // script encodes location.href, minus its fragment, the same way and returns null on any
        // mismatch, so a page that has since navigated away is not captured.
        var pageUrl = Convert.ToBase64String(Encoding.UTF8.GetBytes(url));
        // Accepts only XML or NZB content types. If the document root is not nzb, it falls back to
        // the browser's XML viewer source element. It requires at least one file > segments >
        // segment. The tree walk adds up a lower bound of the serialized length and returns '!'
        // once it passes the limit, so oversized documents are never serialized; the final check
        // compares both character length and UTF-8 Blob size.
        var script = "(() => {\n                if (btoa(unescape(encodeURIComponent(location.href.split('#')[0]))) !== '" + pageUrl + "') return null;\n                if (!['application/xml','text/xml','application/nzb','application/x-nzb'].includes(document.contentType.toLowerCase())) return null;\n                let root = document.documentElement;\n                if (!root || root.localName !== 'nzb') {\n                    const source = document.getElementById('webkit-xml-viewer-source-xml');\n                    root = source && source.firstElementChild;\n                }\n                if (!root || root.localName !== 'nzb' || !root.querySelector('file > segments > segment')) return null;\n                const limit = " + MaximumManifestBytes.ToString(CultureInfo.InvariantCulture) + ";\n                let minimum = 0;\n                const nodes = document.createTreeWalker(root,NodeFilter.SHOW_ALL);\n                for (let n = root; n; n = nodes.nextNode()) {\n                    minimum += n.nodeValue ? n.nodeValue.length : n.nodeName.length + 2;\n                    if (n.attributes) for (const a of n.attributes) minimum += a.name.length + a.value.length + 4;\n                    if (minimum > limit) return '!';\n                }\n                const xml = new XMLSerializer().serializeToString(root);\n                return xml.length <= limit && new Blob([xml]).size <= limit ? xml : '!';\n            })()";
        var result = await core.ExecuteScriptWithResultAsync(script);
        if (!current()) return;
        // isString is 0 when the script returned anything but a string, such as null.
        result.TryGetResultAsString(out var xml, out var isString);
        if (!result.Succeeded || isString == 0 || string.IsNullOrEmpty(xml)) throw new InvalidDataException("The website did not display a valid NZB document.");
        // '!' is the script's over-limit sentinel; the UTF-8 byte count is rechecked here as well.
        if (xml == "!" || Encoding.UTF8.GetByteCount(xml) > MaximumManifestBytes) throw new InvalidDataException("This NZB exceeds the manifest size limit.");
        // Written as UTF-8 without a BOM, off the UI thread.
        await Task.Run(() => File.WriteAllText(path, xml, new UTF8Encoding(false)));
    }
    private async void HandleSiteNzbAsync(CoreWebView2 core, IndexerNavigation scope, int lifetime, InlineDocument release, Func<bool> sameDocument)
    {
        // Snapshotting the generation makes current() false once the queue generation moves on,
        // even if the site and document are unchanged.
        var generation = queueGeneration;
        Func<bool> current = () => lifetime == siteLifetime && !exiting && generation == queueGeneration && sameDocument();
        // Registered in siteTransfers for the whole import and removed in finally on every path.
        var transfer = new BrowserTransfer { Ended = true };
        siteTransfers.Add(transfer);
        try
        {
            // TooLarge throws before the body is awaited, so the user sees the size-limit message
            // through the InvalidDataException handler.
            using (var stream = release.TooLarge ? throw new InvalidDataException("This NZB exceeds the manifest size limit.") : await release.Body)
            {
                if (!current()) return;
                // A refused request ends the import silently.
                if (!await scope.AllowRequest(release.Url)) return;
                // A GUID-named folder keeps concurrent imports apart; finally deletes it on
                // success, failure and early return alike.
                transfer.Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "AlnoTec-web-" + Guid.NewGuid().ToString("N"))).FullName;
                transfer.Path = Path.Combine(transfer.Folder, "release.nzb");
                // With no stream, the manifest is read from the displayed page. Otherwise the body
                // is copied in 81920-byte chunks into a file that CreateNew refuses to overwrite,
                // and current() is checked before each write. The limit test runs before writing,
                // so the file never grows past MaximumManifestBytes.
                if (stream == null) await SaveDisplayedManifest(core, release.Url, transfer.Path, current);
                else using (var file = new FileStream(transfer.Path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true)) { var buffer = new byte[81920]; int count; while ((count = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0) { if (!current()) return; if (file.Length + count > MaximumManifestBytes) throw new InvalidDataException("This NZB exceeds the manifest size limit."); await file.WriteAsync(buffer, 0, count); } }
            }
            if (!current()) return;
            // Takes the last unescaped path segment; for example, ".../Some%20Show.nzb" gives
            // "Some Show.nzb" and the fallback title "Some Show". A name without an .nzb extension
            // passes null to ManifestTitle.
            var name = Path.GetFileName(Uri.UnescapeDataString(new Uri(release.Url).AbsolutePath));
            var title = await Task.Run(() => ManifestTitle(transfer.Path, name.EndsWith(".nzb", StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(name) : null));
            if (!current()) return;
            siteStatus.Text = "Adding NZB to Downloads…";
            // Steps back only while the browser still shows the NZB URL itself.
            if (core.CanGoBack && core.Source == release.Url) core.GoBack();
            await ImportFile(transfer.Path, title);
        }
        catch (InvalidDataException ex) { if (lifetime == siteLifetime && !exiting) siteStatus.Text = ex.Message; }
        catch (Exception ex) { if (lifetime == siteLifetime && !exiting) siteStatus.Text = "The website’s NZB could not be imported. " + ex.GetBaseException().GetType().Name + " 0x" + ex.GetBaseException().HResult.ToString("X8"); }
        finally { if (transfer.Folder != null) DiscardWebTemp(transfer.Folder); siteTransfers.Remove(transfer); }
    }
    private async void CheckVlcButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while another player operation runs or the app is exiting.
        if (playerBusy || exiting) return;
        RefreshVlcSettings(null, false);
        // When VLC is installed but not repairable, the Windows apps settings page opens instead
        // of setup. A launch failure is reported as an error.
        if (settingsVlcInstalled && !settingsVlcRepairable)
        {
            try { Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true }); }
            catch (Exception ex) { RefreshVlcSettings(ex.Message, true); }
            return;
        }
        // Otherwise installs VLC, or repairs it when repairable.
        await InstallVlc(settingsVlcRepairable);
    }
    private async Task InstallVlc(bool repair)
    {
        if (playerBusy || exiting) return;
        playerBusy = true;
        // Progress callbacks compare against this attempt number, so reports from an earlier run
        // are ignored.
        var attempt = ++vlcAttempt;
        vlcProgress = "Getting VLC…";
        vlcResult = null;
        RefreshVlcSettings(null, false);
        var cancellation = maintenanceCancellation.Token;
        var failed = false;
        string message = null;
        try
        {
            var progress = new Progress<int>(p =>
            {
                if (!playerBusy || exiting || vlcAttempt != attempt) return;
                // A report of 100 means the download finished and the install or repair phase has
                // started; any other value shows the percentage.
                vlcProgress = p == 100 ? (repair ? "Repairing VLC…" : "Installing VLC…") : "Getting VLC · " + p + "%";
                RefreshVlcSettings(null, false);
            });
            var setup = runVlcSetup(repair, progress, cancellation);
            // Lets this method stop waiting once maintenanceCancellation fires, even if setup
            // itself keeps running.
            var exitingApp = new TaskCompletionSource<bool>();
            using var registration = cancellation.Register(() => exitingApp.TrySetResult(true));
            if (await Task.WhenAny(setup, exitingApp.Task) != setup)
            {
                // The still-running setup is handed off before the OperationCanceledException
                // below, which produces the "canceled" message.
                ObserveDetachedVlcSetup(setup);
                cancellation.ThrowIfCancellationRequested();
            }
            await setup;
            message = repair ? "Done! VLC repaired." : "Done! VLC installed.";
        }
        catch (OperationCanceledException) { message = "VLC setup was canceled."; failed = true; }
        catch (Exception ex) { message = ex.Message; failed = true; }
        finally
        {
            // Cleared in finally on every outcome, before FinishExitIfReady runs.
            playerBusy = false;
            if (!exiting) RefreshVlcSettings(message, failed);
            FinishExitIfReady();
        }
    }
}
