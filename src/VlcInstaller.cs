/*
 * Downloads a fixed VLC MSI from a list of mirrors, checks its length and SHA-256 against
 * constants, and runs msiexec elevated to install or repair it. InstallAsync drives the sequence:
 * FetchPackage stages the file in a fresh temp folder, the checksum gate follows, and WaitForSetup
 * then polls three sources until Windows Installer reports an outcome. Those sources are the
 * process exit code, the MsiInstaller entries in the Application event log read by
 * ReadTransactionResult, and the MSI product state. IsInstalled and ContainsVlc detect an existing
 * VLC through MSI, packaged-app, file-system and registry checks, so an install can be skipped
 * when VLC is already present.
 */
#nullable enable
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace AlnoTec
{
    /// <summary>
    /// Stateless helper; all data it works from is the constants below and the arguments passed to
    /// its methods.
    /// </summary>
    internal static class VlcInstaller
    {
        /// <summary>
        /// Tried in order by InstallAsync; a later mirror is used only when an earlier one fails
        /// with an HTTP or I/O error.
        /// </summary>
        private static readonly string[] Mirrors =
        {
            "https://ftp.halifax.rwth-aachen.de/videolan/vlc/3.0.24/win64/vlc-3.0.24-win64.msi",
            "https://ftp.sh.cvut.cz/videolan/vlc/3.0.24/win64/vlc-3.0.24-win64.msi",
        };
        /// <summary>
        /// Uppercase hex with no separators, because InstallAsync compares it against BitConverter
        /// output with the dashes removed.
        /// </summary>
        internal const string PackageHash =
            "22172095CE4C2D5F5B600BB4C142D78105DB29A77FA59A931941876F3B20F6D0";
        /// <summary>
        /// Exact expected byte length of the installer, enforced from the Content-Length header,
        /// during streaming, at the end of the download and again before hashing.
        /// </summary>
        internal const long PackageBytes = 63389696L;
        /// <summary>
        /// Identifies this exact MSI release; CanRepair and the post-install registration check
        /// query only this code.
        /// </summary>
        internal const string ProductCode = "{585C109D-9729-4B98-A2B8-EACD8885D115}";
        /// <summary>
        /// Shared across related VLC releases, so IsInstalled can find other MSI versions through
        /// it.
        /// </summary>
        internal const string UpgradeCode = "{D2E0205B-0D3A-46E2-ADF7-0504FF48CF04}";
        internal const string ProductName = "VLC media player";
        internal const string ProductVersion = "3.0.24.0";
        internal const string Manufacturer = "VideoLAN";
        private const string Package = "3.0.24/win64/vlc-3.0.24-win64.msi";

        /// <summary>
        /// Windows Installer API; the returned INSTALLSTATE is compared in Registered.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiQueryProductStateW(string product);

        /// <summary>
        /// Returns zero while a related product exists at the given index, so callers loop until a
        /// non-zero result.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiEnumRelatedProductsW(
            string upgradeCode,
            uint reserved,
            uint index,
            StringBuilder product);

        /// <summary>
        /// Called with null buffers purely to learn whether any package of a family exists.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPackagesByPackageFamily(
            string familyName,
            ref uint count,
            IntPtr names,
            ref uint chars,
            IntPtr buffer);

        /// <summary>
        /// True only for INSTALLSTATE_DEFAULT (5), meaning the product is installed for this user
        /// or machine; absent, advertised or unknown states yield false.
        /// </summary>
        private static bool Registered(string product)
        {
            return MsiQueryProductStateW(product) == 5;
        }

        /// <summary>
        /// A repair reinstalls this exact MSI, so only this product code counts, not related
        /// versions or non-MSI installs.
        /// </summary>
        internal static bool CanRepair()
        {
            return Registered(ProductCode);
        }

        /// <summary>
        /// Checks run from the most specific to the loosest and return on the first hit; false
        /// means none of the MSI, packaged-app, file or registry checks found VLC.
        /// </summary>
        internal static bool IsInstalled()
        {
            if (Registered(ProductCode))
            {
                return true;
            }

            // A product code GUID in braces is 38 characters, plus room for the terminating null.
            var product = new StringBuilder(39);
            // The index advances until the API stops returning success, so every related product
            // code is checked for an installed state.
            for (uint index = 0;
                MsiEnumRelatedProductsW(UpgradeCode, 0, index, product) == 0;
                index++)
            {
                if (Registered(product.ToString()))
                {
                    return true;
                }
            }

            // With zero-length buffers the call reports ERROR_INSUFFICIENT_BUFFER (122) and sets
            // count when the family has packages.
            uint count = 0;
            uint chars = 0;
            var result = GetPackagesByPackageFamily(
                "VideoLAN.VLC_paz6r1rewnh0a",
                ref count,
                IntPtr.Zero,
                ref chars,
                IntPtr.Zero);
            // Any other result, such as success with a zero count, is treated as no packaged VLC.
            if (result == 122 && count > 0)
            {
                return true;
            }

            // Checks the default per-machine locations under both Program Files roots; an empty
            // folder path is skipped so Path.Combine does not build a relative path.
            foreach (Environment.SpecialFolder folder in
                new[] { Environment.SpecialFolder.ProgramFiles,
                    Environment.SpecialFolder.ProgramFilesX86 })
            {
                var path = Environment.GetFolderPath(folder);
                if (path.Length > 0 &&
                    File.Exists(Path.Combine(path, Manufacturer, "VLC", "vlc.exe")))
                {
                    return true;
                }
            }

            // Per-user installs live under LocalApplicationData\Programs.
            var localVlc = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            if (localVlc.Length > 0 &&
                File.Exists(Path.Combine(localVlc, "Programs", Manufacturer,
                    "VLC", "vlc.exe")))
            {
                return true;
            }

            // Four combinations are read, both hives in both 64- and 32-bit views, because a
            // 32-bit or per-user VLC registers under a different view or hive.
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(hive, view))
                    using (var vlc = root.OpenSubKey(@"SOFTWARE\VideoLAN\VLC"))
                    using (var app = root.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\vlc.exe"))
                    {
                        // A registry value counts only when ContainsVlc confirms the file exists,
                        // so stale keys left after an uninstall do not report VLC as installed.
                        if ((vlc != null &&
                                (ContainsVlc(vlc.GetValue("InstallDir") as string) ||
                                    ContainsVlc(vlc.GetValue(null) as string))) ||
                            (app != null && ContainsVlc(app.GetValue(null) as string)))
                        {
                            return true;
                        }
                    }
                }
                catch (Exception exception) when (
                    exception is System.Security.SecurityException ||
                    exception is UnauthorizedAccessException ||
                    exception is IOException)
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts either a folder or a direct path to vlc.exe and reports whether vlc.exe actually
        /// exists there.
        /// </summary>
        internal static bool ContainsVlc(string? location)
        {
            if (string.IsNullOrWhiteSpace(location))
            {
                return false;
            }

            // Registry values are often quoted, e.g. "\"C:\Program Files\VideoLAN\VLC\"" becomes
            // C:\Program Files\VideoLAN\VLC, which then gets vlc.exe appended.
            var candidate = location!.Trim().Trim('"');
            try
            {
                // Relative values are rejected so the check never resolves against the current
                // working directory.
                if (!Path.IsPathRooted(candidate))
                {
                    return false;
                }

                // Comparison ignores case, so a value ending in VLC.EXE is used as is rather than
                // having vlc.exe appended again.
                if (!string.Equals(
                    Path.GetFileName(candidate), "vlc.exe", StringComparison.OrdinalIgnoreCase))
                {
                    candidate = Path.Combine(candidate, "vlc.exe");
                }
                return File.Exists(candidate);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Example: path C:\T\VLC-x64.msi with repair false gives /i "C:\T\VLC-x64.msi" /qn
        /// /norestart; repair adds REINSTALL=ALL REINSTALLMODE=vamus to reinstall every feature and
        /// rewrite files and registry entries.
        /// </summary>
        internal static string InstallArguments(string path, bool repair)
        {
            return "/i \"" + path + "\" /qn /norestart" +
                (repair ? " REINSTALL=ALL REINSTALLMODE=vamus" : "");
        }

        /// <summary>
        /// Returns the installer status for this package's transaction, or null while the log does
        /// not yet show a complete matching transaction.
        /// </summary>
        internal static int? ReadTransactionResult(
            string packagePath,
            int clientId,
            DateTime sinceUtc,
            bool repair,
            string productName,
            string productVersion,
            string manufacturer)
        {
            // Millisecond UTC ISO form, which the event log XPath compares against each event's
            // SystemTime.
            var since = sinceUtc.ToUniversalTime()
                .ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            // 1040 and 1042 mark the start and end of an MSI transaction; 1033 and 1035 report the
            // result of an install or a reconfiguration.
            var query =
                "*[System[Provider[@Name='MsiInstaller'] and " +
                "(EventID=1040 or EventID=1042 or EventID=1033 or EventID=1035) and " +
                "TimeCreated[@SystemTime >= '" + since + "']]]";
            try
            {
                // ReverseDirection reads newest first, so a transaction appears as end (1042),
                // then product result, then start (1040).
                var options = new EventLogQuery(
                    "Application", PathType.LogName, query)
                {
                    ReverseDirection = true,
                };
                using (var reader = new EventLogReader(options))
                {
                    // processId is the logging process found from the matching 1042; outcome is
                    // the status taken from the product event that follows it in reverse order.
                    int? processId = null;
                    int? outcome = null;
                    // Caps the scan at 256 events so a busy log cannot make one poll take long.
                    for (var scanned = 0; scanned < 256; scanned++)
                    {
                        using (var record = reader.ReadEvent())
                        {
                            if (record == null)
                            {
                                break;
                            }
                            // Once the transaction end is found, events from other processes are
                            // ignored, since unrelated installs may interleave.
                            if (processId.HasValue && record.ProcessId != processId)
                            {
                                continue;
                            }
                            // Before the end marker is found, only 1042 events can anchor a
                            // transaction; anything newer is skipped.
                            if (!processId.HasValue && record.Id != 1042)
                            {
                                continue;
                            }
                            var properties = record.Properties;
                            if (record.Id == 1040 || record.Id == 1042)
                            {
                                // A transaction is ours when the first property equals the staged
                                // MSI path and the second equals the msiexec process id passed as
                                // clientId.
                                var forThisPackage = properties.Count >= 2 &&
                                    string.Equals(
                                        properties[0].Value as string,
                                        packagePath,
                                        StringComparison.OrdinalIgnoreCase) &&
                                    Convert.ToString(
                                        properties[1].Value, CultureInfo.InvariantCulture) ==
                                        clientId.ToString(CultureInfo.InvariantCulture);
                                // A non-matching 1042 is skipped so older transactions can still
                                // be searched.
                                if (!processId.HasValue)
                                {
                                    if (forThisPackage)
                                    {
                                        processId = record.ProcessId;
                                    }
                                    continue;
                                }
                                // Reaching the start marker completes the sequence; a matching
                                // 1040 returns the captured outcome, which is still null if no
                                // product event was seen, while a second 1042 means the events do
                                // not pair up.
                                return record.Id == 1040 && forThisPackage ? outcome : null;
                            }
                            // An install logs 1033 and a repair logs 1035; the other kind, or a
                            // second product event, makes the sequence ambiguous and returns null.
                            var expected = repair ? 1035 : 1033;
                            // Name, version and manufacturer must match exactly with case so a
                            // result for another product is never taken as this install's result.
                            if (outcome.HasValue || record.Id != expected ||
                                properties.Count < 5 ||
                                !string.Equals(
                                    properties[0].Value as string,
                                    productName,
                                    StringComparison.Ordinal) ||
                                !string.Equals(
                                    properties[1].Value as string,
                                    productVersion,
                                    StringComparison.Ordinal) ||
                                !string.Equals(
                                    properties[4].Value as string,
                                    manufacturer,
                                    StringComparison.Ordinal))
                            {
                                return null;
                            }
                            int result;
                            // NumberStyles.None accepts only plain digits, so a signed or
                            // formatted value gives null instead of a wrong code.
                            if (!int.TryParse(
                                Convert.ToString(
                                    properties[3].Value, CultureInfo.InvariantCulture),
                                NumberStyles.None,
                                CultureInfo.InvariantCulture,
                                out result))
                            {
                                return null;
                            }
                            // The loop continues to find the matching 1040 before this value is
                            // returned.
                            outcome = result;
                        }
                    }
                }
            }
            catch (EventLogException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (System.Security.SecurityException)
            {
            }
            // Reading failures and an exhausted scan both mean no result yet, and WaitForSetup
            // keeps polling.
            return null;
        }

        /// <summary>
        /// Polls every 750 ms until success is confirmed, throwing for cancellation, installer
        /// failure, missing registration or the overall limit.
        /// </summary>
        internal static async Task WaitForSetup(
            Func<int?> exitCode,
            Func<int?> transactionCode,
            Func<bool> registered,
            TimeSpan limit,
            CancellationToken token)
        {
            var total = Stopwatch.StartNew();
            Stopwatch? postLimit = null;
            int? code = null;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // The first code obtained is kept for later iterations; the process exit code wins
                // over the log result when both are available.
                code = code ?? exitCode() ?? transactionCode();
                if (code.HasValue)
                {
                    // 1602 (user exit) and 1223 (cancelled) become OperationCanceledException
                    // rather than a failure.
                    if (code != 1602 && code != 1223)
                    {
                        // 0, 3010 and 1641 are the success codes, the latter two signalling that a
                        // restart is required or was started.
                        if (code != 0 && code != 3010 && code != 1641)
                        {
                            throw new IOException(
                                "Windows Installer returned code " + code + " for VLC.");
                        }
                        if (registered())
                        {
                            return;
                        }
                        // Registration is given 8 seconds from the first success code, because the
                        // product state can appear slightly after msiexec reports completion.
                        if (postLimit == null)
                        {
                            postLimit = Stopwatch.StartNew();
                        }
                        if (postLimit.Elapsed >= TimeSpan.FromSeconds(8))
                        {
                            throw new IOException(
                                "VLC setup finished, but Windows has not registered the installation.");
                        }
                    }
                    else
                    {
                        throw new OperationCanceledException("VLC setup was canceled.");
                    }
                }
                // Checked after the code handling so a confirmed result is acted on even on the
                // last poll.
                if (total.Elapsed >= limit)
                {
                    throw new TimeoutException(
                        "Windows Installer has not confirmed completion. Check VLC in Settings before starting setup again.");
                }
                // The delay observes the token, so cancellation ends the wait without the full 750
                // ms.
                await Task.Delay(750, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Progress goes from 0 to 99 during the download and reaches 100 only after the file is
        /// verified and before msiexec starts.
        /// </summary>
        internal static async Task InstallAsync(
            bool repair, IProgress<int> progress, CancellationToken token)
        {
            // A new GUID per call gives each run its own folder, so concurrent or earlier runs
            // never share a file.
            var directory = Path.Combine(
                Path.GetTempPath(),
                "AlnoTec-VLC-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "VLC-x64.msi");
            // Cleared when msiexec may still be using the staged MSI, so the finally block leaves
            // it in place.
            var removeStaged = true;
            try
            {
                // The linked source lets the 8-minute download limit and the caller's token cancel
                // the same operations while staying distinguishable.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                using (var handler = new HttpClientHandler
                {
                    AllowAutoRedirect = false,
                    UseCookies = false,
                    CheckCertificateRevocationList = true,
                })
                using (var client = new HttpClient(handler))
                {
                    // The limit covers all mirror attempts together, not each mirror separately.
                    timeout.CancelAfter(TimeSpan.FromMinutes(8));
                    Exception? failure = null;
                    foreach (var address in Mirrors)
                    {
                        try
                        {
                            await FetchPackage(
                                client, address, path, progress, timeout.Token)
                                .ConfigureAwait(false);
                            failure = null;
                            break;
                        }
                        catch (OperationCanceledException)
                        {
                            // A caller cancellation propagates as cancellation; otherwise the
                            // cancellation came from the timeout and is reported as an
                            // IOException.
                            token.ThrowIfCancellationRequested();
                            throw new IOException("The VLC download timed out.");
                        }
                        catch (ObjectDisposedException)
                        {
                            // FetchPackage disposes the response stream on cancellation, which can
                            // surface as ObjectDisposedException rather than
                            // OperationCanceledException.
                            token.ThrowIfCancellationRequested();
                            if (timeout.IsCancellationRequested)
                            {
                                throw new IOException("The VLC download timed out.");
                            }
                            throw;
                        }
                        catch (HttpRequestException exception)
                        {
                            // Recorded so the next mirror is tried; the last such error becomes
                            // the inner exception if every mirror fails.
                            failure = exception;
                        }
                        catch (IOException exception)
                        {
                            failure = exception;
                        }
                    }
                    // Checked again after the loop because cancellation can also be observed
                    // between attempts.
                    token.ThrowIfCancellationRequested();
                    if (timeout.IsCancellationRequested)
                    {
                        throw new IOException("The VLC download timed out.");
                    }
                    // Reset to null after a successful download, so a non-null value here means no
                    // mirror delivered the file.
                    if (failure != null)
                    {
                        throw new IOException(
                            "The VideoLAN mirrors could not supply the verified VLC installer.",
                            failure);
                    }
                }
                using (var package = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    using (var sha256 = SHA256.Create())
                    {
                        // The file is reopened from disk, so the bytes hashed are the ones msiexec
                        // will read; a wrong length fails before any hashing.
                        if (package.Length != PackageBytes ||
                            BitConverter.ToString(sha256.ComputeHash(package))
                                .Replace("-", "") != PackageHash)
                        {
                            throw new InvalidDataException(
                                "The VLC installer did not match VideoLAN’s published checksum.");
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    // State is checked again after the download because VLC may have been
                    // installed or removed in the meantime.
                    if (repair && !CanRepair())
                    {
                        throw new IOException(
                            "The VLC installation changed. Check its current options in Settings.");
                    }
                    // Another copy of VLC appeared during the download, so the install is skipped
                    // and the staged file is removed.
                    if (!repair && IsInstalled())
                    {
                        return;
                    }
                    // Completes the progress bar before the elevation prompt and the silent
                    // install, which report no progress of their own.
                    progress.Report(100);
                    // ShellExecute with the runas verb requests elevation; declining the prompt
                    // raises Win32Exception 1223, handled below.
                    var info = new ProcessStartInfo
                    {
                        FileName = Path.Combine(
                            Environment.SystemDirectory, "msiexec.exe"),
                        Arguments = InstallArguments(path, repair),
                        UseShellExecute = true,
                        Verb = "runas",
                        WorkingDirectory = Environment.SystemDirectory,
                    };
                    // Captured before launch so the event query only sees transactions that
                    // started after this point.
                    var started = DateTime.UtcNow;
                    using (var process = Process.Start(info))
                    {
                        Func<int?> exitCode = () =>
                        {
                            try
                            {
                                return process!.HasExited
                                    ? process.ExitCode
                                    : (int?)null;
                            }
                            catch (Win32Exception)
                            {
                                return null;
                            }
                        };
                        // Process.Start can return null with ShellExecute when no new process is
                        // created.
                        if (process == null)
                        {
                            throw new IOException(
                                "Windows did not return a VLC installer process.");
                        }
                        // Copied once so the log query uses the id that msiexec records as the
                        // transaction's client process.
                        var installerProcessId = process.Id;
                        try
                        {
                            await WaitForSetup(
                                exitCode,
                                () => ReadTransactionResult(
                                        path,
                                        installerProcessId,
                                        started,
                                        repair,
                                        ProductName,
                                        ProductVersion,
                                        Manufacturer),
                                () => Registered(ProductCode),
                                TimeSpan.FromMinutes(30),
                                token)
                                .ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            // Only caller cancellation keeps the file; a cancellation code from
                            // the installer means msiexec has finished, so cleanup proceeds.
                            if (token.IsCancellationRequested)
                            {
                                removeStaged = false;
                            }
                            throw;
                        }
                        catch (TimeoutException)
                        {
                            // On timeout msiexec may still be running from the staged MSI, so it
                            // is not deleted.
                            removeStaged = false;
                            throw;
                        }
                    }
                }
            }
            catch (Win32Exception exception)
            {
                // 1223 here means the user declined the elevation prompt.
                if (exception.NativeErrorCode == 1223)
                {
                    throw new OperationCanceledException(
                        "VLC setup was canceled.", exception);
                }
                throw;
            }
            finally
            {
                // Cleanup failures are swallowed so they never hide the exception or result of the
                // install itself.
                if (removeStaged)
                {
                    try
                    {
                        File.Delete(path);
                        Directory.Delete(directory);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Streams one mirror's response to the staged path, rejecting any size other than
        /// PackageBytes and reporting progress as a percentage.
        /// </summary>
        private static async Task FetchPackage(
            HttpClient client, string address, string path,
            IProgress<int> progress, CancellationToken token)
        {
            using (var response = await client.GetAsync(
                    address, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false))
            {
                // Redirects are disabled on the handler, so a redirecting mirror fails here too
                // and the next mirror is tried.
                response.EnsureSuccessStatusCode();
                // A declared length that differs fails before any data is written; a missing
                // Content-Length is allowed and checked while streaming.
                if (response.Content.Headers.ContentLength.HasValue &&
                    response.Content.Headers.ContentLength != PackageBytes)
                {
                    throw new IOException("Unexpected VLC installer size.");
                }
                // Disposing the stream on cancellation also unblocks a read that ignores the
                // token.
                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (token.Register(source.Dispose))
                using (var destination = new FileStream(
                    path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[65536];
                    var reported = -1;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token)
                        .ConfigureAwait(false)) > 0)
                    {
                        // Stops the moment the next chunk would exceed the expected size, so an
                        // oversized response never writes more than PackageBytes.
                        if (destination.Length + read > PackageBytes)
                        {
                            throw new IOException("Unexpected VLC installer size.");
                        }
                        await destination.WriteAsync(buffer, 0, read, token)
                            .ConfigureAwait(false);
                        // Scaled to 99 so 100 is left for after verification; at 31694848 bytes,
                        // half the package, this gives 49.
                        var percent = (int)(99L * destination.Length / PackageBytes);
                        if (percent != reported)
                        {
                            reported = percent;
                            progress.Report(percent);
                        }
                    }
                    // A response that ends early leaves a short file, which is rejected here so
                    // the next mirror can be tried.
                    if (destination.Length != PackageBytes)
                    {
                        throw new IOException("Incomplete VLC installer.");
                    }
                }
            }
        }
    }
}
