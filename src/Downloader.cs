/*
 * Runs indexed work on a reusable pool of long-running worker tasks, and re-runs archive
 * extraction from a saved job folder. SegmentWorkers.ForEach gives out indexes through one shared
 * counter, so each worker takes the next unclaimed item; the first exception stops new claims and
 * is rethrown to the caller. ExtractionRetry.Run holds open handles on the job folder's ancestors
 * and sources. When an expected fingerprint is given, it checks them against a RetryReceipt. It
 * then verifies PAR2 data, extracts into a scratch folder, finalizes and publishes the output, and
 * removes only sources the receipt hashed. RetryReceipt writes source names, kinds and SHA-256
 * digests to an XML file, and later reloads and re-checks them.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Xml.Linq;
using System.Threading;
using System.Xml;

namespace AlnoTec {
// A fixed pool of download workers, sized by the configured connections setting.
internal sealed class SegmentWorkers : IDisposable {
    /// <summary>
    /// Upper bound on concurrent workers; each ForEach call uses the smaller of this and the item
    /// count.
    /// </summary>
    private readonly int maximum;
    /// <summary>
    /// Each queued Action is one worker's share of a ForEach call; idle workers block here until
    /// Dispose calls CompleteAdding.
    /// </summary>
    private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
    /// <summary>
    /// Grows only: workers are started lazily by ForEach and reused by later calls until Dispose.
    /// </summary>
    private readonly List<Task> workers = new List<Task>();

    internal SegmentWorkers(int maximum) { this.maximum = maximum; }

    /// <summary>
    /// Maps each index to its segment so both overloads share the same scheduling.
    /// </summary>
    internal void ForEach(Segment[] segments, CancellationToken token, Action<Segment> process) {
        ForEach(segments.Length, token, i => process(segments[i]));
    }

    /// <summary>
    /// Blocks until every index is processed, cancellation is seen, or one item fails. Example:
    /// length 10 and maximum 4 give desired 4, so four copies of the loop body are queued and
    /// together claim indexes 0 to 9. A length or maximum of 0 or 1 takes the inline path.
    /// </summary>
    internal void ForEach(int length, CancellationToken token, Action<int> process) {
        int desired = Math.Min(length, maximum);
        if (desired <= 1) {
            // A single worker runs the loop inline, with no pool overhead.
            for (int i = 0; i < length; i++) {
                token.ThrowIfCancellationRequested();
                process(i);
            }
            return;
        }
        // Only the shortfall is started; a pool left larger by an earlier call keeps its extra
        // workers idle, since only desired copies are queued.
        while (workers.Count < desired) {
            workers.Add(Task.Factory.StartNew(WorkerLoop, CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default));
        }

        // Starts at -1 so the first Interlocked.Increment yields index 0.
        int next = -1;
        Exception failure = null;
        // Counts one signal per queued copy, given in finally, so Wait returns only after every
        // copy has exited, even when some threw.
        using (var done = new CountdownEvent(desired)) {
            Action submitted = () => {
                try {
                    // Once any failure is stored, no copy claims a new index; items already
                    // running still finish.
                    while (Volatile.Read(ref failure) == null) {
                        // An OperationCanceledException thrown here is caught below and stored
                        // like any other failure.
                        token.ThrowIfCancellationRequested();
                        int index = Interlocked.Increment(ref next);
                        if (index >= length) {
                            break;
                        }
                        process(index);
                    }
                } catch (Exception ex) {
                    // Keeps only the first exception; later ones are dropped.
                    Interlocked.CompareExchange(ref failure, ex, null);
                } finally {
                    done.Signal();
                }
            };
            for (int i = 0; i < desired; i++) {
                work.Add(submitted);
            }
            done.Wait();
        }
        // Cancellation is checked before the stored failure, so a cancelled run reports
        // cancellation even when a worker recorded an error.
        token.ThrowIfCancellationRequested();
        if (failure != null) {
            // Rethrows with the original stack trace preserved.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Runs queued items until the collection is marked complete and drained.
    /// </summary>
    private void WorkerLoop() {
        foreach (Action item in work.GetConsumingEnumerable()) {
            item();
        }
    }

    /// <summary>
    /// CompleteAdding lets each WorkerLoop finish what is queued and return; the collection is
    /// disposed only after all workers end.
    /// </summary>
    public void Dispose() {
        work.CompleteAdding();
        Task.WaitAll(workers.ToArray());
        work.Dispose();
    }
}
}

namespace AlnoTec {
    internal static class ExtractionRetry {
        /// <summary>
        /// Open the reparse point itself rather than its target, and allow directories to be
        /// opened.
        /// </summary>
        private const uint OpenReparsePoint = 0x00200000;
        private const uint BackupSemantics = 0x02000000;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string name, uint access,
            FileShare share, IntPtr security, FileMode disposition, uint flags, IntPtr template);

        /// <summary>
        /// Holds the path open with the given share mode, which limits what other opens can do to
        /// it while the handle lives. The Win32 error is read before the handle is disposed, and
        /// the message names only the file.
        /// </summary>
        private static SafeFileHandle Pin(string path, FileShare share) {
            var handle = CreateFileW(path, 1, share, IntPtr.Zero, FileMode.Open,
                OpenReparsePoint | BackupSemantics, IntPtr.Zero);
            if (!handle.IsInvalid) return handle;
            int error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new IOException("Could not open " + Path.GetFileName(path) + ". " +
                new Win32Exception(error).Message);
        }

        /// <summary>
        /// A non-empty expectedReceipt selects guarded mode, where inputs come from the receipt and
        /// must match its fingerprint and digests; otherwise every top-level file in the folder is
        /// a candidate.
        /// </summary>
        internal static DownloadResult Run(string outputDir, Action progress,
                                           CancellationToken token,
                                           string expectedReceipt = null) {
            token.ThrowIfCancellationRequested();
            // Only rooted, non-blank paths are accepted.
            if (string.IsNullOrWhiteSpace(outputDir) || !Path.IsPathRooted(outputDir))
                throw new IOException("The saved job folder is unavailable.");
            var folder = new DirectoryInfo(Path.GetFullPath(outputDir));
            // A volume root has no parent, and guarded output is published to the parent.
            if (folder.Parent == null)
                throw new IOException("The saved path must identify a job folder.");
            var pinned = new List<SafeFileHandle>();
            var sources = new List<SafeFileHandle>();
            string scratch = null;
            SafeFileHandle folderGuard = null;
            bool guarded = !string.IsNullOrEmpty(expectedReceipt);
            try {
                // The stack reverses the chain so pinning runs from the root down; for C:\jobs\a
                // it pins C:\, then C:\jobs, then C:\jobs\a, rejecting any link or non-directory
                // along the way.
                var ancestry = new Stack<DirectoryInfo>();
                for (DirectoryInfo item = folder; item != null; item = item.Parent)
                    ancestry.Push(item);
                while (ancestry.Count > 0) {
                    DirectoryInfo node = ancestry.Pop();
                    pinned.Add(Pin(node.FullName, FileShare.ReadWrite));
                    var attributes = File.GetAttributes(node.FullName);
                    if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) !=
                        FileAttributes.Directory)
                        throw new IOException("The saved job folder contains a redirected path. Use a regular folder for extraction.");
                }
                var candidates = new List<string>();
                string receiptPath = Path.Combine(folder.FullName, RetryReceipt.Name);
                // The receipt is pinned before loading, and its read-only sharing keeps it from
                // being rewritten while it is read.
                if (guarded) sources.Add(Pin(receiptPath, FileShare.Read));
                RetryReceipt receipt = guarded ? RetryReceipt.Load(folder.FullName)
                                               : new RetryReceipt();
                // Fingerprint is the digest of the receipt file as loaded; an empty or rejected
                // receipt has none, so it fails this check as well.
                if (guarded && receipt.Fingerprint != expectedReceipt)
                    throw new IOException("The saved job’s file list has changed. Its files remain available for manual recovery.");
                // Unguarded enumeration includes any receipt file in the folder, like every other
                // top-level file.
                var members = guarded ? receipt.Sources
                    : Directory.EnumerateFiles(folder.FullName, "*", SearchOption.TopDirectoryOnly);
                foreach (string path in members) {
                    token.ThrowIfCancellationRequested();
                    SafeFileHandle handle = Pin(path, FileShare.Read);
                    sources.Add(handle);
                    FileAttributes attributes = File.GetAttributes(path);
                    // Only plain files become candidates; in guarded mode any other kind aborts,
                    // while unguarded mode skips it.
                    if ((attributes & (FileAttributes.Directory | FileAttributes.Device |
                                       FileAttributes.ReparsePoint)) == 0) {
                        candidates.Add(path);
                    } else {
                        handle.Dispose();
                        if (guarded) throw new IOException("A saved input is no longer a regular file.");
                    }
                }
                // Rehashes saved payloads against the receipt before anything is extracted.
                if (guarded) receipt.VerifyPayloads(token);
                // The verification result also feeds the finalizer and decides which recovery
                // files RemoveUsed may delete.
                Par2Integrity.Verification verified = Par2Integrity.Verify(candidates, new string[0], token, null);
                if (guarded) {
                    // Extra RAR volumes are added after PAR2 verification, so they are not part of
                    // its input; non-regular ones are skipped quietly.
                    foreach (string path in ArchiveExtractor.SupplementalRarVolumes(
                        folder.FullName, receipt, token)) {
                        SafeFileHandle handle = Pin(path, FileShare.Read);
                        sources.Add(handle);
                        FileAttributes attributes = File.GetAttributes(path);
                        if ((attributes & (FileAttributes.Directory | FileAttributes.Device |
                                           FileAttributes.ReparsePoint)) == 0)
                            candidates.Add(path);
                        else
                            handle.Dispose();
                    }
                }
                // Scratch lives inside the pinned job folder under a random 12-hex-digit name and
                // is removed in finally whatever the outcome.
                scratch = Path.Combine(folder.FullName,
                    ".retry-" + Guid.NewGuid().ToString("N").Substring(0, 12));
                Directory.CreateDirectory(scratch);
                bool attempted = false;
                // attempted turns true only when the extractor reports progress, meaning at least
                // one archive was worked on.
                var result = ArchiveExtractor.Extract(candidates, scratch, () => {
                    attempted = true;
                    if (progress != null) progress();
                }, token, receipt.Aliases);
                // A guarded receipt with payloads already has finished files to publish even if no
                // archive is extracted.
                bool completedEntries = guarded && receipt.Payloads.Count > 0;
                // Nothing to extract and nothing finished is reported as needing attention, unless
                // the extractor already set its own message.
                if (!attempted && !completedEntries && !result.NeedsAttention) {
                    result.NeedsAttention = true;
                    result.Message = "No original archives were found in this job folder.";
                }
                result.OutputDirectory = folder.FullName;
                if (attempted || completedEntries) {
                    if (!result.NeedsAttention) {
                        string output = OutputFinalizer.Prepare(scratch, folder.Name,
                            guarded ? receipt.Payloads : new List<string>(), verified,
                            receipt.NameHints, result, token);
                        token.ThrowIfCancellationRequested();
                        // Source handles are released before publishing and cleanup, because their
                        // read-only sharing blocks the renames and deletes that follow; the
                        // ancestor pins stay held.
                        foreach (SafeFileHandle each in sources) each.Dispose();
                        sources.Clear();
                        result.OutputDirectory = guarded ? folder.Parent.FullName : folder.FullName;
                        result.PublishedFiles = OutputPublisher.Publish(output,
                            result.OutputDirectory, token);
                        result.Message = attempted ? "Extracted from the saved archives."
                                                   : "Finished files saved.";
                        // Cleanup failures keep the successful result and only extend its message.
                        try {
                            receipt.RemoveUsed(folder.FullName, result, verified, guarded);
                            // Holds the job folder with delete sharing so finally can try to
                            // remove it once it is empty.
                            if (guarded) folderGuard = Pin(folder.FullName,
                                FileShare.Read | FileShare.Write | FileShare.Delete);
                        }
                        catch (IOException) {
                            result.Message += " Some source files remain in the saved job folder.";
                        }
                        catch (UnauthorizedAccessException) {
                            result.Message += " Some source files remain in the saved job folder.";
                        }
                    }
                }
                // Carries the expected fingerprint back on results that need attention.
                if (result.NeedsAttention)
                    result.RetryDigest = expectedReceipt;
                return result;
            } finally {
                // Releases in reverse order of acquisition: scratch, sources, then ancestor pins
                // from deepest to root, and only then tries to remove the empty folder, ignoring
                // IO errors.
                if (scratch != null) OutputNames.RemoveScratch(scratch);
                foreach (SafeFileHandle each in sources) each.Dispose();
                for (int i = pinned.Count - 1; i >= 0; i--) pinned[i].Dispose();
                if (folderGuard != null) using (folderGuard)
                    try { OutputPublisher.RemoveEmptyDirectory(folder.FullName, folderGuard); }
                    catch (IOException) { }
            }
        }
    }

    internal sealed class RetryReceipt {
        /// <summary>
        /// File name of the receipt inside the job folder; Load rejects a receipt that lists
        /// itself.
        /// </summary>
        internal const string Name = ".signal-retry.xml";
        /// <summary>
        /// Full path to Base64 SHA-256; after Load it also holds the receipt file's own digest, so
        /// RemoveUsed can check it before deleting.
        /// </summary>
        private readonly Dictionary<string, string> hashes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Archive sources mapped to the archive name the extractor should use for them.
        /// </summary>
        internal readonly Dictionary<string, string> Aliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, string> NameHints =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> parity =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<string> Payloads = new List<string>();
        /// <summary>
        /// Digest of the receipt file set by Load; stays null when the receipt is missing, rejected
        /// or lists no files.
        /// </summary>
        internal string Fingerprint;

        /// <summary>
        /// Yields archives first, then recovery files, then payloads, and Run pins them in that
        /// order.
        /// </summary>
        internal IEnumerable<string> Sources {
            get { return Aliases.Keys.Concat(parity).Concat(Payloads); }
        }

        /// <summary>
        /// Streams 128 KiB blocks and checks cancellation between them; a 32-byte SHA-256 in Base64
        /// is 44 characters, which is the length Load requires.
        /// </summary>
        private static string Digest(string path, CancellationToken token) {
            using (var hash = SHA256.Create())
            using (var source = File.OpenRead(path)) {
                byte[] buffer = new byte[1 << 17];
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) != 0) {
                    token.ThrowIfCancellationRequested();
                    hash.TransformBlock(buffer, 0, read, buffer, 0);
                }
                hash.TransformFinalBlock(buffer, 0, 0);
                return Convert.ToBase64String(hash.Hash);
            }
        }

        /// <summary>
        /// Writes the receipt only once: it returns null if one exists or no sources are given, and
        /// otherwise returns the digest of the file just written. A source is recovery when
        /// verification used it, archive when its alias looks like an archive name, and payload
        /// otherwise; the alias defaults to the file name.
        /// </summary>
        internal static string Record(string root, IList<string> sources,
                                      IDictionary<string, string> aliases,
                                      Par2Integrity.Verification verification,
                                      CancellationToken token,
                                      IDictionary<string, string> nameHints = null) {
            string path = Path.Combine(root, Name);
            if (File.Exists(path)) return null;
            var document = new XElement("AlnoTecRetry", new XAttribute("version", 2));
            foreach (string source in sources) {
                string alias;
                if (!aliases.TryGetValue(source, out alias))
                    alias = Path.GetFileName(source);
                bool recovery = verification.RecoveryFiles.Contains(source);
                string fileName = Path.GetFileName(source), kind = recovery ? "recovery"
                    : (OutputFinalizer.IsArchiveName(alias) ? "archive" : "payload");
                XElement fileRecord = new XElement("file",
                    new XAttribute("name", fileName),
                    new XAttribute("alias", alias),
                    new XAttribute("kind", kind),
                    new XAttribute("sha256", Digest(source, token)));
                string hint;
                // A hint is stored only for payloads, only if valid, and only when it differs from
                // the file name ignoring case.
                if (kind == "payload" && nameHints != null &&
                    nameHints.TryGetValue(source, out hint) && OutputNames.Valid(hint) &&
                    !string.Equals(fileName, hint, StringComparison.OrdinalIgnoreCase))
                    fileRecord.SetAttributeValue("hint", hint);
                document.Add(fileRecord);
            }
            if (!document.HasElements) return null;
            // Saving to a temporary name and then moving means the receipt appears only when
            // complete; File.Move throws if a receipt appeared meanwhile, and finally removes any
            // leftover temporary file.
            string replacement = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
            try {
                document.Save(replacement);
                File.Move(replacement, path);
            } finally { if (File.Exists(replacement)) File.Delete(replacement); }
            return Digest(path, token);
        }

        /// <summary>
        /// Any bad content yields an empty receipt instead of an exception, and XML parse errors do
        /// the same; file system errors still propagate.
        /// </summary>
        internal static RetryReceipt Load(string root) {
            var result = new RetryReceipt();
            string path = Path.Combine(root, Name);
            if (!File.Exists(path) || (File.GetAttributes(path) &
                                       FileAttributes.ReparsePoint) != 0)
                return result;
            try {
                XElement document;
                // DTDs are prohibited, external resolution is disabled and the document size is
                // capped.
                using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings {
                    DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                    MaxCharactersInDocument = 4096000 })) document = XElement.Load(reader);
                // Payload records are recognized only in version 2; a version 1 payload falls
                // through to the archive-name check and rejects the receipt.
                if (document.Name != "AlnoTecRetry" ||
                    ((string)document.Attribute("version") != "1" &&
                     (string)document.Attribute("version") != "2")) return result;
                string documentVersion = (string)document.Attribute("version");
                foreach (var record in document.Elements("file")) {
                    string fileName = (string)record.Attribute("name");
                    string alias = (string)record.Attribute("alias");
                    string hash = (string)record.Attribute("sha256");
                    // One invalid record discards the whole receipt.
                    if (!OutputNames.Valid(fileName) || !OutputNames.Valid(alias) ||
                        hash == null || hash.Length != 44 ||
                        fileName.Equals(Name, StringComparison.OrdinalIgnoreCase))
                        return new RetryReceipt();
                    string source = Path.Combine(root, fileName);
                    // A file listed twice discards the receipt.
                    if (result.hashes.ContainsKey(source)) return new RetryReceipt();
                    result.hashes.Add(source, hash);
                    if ((string)record.Attribute("kind") == "recovery") result.parity.Add(source);
                    else if (documentVersion == "2" &&
                             (string)record.Attribute("kind") == "payload") {
                        result.Payloads.Add(source);
                        string payloadHint = (string)record.Attribute("hint");
                        if (payloadHint != null) {
                            if (!OutputNames.Valid(payloadHint)) return new RetryReceipt();
                            result.NameHints.Add(source, payloadHint);
                        }
                    } else if (OutputFinalizer.IsArchiveName(alias)) result.Aliases.Add(source, alias);
                    else return new RetryReceipt();
                }
                if (result.hashes.Count > 0)
                    result.hashes[path] = result.Fingerprint =
                        Digest(path, CancellationToken.None);
            } catch (XmlException) { return new RetryReceipt(); }
            return result;
        }

        /// <summary>
        /// Throws on the first payload whose content no longer matches its recorded digest.
        /// </summary>
        internal void VerifyPayloads(CancellationToken token) {
            foreach (string source in Payloads) {
                if (Digest(source, token) != hashes[source])
                    throw new IOException("A saved payload has changed. Its files remain in the job folder.");
            }
        }

        /// <summary>
        /// publishedPayloads is true only in guarded mode, so payloads are removed only after they
        /// were published from a receipt.
        /// </summary>
        internal void RemoveUsed(string root, DownloadResult result,
                                 Par2Integrity.Verification verified,
                                 bool publishedPayloads) {
            if (hashes.Count == 0) return;
            // Remove only members that this receipt has hashed: consumed
            // archives, recovery files the verification used, published
            // payloads, and the receipt itself. Other PAR2 packets are retained.
            var removable = new HashSet<string>(result.ConsumedArchives.Where(
                path => hashes.ContainsKey(path)).Concat(parity.Where(p =>
                verified.RecoveryFiles.Contains(p))), StringComparer.OrdinalIgnoreCase);
            if (publishedPayloads) removable.UnionWith(Payloads);
            removable.Add(Path.Combine(root, Name));
            foreach (string path in removable) {
                // Missing files and links are skipped rather than followed.
                if (!File.Exists(path) || (File.GetAttributes(path) &
                                           FileAttributes.ReparsePoint) != 0) continue;
                // The file is first renamed to a random name, then hashed under that name, and
                // deleted only if it still matches its recorded digest. Otherwise finally moves it
                // back under a name chosen by OutputFinalizer.Available for its original name, so
                // changed evidence is kept.
                string retained = Path.Combine(root, ".retained-" + Guid.NewGuid().ToString("N"));
                File.Move(path, retained);
                bool verifiedEvidence = false;
                try {
                    if ((File.GetAttributes(retained) & FileAttributes.ReparsePoint) == 0 &&
                        Digest(retained, CancellationToken.None) == hashes[path]) {
                        verifiedEvidence = true;
                        File.Delete(retained);
                    }
                } finally {
                    if (!verifiedEvidence && File.Exists(retained))
                        File.Move(retained, OutputFinalizer.Available(
                            root, Path.GetFileName(path)));
                }
            }
        }
    }
}
