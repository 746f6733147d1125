/*
 * Hands an update over from the installer side to the newly started application. RestartVerified
 * checks the installed executable's version and SHA-256, creates a per-user named event keyed by a
 * random nonce, starts the program with that nonce in ALNOTEC_UPDATE_READY and waits until the
 * event is set, the process exits or 60 seconds pass. On the application side,
 * BlocksOrdinaryLaunch reports whether a start should wait while another process owns the scope's
 * -updating mutex, unless the start carries a nonce whose event exists. WindowReady sets that
 * event and, when a release receipt matches the running executable's hash, saves and opens the
 * release notes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace AlnoTec
{
    // Bridges the installer's exact content check with the application receiving it.
    internal static class UpdateHandoff
    {
        internal const string ReadyVariable = "ALNOTEC_UPDATE_READY";
        /// <summary>
        /// Local\ keeps the event within the session, and the account's SID makes names differ
        /// between users.
        /// </summary>
        internal static string EventName(string nonce) =>
            @"Local\AlnoTec-update-ready-" + WindowsIdentity.GetCurrent().User.Value + "-" + nonce;
        /// <summary>
        /// Returns false when no -updating mutex exists or it can be taken at once; an abandoned
        /// mutex counts as taken, since ownership passes to the waiter. Otherwise it returns true
        /// unless the ready variable holds an N-format nonce whose event can be opened.
        /// </summary>
        internal static bool BlocksOrdinaryLaunch(string scope)
        {
            Mutex guard;
            if (!Mutex.TryOpenExisting(scope + "-updating", out guard)) return false;
            try
            {
                bool mine;
                try { mine = guard.WaitOne(0); }
                catch (AbandonedMutexException) { mine = true; }
                if (mine) { guard.ReleaseMutex(); return false; }
                Guid nonce;
                EventWaitHandle ready;
                if (Guid.TryParseExact(Environment.GetEnvironmentVariable(ReadyVariable), "N", out nonce)
                    && EventWaitHandle.TryOpenExisting(EventName(nonce.ToString("N")), out ready))
                {
                    ready.Dispose();
                    return false;
                }
                return true;
            }
            finally { guard.Dispose(); }
        }
        /// <summary>
        /// Produces 64 lowercase hex digits, the form compared against receipts and expected
        /// digests.
        /// </summary>
        internal static string Hash(Stream file)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Rejects missing, empty or over-32768-byte resources; the decoder throws on invalid
        /// UTF-8, and a byte order mark, if present, sets the encoding.
        /// </summary>
        internal static string Resource(Assembly assembly, string name)
        {
            using (Stream data = assembly.GetManifestResourceStream(name))
            {
                if (data == null || data.Length < 1 || data.Length > 32768L) throw new InvalidDataException("The release information is missing or too large.");
                using (StreamReader reader = new StreamReader(data, new UTF8Encoding(false, true), true)) return reader.ReadToEnd();
            }
        }
        internal static string FormatReleaseNotes(string heading, string notes)
        {
            // Line endings are unified and a duplicate first heading line is dropped. For example,
            // for heading "AlnoTec 1.2.3", the notes "AlnoTec 1.2.3\n\n- Fix" become the
            // heading, a blank line, then "- Fix".
            string body = notes.Trim().Replace("\r\n", "\n").Replace('\r', '\n');
            using (StringReader source = new StringReader(body))
            {
                string first = source.ReadLine();
                if (first != null && first.TrimEnd() == heading) body = source.ReadToEnd().TrimStart('\n');
            }
            string newline = Environment.NewLine;
            // When nothing is left after the heading, the result is the heading and one newline.
            return heading + newline + (body.Length == 0 ? "" : newline + body.Replace("\n", newline) + newline);
        }
        internal static void WindowReady(Assembly app, string cache, Func<string> takeReleaseReceipt,
            Action<string> openNotes)
        {
            string nonce = Environment.GetEnvironmentVariable(ReadyVariable);
            // The variable is cleared first, so processes started later from here do not inherit
            // the nonce.
            Environment.SetEnvironmentVariable(ReadyVariable, null);
            Guid id;
            EventWaitHandle handoff;
            if (Guid.TryParseExact(nonce, "N", out id) && EventWaitHandle.TryOpenExisting(EventName(id.ToString("N")), out handoff))
                using (handoff) handoff.Set();

            Version version = app.GetName().Version;
            string verified = takeReleaseReceipt();
            // Notes are shown only when the receipt is a 64-character digest equal to the running
            // executable's hash; otherwise the method returns quietly after the handoff.
            if (verified == null || verified.Length != 64) return;
            using (FileStream executable = File.OpenRead(app.Location))
                if (!string.Equals(Hash(executable), verified, StringComparison.Ordinal)) return;
            if (Array.IndexOf(app.GetManifestResourceNames(), "AlnoTec.ReleaseNotes") < 0) return;
            string heading = "AlnoTec " + version.ToString(3);
            string notes = FormatReleaseNotes(heading, Resource(app, "AlnoTec.ReleaseNotes"));
            Directory.CreateDirectory(cache);
            string file = Path.Combine(cache, "AlnoTec-" + version.ToString(3) + "-changes.txt");
            File.WriteAllText(file, notes, new UTF8Encoding(true));
            try { openNotes(file); }
            catch (Exception error) { throw new IOException("The release notes are saved at " + file + ". " + error.Message, error); }
        }
        /// <summary>
        /// The event exists before the process starts so the child can open it, and the executable
        /// stays open with read-only sharing while its version and hash are checked and it is
        /// launched.
        /// </summary>
        internal static void RestartVerified(string appPath, Version expected, string digest)
        {
            string nonce = Guid.NewGuid().ToString("N");
            using (EventWaitHandle ready = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(nonce)))
            using (FileStream app = new FileStream(appPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (AssemblyName.GetAssemblyName(appPath).Version != expected
                    || !string.Equals(Hash(app), digest, StringComparison.Ordinal))
                    throw new InvalidDataException("The installed AlnoTec executable does not match this release.");
                ProcessStartInfo start = new ProcessStartInfo(appPath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(appPath) };
                start.EnvironmentVariables[ReadyVariable] = nonce;
                using (Process updated = Process.Start(start))
                {
                    Stopwatch wait = Stopwatch.StartNew();
                    // Polls every 150 ms so an early exit or the 60-second limit is noticed; the
                    // manual-reset event stays set, so a signal between polls is not missed.
                    while (!ready.WaitOne(150))
                    {
                        if (updated.HasExited) throw new IOException("The updated AlnoTec process exited before opening its window.");
                        if (wait.Elapsed > TimeSpan.FromSeconds(60)) throw new IOException("AlnoTec was updated, but its window did not confirm startup. Open it from Start.");
                    }
                }
            }
        }
    }
}
