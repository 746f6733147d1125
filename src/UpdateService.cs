/*
 * Checks a signed update manifest fetched over HTTPS, downloads the matching installer into a
 * per-checksum cache folder, and starts it with details of the running process. CheckAsync reads
 * the feed address and certificate from embedded resources and returns a newer verified release or
 * null. DownloadAsync fetches that release's installer, checks its length and SHA-256, and moves
 * it into place. LaunchInstaller then checks the same file again, writes an attempt marker, and
 * starts it. Every request goes through Get or GetInstaller, and every body goes through the
 * size-bounded Copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoTec
{
    /// <summary>
    /// Every public entry point uses the shared client and the cache under the current install
    /// profile, while the internal overloads take these as arguments.
    /// </summary>
    internal static class UpdateService
    {
        /// <summary>
        /// The manifest body is capped at 32 KiB, both from its declared length and from the bytes
        /// actually read.
        /// </summary>
        private const int ManifestLimit = 32 * 1024;
        private static readonly Assembly App = typeof(UpdateService).Assembly;
        /// <summary>
        /// Automatic redirects are off so that Get follows them itself and re-checks HTTPS on each
        /// hop. The timeout is infinite because each operation sets its own deadline through a
        /// linked token.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false, UseCookies = false, MaxResponseHeadersLength = 32,
            CheckCertificateRevocationList = true
        }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        public static bool IsConfigured => App.GetManifestResourceNames().Contains("AlnoTec.UpdateCertificate");
        /// <summary>
        /// Only three version parts are kept, so a build that differs only in revision is not
        /// treated as newer or older.
        /// </summary>
        public static Version CurrentVersion => new Version(App.GetName().Version.ToString(3));
        internal static bool IsInstalledCopy => InstallProfile.DefaultInstallLocation;
        private static string Cache => Path.Combine(InstallProfile.Current, "Updates");

        internal static bool Https(string value, out Uri uri)
        {
            uri = null;
            // The value must be at most 4096 characters with no whitespace, control characters or
            // backslashes. It must parse as an absolute https address with a host, no user info
            // and no fragment, and uri is left null on any failure.
            return !string.IsNullOrWhiteSpace(value) && value.Length <= 4096 &&
                !value.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) && !value.Contains("\\") &&
                Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps &&
                uri.Host.Length > 0 && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0;
        }
        private static byte[] Resource(string name)
        {
            using (var stream = App.GetManifestResourceStream(name))
            using (var buffer = new MemoryStream())
            {
                // A missing resource means the build carries no update configuration, and both
                // CheckAsync and the certificate lookup rely on this exception.
                if (stream == null) throw new InvalidOperationException("No update website is configured for this build.");
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
        public static Task<UpdateRelease> CheckAsync(CancellationToken token)
        {
            // The feed address is stored as UTF-8 text and must pass the same HTTPS rules as every
            // redirect target.
            if (!Https(Encoding.UTF8.GetString(Resource("AlnoTec.UpdateFeed")), out var feed))
                throw new InvalidDataException("Invalid configured update website.");
            return CheckAsync(Client, feed, Resource("AlnoTec.UpdateCertificate"), CurrentVersion, token);
        }
        internal static async Task<UpdateRelease> CheckAsync(HttpClient client, Uri feed, byte[] certificate, Version current, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using (var request = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The 30-second limit applies to the request, redirects, body read and
                // verification together.
                request.CancelAfter(TimeSpan.FromSeconds(30));
                try
                {
                    using (var response = await Get(client, feed, request.Token).ConfigureAwait(false))
                    using (var buffer = new MemoryStream())
                    {
                        await Copy(response, buffer, ManifestLimit, null, request.Token).ConfigureAwait(false);
                        var release = UpdateRelease.Verify(buffer.ToArray(), certificate);
                        // A verified release that is equal or older yields null, which callers
                        // read as no update.
                        return release.Version > current ? release : null;
                    }
                }
                catch (OperationCanceledException)
                {
                    // If the caller's own token fired, its cancellation is rethrown unchanged.
                    // Otherwise the linked 30-second timer caused it, and it is reported as an
                    // IOException.
                    token.ThrowIfCancellationRequested();
                    throw new IOException("The update website did not respond in time.");
                }
            }
        }
        private static async Task<HttpResponseMessage> Get(HttpClient client, Uri uri, CancellationToken token)
        {
            // Redirect values 0 to 4 allow five requests, so at most four redirects are followed.
            // A redirect on the fifth response ends the loop with the too-many-redirects error.
            for (int redirect = 0; redirect <= 4; redirect++)
            {
                if (!Https(uri.AbsoluteUri, out var secure)) throw new InvalidDataException("An update address did not use HTTPS.");
                var response = await client.GetAsync(secure, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                int status = (int)response.StatusCode;
                // On success the response is returned undisposed, and the caller owns it.
                if (status == 200) return response;
                using (response)
                {
                    if ((status == 301 || status == 302 || status == 303 || status == 307 || status == 308) && response.Headers.Location != null)
                    {
                        // A relative Location is resolved against the current address, and the
                        // next pass rejects it if the result is not HTTPS.
                        uri = new Uri(secure, response.Headers.Location);
                        continue;
                    }
                    throw new IOException("The update website returned HTTP " + status + ".");
                }
            }
            throw new IOException("The update website redirected too many times.");
        }
        private static async Task<long> Copy(HttpResponseMessage response, Stream destination, long limit, IProgress<int> progress, CancellationToken token)
        {
            // A declared Content-Length over the limit fails before any body is read. A missing
            // length skips this check and relies on the running total below.
            if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("An update response exceeded its size limit.");
            using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (token.Register(source.Dispose))
            {
                var buffer = new byte[64 * 1024];
                int reported = -1, read;
                long total = 0;
                try
                {
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        if (total > limit) throw new InvalidDataException("An update response exceeded its size limit.");
                        await destination.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                        // Progress is a share of the limit, which equals the expected installer
                        // length. For example, 5,000 of 10,000 bytes gives 50, and it is reported
                        // only when the whole percent changes.
                        int percent = (int)(total * 100 / limit);
                        if (progress != null && percent != reported) { progress.Report(percent); reported = percent; }
                    }
                }
                catch { token.ThrowIfCancellationRequested(); throw; }
                token.ThrowIfCancellationRequested();
                return total;
            }
        }
        internal static async Task<HttpResponseMessage> GetInstaller(HttpClient client, Uri uri, Version version, string licenceKey, CancellationToken token)
        {
            var official = "https://updates.example/pro-update.php?version=" + version.ToString(3);
            // The licence header is sent only for a Pro edition whose installer address exactly
            // matches this release-specific address. Every other address takes the plain
            // redirect-following path.
            if (Edition.IsPro && string.Equals(uri.OriginalString, official, StringComparison.Ordinal))
            {
                if (string.IsNullOrEmpty(licenceKey)) throw new InvalidOperationException("An active Pro licence is required to download this update.");
                using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    request.Headers.Add("X-AlnoTec-Licence", licenceKey);
                    var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                    if (response.StatusCode == System.Net.HttpStatusCode.OK) return response;
                    using (response)
                    {
                        // A 401 or 403 is turned into a subscription message. Other non-200 codes
                        // report the numeric status.
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                            throw new IOException("The update website could not verify your Pro subscription.");
                        throw new IOException("The Pro update download returned HTTP " + (int)response.StatusCode + ".");
                    }
                }
            }
            return await Get(client, uri, token).ConfigureAwait(false);
        }
        public static Task<string> DownloadAsync(UpdateRelease release, IProgress<int> progress, CancellationToken token)
        { return DownloadAsync(Client, release, Cache, progress, token); }
        public static Task<string> DownloadAsync(UpdateRelease release, IProgress<int> progress, CancellationToken token, string licenceKey)
        { return DownloadAsync(Client, release, Cache, progress, token, licenceKey); }
        internal static async Task<string> DownloadAsync(HttpClient client, UpdateRelease release, string cache, IProgress<int> progress, CancellationToken token, string licenceKey = null)
        {
            token.ThrowIfCancellationRequested();
            // Each release gets its own folder named after its checksum, so installers from
            // different releases never share a path.
            string directory = Path.Combine(cache, release.Sha256);
            Directory.CreateDirectory(directory);
            string final = Path.Combine(directory, "AlnoTec-Setup.exe");
            if (File.Exists(final))
            {
                // A cached installer that still matches is reused without downloading. A mismatch
                // deletes it and falls through to a fresh download.
                try { using (var existing = File.OpenRead(final)) VerifyFile(existing, release); return final; }
                catch (InvalidDataException) { File.Delete(final); }
            }
            // A random temp name opened with CreateNew keeps concurrent downloads into the same
            // folder from writing one file.
            string temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".partial");
            using (var request = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The 10-minute limit covers the whole installer download and check.
                request.CancelAfter(TimeSpan.FromMinutes(10));
                try
                {
                    using (var response = await GetInstaller(client, release.Installer, release.Version, licenceKey, request.Token).ConfigureAwait(false))
                    using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    {
                        long total = await Copy(response, file, release.Length, progress, request.Token).ConfigureAwait(false);
                        // Copy already rejects anything longer than the expected length, so this
                        // catches a body that ended early.
                        if (total != release.Length) throw new InvalidDataException("The update installer download is incomplete.");
                        // The hash is checked while the temp file is still open with no sharing,
                        // before it can be moved into place.
                        VerifyFile(file, release);
                    }
                    request.Token.ThrowIfCancellationRequested();
                    // Move throws if the final file already exists.
                    try { File.Move(temp, final); }
                    catch (IOException)
                    {
                        // Another instance may have completed the same signed installer between our check and rename.
                        if (!File.Exists(final)) throw;
                        using (var existing = File.OpenRead(final)) VerifyFile(existing, release);
                    }
                    return final;
                }
                catch (OperationCanceledException)
                {
                    // Caller cancellation propagates as is, while the linked 10-minute timer
                    // becomes an IOException.
                    token.ThrowIfCancellationRequested();
                    throw new IOException("The update download timed out.");
                }
                finally { File.Delete(temp); }
            }
        }
        private static void VerifyFile(Stream file, UpdateRelease release)
        {
            // The stream may sit at its end after writing, so hashing starts from the beginning.
            file.Position = 0;
            using (var sha = SHA256.Create())
            {
                // The length is compared first. The hash is formatted as uppercase hex without
                // dashes and compared to the release checksum ignoring case.
                if (file.Length != release.Length ||
                    !string.Equals(BitConverter.ToString(sha.ComputeHash(file)).Replace("-", ""), release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The installer does not match the publisher's signed checksum.");
            }
        }
        internal static string AttemptPath(string cache, UpdateRelease release, Version running)
        {
            // The marker name includes the running version, so each version that attempts the same
            // release gets its own marker.
            return Path.Combine(cache, release.Sha256, "attempt-from-" + running.ToString(3) + ".txt");
        }
        internal static bool PreviouslyAttempted(UpdateRelease release)
        {
            return File.Exists(AttemptPath(Cache, release, CurrentVersion));
        }
        internal static void VerifySetupIdentity(string path, Version version)
        {
            var identity = AssemblyName.GetAssemblyName(path);
            // The setup file's assembly name must equal the installer file name without its
            // extension, and its version must match the release on three parts.
            if (identity.Name != Path.GetFileNameWithoutExtension("AlnoTec-Setup.exe") ||
                identity.Version.ToString(3) != version.ToString(3))
                throw new InvalidDataException("The verified setup edition or version differs from the published release.");
        }
        public static void LaunchInstaller(UpdateRelease release, string installerPath, bool downloadsActive)
        {
            if (downloadsActive) throw new InvalidOperationException("Wait for active downloads and extraction to finish before updating.");
            // The release must be strictly newer than the running version, and update
            // configuration must be present.
            if (!IsConfigured || release.Version <= CurrentVersion) throw new InvalidOperationException("A newer verified update is required.");
            string expected = Path.Combine(Cache, release.Sha256, "AlnoTec-Setup.exe");
            // The given path is normalised and must name exactly the cached installer for this
            // release's checksum, ignoring case.
            if (!string.Equals(expected, Path.GetFullPath(installerPath), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Unrecognized update installer location.");
            // The installer stays open for reading only, with no writers allowed, through
            // verification and process start, so the checked bytes cannot change before launch.
            using (var installer = new FileStream(expected, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var current = Process.GetCurrentProcess())
            {
                VerifyFile(installer, release);
                VerifySetupIdentity(expected, release.Version);
                string attemptPath = AttemptPath(Cache, release, CurrentVersion);
                // The marker is written before launch so PreviouslyAttempted reports true even if
                // the update never completes.
                File.WriteAllText(attemptPath, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), new UTF8Encoding(false));
                // The installer receives this process's id and its UTC start time in ticks.
                // Together they tell this process apart from a later one that reuses the same id.
                string args = string.Format(CultureInfo.InvariantCulture, "--apply-update {0} {1}", current.Id, current.StartTime.ToUniversalTime().Ticks);
                // Starting in the system directory keeps the installer's working directory off the
                // cache and install folders.
                var info = new ProcessStartInfo(expected, args) { UseShellExecute = false, WorkingDirectory = Environment.SystemDirectory };
                using (Process.Start(info)) { }
            }
        }
    }
}
