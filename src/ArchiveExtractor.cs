/*
 * Extracts downloaded ZIP, RAR and 7z archives into uniquely named folders under a root and
 * reports the outcome in a DownloadResult. Extract groups the input files into volume sets by
 * name, checks volume numbering and header signatures, and joins multi-volume RAR sets into one
 * temporary file using the lengths RarVolume.Validate returns. Unpack runs the Windows tar.exe to
 * re-emit that single file as a pax tar stream on standard output. ReadTar parses the stream,
 * checking checksums, paths, entry types and a disk-space budget before writing into a staging
 * folder that is then moved into place. SupplementalRarVolumes separately finds volumes in a
 * folder that belong to sets named by a receipt's aliases but were not recorded.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AlnoTec
{
    internal static class ArchiveExtractor
    {
        /// <summary>
        /// Numbered volumes such as "name.part3.rar"; group 1 is the base name and group 2 the
        /// volume number.
        /// </summary>
        static readonly Regex modernRar = new Regex(@"^(.*)\.part(\d+)\.rar$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Classic continuation volumes "name.rNN"; the first volume of such a set is the plain
        /// "name.rar".
        /// </summary>
        static readonly Regex oldRar = new Regex(@"^(.*)\.r(\d{2})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Strict UTF-8 with no BOM, so invalid bytes throw DecoderFallbackException instead of
        /// being replaced, and Extract turns that into a note.
        /// </summary>
        static readonly UTF8Encoding utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Maps a name to the key shared by its set and to its 1-based volume number: "a.part3.rar"
        /// gives "a.part#.rar" and 3 (-1 if the digits overflow int), and "a.r00" gives "a.rar" and
        /// 2 because the plain "a.rar" is volume 1. Any other name is its own key with number 1.
        /// </summary>
        static string GroupName(string filename, out int number, out bool modern)
        {
            number = 1; var m = modernRar.Match(filename); modern = m.Success;
            if (modern)
            {
                if (!int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out number)) number = -1;
                return m.Groups[1].Value + ".part#.rar";
            }
            m = oldRar.Match(filename);
            if (!m.Success) return filename;
            number = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) + 2;
            return m.Groups[1].Value + ".rar";
        }

        /// <summary>
        /// Returns null for names outside a RAR set or with an invalid number, otherwise the key
        /// prefixed by its naming scheme so numbered and classic volumes never share a set; a lone
        /// "x.rar" still yields "classic:x.rar" with part 1.
        /// </summary>
        static string RarSet(string filename, out int number) { bool modern; string group = GroupName(filename, out number, out modern); return number < 1 || !group.EndsWith(".rar", StringComparison.OrdinalIgnoreCase) ? null : (modern ? "numbered:" : "classic:") + group; }

        /// <summary>
        /// Being an iterator, nothing runs, not even the alias scan, until the result is
        /// enumerated; cancellation is then checked once per directory entry.
        /// </summary>
        internal static IEnumerable<string> SupplementalRarVolumes(string folder, RetryReceipt receipt, CancellationToken token)
        {
            var saved = new HashSet<string>(receipt.Sources, StringComparer.OrdinalIgnoreCase);
            var matched = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var alias in receipt.Aliases)
            {
                string set = RarSet(alias.Value, out int part);
                // A classic part-1 alias is a plain ".rar", which registers its set only when
                // RarVolume.IsFirstVolume accepts the file at the alias key; numbered names and
                // later classic volumes always register. Each set collects the volume numbers
                // already held.
                if (set != null && (part != 1 || modernRar.IsMatch(alias.Value) || RarVolume.IsFirstVolume(alias.Key))) { HashSet<int> parts; if (!matched.TryGetValue(set, out parts)) matched.Add(set, parts = new HashSet<int>()); parts.Add(part); }
            }
            // No known set means there is nothing to look for, so the folder is never listed.
            if (matched.Count == 0) yield break;
            // Example: aliases holding "a.rar" and "a.r00" record parts {1,2} under
            // "classic:a.rar"; an unsaved "a.r01" maps to part 3 and is yielded, while a second
            // copy of "a.r00" is not.
            foreach (string candidate in Directory.EnumerateFiles(folder)) { token.ThrowIfCancellationRequested(); if (saved.Contains(candidate)) continue; string candidateSet = RarSet(Path.GetFileName(candidate), out int part); HashSet<int> parts; if (candidateSet != null && matched.TryGetValue(candidateSet, out parts) && !parts.Contains(part)) yield return candidate; }
        }

        // Separate RAR sets must be fully verified and concatenated before UnRAR sees them.
        // UnRAR can otherwise validate another set's footer, mistake it for a trailer, force continuation
        // and read past the end of the currently supplied file.
        public static DownloadResult Extract(List<string> files, string root, Action progress, CancellationToken token, IDictionary<string, string> aliases = null)
        {
            // notes collects user-facing messages; only the first three reach Message.
            var notes = new List<string>(); var outcome = new DownloadResult(); int count = 0;
            // Maps a set key to its (volume number, path) pairs.
            var sets = new Dictionary<string, List<KeyValuePair<int, string>>>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in files)
            {
                string actual;
                // An alias supplies the real name when a path's own file name differs, so grouping
                // and numbering follow the alias.
                if (aliases == null || !aliases.TryGetValue(path, out actual)) actual = Path.GetFileName(path);
                int part; string set = GroupName(actual, out part, out _);
                // Names ending like ".z01" or ".001" are never grouped; they add one shared note
                // however many there are.
                if (Regex.IsMatch(actual, @"(?:\.z\d{2}|\.\d{3})$", RegexOptions.IgnoreCase)) { if (!notes.Contains("Split ZIP, 7z or binary volumes were saved for manual extraction.")) notes.Add("Split ZIP, 7z or binary volumes were saved for manual extraction."); continue; }
                List<KeyValuePair<int, string>> parts; if (!sets.TryGetValue(set, out parts)) sets.Add(set, parts = new List<KeyValuePair<int, string>>());
                parts.Add(new KeyValuePair<int, string>(part, path));
            }
            foreach (var set in sets)
            {
                token.ThrowIfCancellationRequested();
                // Volumes are sorted by number and the first becomes the archive, e.g. "a.rar"
                // (1), "a.r00" (2), "a.r01" (3).
                var ordered = set.Value.OrderBy(p => p.Key).ToArray(); string archive = ordered[0].Value;
                // The extension comes from the set key, so both "a.part#.rar" and "a.rar" sets
                // resolve to ".rar".
                string ext = Path.GetExtension(set.Key).ToLowerInvariant();
                // Listed formats add their note once; any other extension is skipped silently.
                if (ext != ".zip" && ext != ".rar" && ext != ".7z") { if (new[] { ".tar", ".tgz", ".gz", ".bz2", ".xz", ".cab" }.Contains(ext) && !notes.Contains("Other archive formats were saved for manual extraction.")) notes.Add("Other archive formats were saved for manual extraction."); continue; }
                // A .zip whose ".z01" sibling was among the files is the last piece of a split
                // ZIP, already covered by the split note, so it is not extracted alone.
                if (ext == ".zip" && files.Any(f => string.Equals(f, Path.ChangeExtension(archive, ".z01"), StringComparison.OrdinalIgnoreCase))) continue;
                progress();
                // Staging sits inside root so the final Directory.Move stays on the same volume.
                string staging = Path.Combine(root, ".unpack-" + Guid.NewGuid().ToString("N").Substring(0, 16)); Directory.CreateDirectory(staging);
                try
                {
                    // A single file still counts as a volume set when named in the numbered or
                    // ".rNN" form; Validate receives the inverse flag.
                    bool volumeSet = ordered.Length > 1 || set.Key.EndsWith(".part#.rar", StringComparison.OrdinalIgnoreCase) || oldRar.IsMatch(Path.GetFileName(archive));
                    // Numbers must run 1, 2, 3… with no gaps or repeats: {1,3} and {1,1} both fail
                    // at index 1, and a set holding only "a.r00" (number 2) fails at index 0.
                    if (ordered.Where((p, i) => p.Key != i + 1).Any()) throw new InvalidDataException("The RAR volume sequence is incomplete.");
                    var lengths = new long[ordered.Length];
                    // Every file's signature is checked before anything runs; for RAR, Validate
                    // also returns how many bytes of each volume are copied below.
                    for (int i = 0; i < ordered.Length; i++) { VerifySignature(ordered[i].Value, ext); if (ext == ".rar") lengths[i] = RarVolume.Validate(ordered[i].Value, i, ordered.Length, token, !volumeSet); }
                    if (ordered.Length == 1) Unpack(archive, staging, token);
                    else
                    {
                        // The joined file gets a full GUID name in root and is deleted in the
                        // finally even when unpacking fails.
                        string joined = Path.Combine(root, ".volumes-" + Guid.NewGuid().ToString("N"));
                        try
                        {
                            // CreateNew refuses to overwrite an existing file.
                            using (var output = new FileStream(joined, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            {
                                byte[] copy = new byte[65536];
                                for (int i = 0; i < ordered.Length; i++)
                                using (var input = File.OpenRead(ordered[i].Value))
                                {
                                    long remaining = lengths[i];
                                    // Exactly lengths[i] bytes of each volume are copied, so bytes
                                    // past the validated length are left out; a file shorter than
                                    // that throws.
                                    while (remaining > 0) { token.ThrowIfCancellationRequested(); int read = input.Read(copy, 0, (int)Math.Min(remaining, copy.Length)); if (read == 0) throw new InvalidDataException("A RAR volume was truncated during extraction."); output.Write(copy, 0, read); remaining -= read; }
                                }
                            }
                            Unpack(joined, staging, token);
                        }
                        finally { File.Delete(joined); }
                    }
                    // Example: key "a.part#.rar" loses ".rar" to give "a.part#", then ".part#" to
                    // give "a", which JobName adjusts before " (extracted)" is appended.
                    string name = OutputNames.JobName(Path.GetFileNameWithoutExtension(set.Key).Replace(".part#", "")) + " (extracted)";
                    if (!Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).Any()) throw new InvalidDataException("The archive produced no files.");
                    string destination = Path.Combine(root, name); int attempt = 2;
                    // Tries "a (extracted)", then "a (extracted) 2", "a (extracted) 3" and so on,
                    // skipping names taken by a file or a folder.
                    while (Directory.Exists(destination) || File.Exists(destination)) { destination = Path.Combine(root, name + " " + attempt); attempt++; }
                    Directory.Move(staging, destination);
                    // Paths are reported as consumed only after the move succeeds.
                    outcome.ConsumedArchives.AddRange(ordered.Select(p => p.Value));
                    outcome.ExtractedFolders.Add(destination);
                    count++;
                }
                catch (Exception ex)
                {
                    // When cancelled, the failure becomes an OperationCanceledException instead of
                    // a note.
                    token.ThrowIfCancellationRequested();
                    // Only these expected failure kinds become notes; anything else propagates.
                    if (!(ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is Win32Exception || ex is DecoderFallbackException)) throw;
                    notes.Add(Path.GetFileName(archive) + " was saved for manual extraction. " + ex.Message);
                }
                finally { OutputNames.RemoveScratch(staging); }
            }
            // Example: two failing sets plus the split-volume note make three notes joined by
            // spaces; a fourth note is left out of Message, though NeedsAttention stays true.
            outcome.NeedsAttention = notes.Count > 0; outcome.Message = outcome.NeedsAttention ? string.Join(" ", notes.Take(3)) : count > 0 ? "Downloaded and extracted." : "Download complete.";
            return outcome;
        }

        // Validate by content, not filename, so a renamed executable or wrapped payload is retained as-is.
        static void VerifySignature(string path, string ext)
        {
            // A single Read of up to eight bytes; a file that yields fewer than six fails every
            // format.
            byte[] b = new byte[8]; int n;
            using (var stream = File.OpenRead(path)) n = stream.Read(b, 0, b.Length);
            bool ok = n >= 6;
            // Accepts either the ZIP local-file-header signature or the end-of-central-directory
            // signature that starts an empty archive.
            if (ext == ".zip") ok &= b[0] == 0x50 && b[1] == 0x4B && ((b[2] == 3 && b[3] == 4) || (b[2] == 5 && b[3] == 6));
            // The first six bytes must equal the format's fixed signature.
            if (ext == ".7z") ok &= b.Take(6).SequenceEqual(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C });
            if (ext == ".rar") ok &= b.Take(6).SequenceEqual(new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07 });
            if (!ok) throw new InvalidDataException("Its header does not match the archive format.");
        }

        /// <summary>
        /// Best-effort termination shared by the cancellation callback and Unpack's finally; errors
        /// from a process that has exited or cannot be stopped are ignored.
        /// </summary>
        static void Kill(Process process) { try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { } }

        static void Unpack(string archive, string directory, CancellationToken token)
        {
            string tar = Path.Combine(Environment.SystemDirectory, "tar.exe");
            // A 32-bit process on 64-bit Windows sees a redirected System32, and the Sysnative
            // alias reaches the real one.
            if (!File.Exists(tar) && Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                tar = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative", "tar.exe");
            }
            if (!File.Exists(tar)) throw new IOException("The Windows archive tool (tar.exe) is unavailable.");
            // "-c --format pax -f -" writes a new pax archive to standard output and "@archive"
            // copies the source archive's entries into it, so tar only decodes and ReadTar decides
            // what reaches the disk.
            var info = new ProcessStartInfo(tar, "-c --format pax -f - \"@" + archive + "\"")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                RedirectStandardError = true, RedirectStandardInput = true, WorkingDirectory = directory
            };
            // The registration kills tar on cancellation, which ends any blocked read of its
            // output.
            using (var process = Process.Start(info))
            using (token.Register(() => Kill(process)))
            {
                try
                {
                    // Standard error is drained asynchronously so tar cannot stall on a full error
                    // pipe; with no handler attached, the lines are dropped.
                    process.BeginErrorReadLine();
                    process.StandardInput.Close();
                    var stdout = process.StandardOutput.BaseStream;
                    ReadTar(stdout, directory, token);
                    // After the end-of-archive block tar may pad its output; up to 1 MiB of zero
                    // bytes is accepted, counted across reads.
                    var tail = new byte[8192]; int total = 0, read;
                    while ((read = stdout.Read(tail, 0, tail.Length)) > 0)
                    {
                        total += read;
                        if (total > 1048576 || tail.Take(read).Any(b => b != 0)) throw new InvalidDataException("Unexpected data after the archive.");
                    }
                    // Checking cancellation after exit keeps a token-triggered kill from being
                    // reported as an unreadable archive.
                    process.WaitForExit(); token.ThrowIfCancellationRequested();
                    if (process.ExitCode != 0) throw new InvalidDataException("Windows could not read all entries. The archive may be encrypted, damaged or unsupported.");
                }
                finally { Kill(process); process.WaitForExit(); }
            }
        }

        /// <summary>
        /// A count of zero returns at once, which the tar padding step relies on.
        /// </summary>
        static void ReadFull(Stream stream, byte[] bytes, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(bytes, offset, count - offset);
                if (read == 0) throw new InvalidDataException("Windows could not finish reading the archive.");
                offset += read;
            }
        }

        /// <summary>
        /// Returns the field's text up to its first NUL, or the whole field if none.
        /// </summary>
        static string Field(byte[] bytes, int offset, int length)
        {
            int end = Array.IndexOf(bytes, (byte)0, offset, length);
            return utf8.GetString(bytes, offset, end < 0 ? length : end - offset);
        }

        /// <summary>
        /// Whitespace around the digits is trimmed; an empty field or any non-octal character is
        /// rejected.
        /// </summary>
        static long Octal(byte[] bytes, int offset, int length)
        {
            string text = Field(bytes, offset, length).Trim();
            if (text.Length == 0 || text.Any(c => c < '0' || c > '7')) throw new InvalidDataException("Invalid tar header.");
            return Convert.ToInt64(text, 8);
        }

        /// <summary>
        /// Parses pax records of the form "LEN key=value\n", where LEN counts the whole record: "12
        /// path=a/b\n" is 2 digits, a space, 8 characters and a newline, so 12.
        /// </summary>
        static Dictionary<string, string> Pax(byte[] bytes)
        {
            var values = new Dictionary<string, string>();
            for (int offset = 0; offset < bytes.Length; )
            {
                int space = Array.IndexOf(bytes, (byte)32, offset);
                int length;
                // The length must be digits only, leave room for at least one character between
                // the space and the newline, fit in the remaining bytes and end on a newline.
                if (space < offset || !int.TryParse(Encoding.ASCII.GetString(bytes, offset, space - offset), NumberStyles.None, CultureInfo.InvariantCulture, out length) || length <= space - offset + 2 || length > bytes.Length - offset || bytes[offset + length - 1] != 10) throw new InvalidDataException("Invalid archive metadata.");
                string line = utf8.GetString(bytes, space + 1, offset + length - space - 2);
                int equal = line.IndexOf('=');
                if (equal <= 0) throw new InvalidDataException("Invalid archive metadata.");
                string key = line.Substring(0, equal);
                // Sparse entries are refused because ReadTar writes each file as one contiguous
                // run of bytes.
                if (key.StartsWith("GNU.sparse") || key == "SCHILY.realsize") throw new InvalidDataException("Sparse archive entries require manual extraction.");
                // A repeated key keeps its last value.
                values[key] = line.Substring(equal + 1); offset += length;
            }
            return values;
        }

        /// <summary>
        /// Turns an entry name into a path under root, refusing leading separators and checking
        /// each segment with OutputNames.Valid.
        /// </summary>
        static string Destination(string root, string entry)
        {
            if (entry.StartsWith("/") || entry.StartsWith("\\")) throw new InvalidDataException("An archive entry has an absolute path.");
            string result = root;
            foreach (string part in entry.Replace('\\', '/').Split(new[] { '/' }))
            {
                // Empty and "." segments are dropped, so "a/./b//c" becomes root\a\b\c and an
                // entry of "." maps to root itself.
                if (part == "." || part == "") continue;
                if (!OutputNames.Valid(part)) throw new InvalidDataException("An archive entry has an unsafe Windows path.");
                result = Path.Combine(result, part);
            }
            return result;
        }

        /// <summary>
        /// Reads 512-byte tar headers in a loop until a zero block, applying any pax header to the
        /// entry that follows it. Only directories and regular files are written; any other type
        /// throws.
        /// </summary>
        internal static void ReadTar(Stream stream, string root, CancellationToken token)
        {
            byte[] header = new byte[512], copy = new byte[65536];
            var paxValues = new Dictionary<string, string>();
            // The byte budget starts at 128 GiB.
            long space = 128L << 30;
            string drive = Path.GetPathRoot(root);
            // For drive-letter roots the budget also keeps 128 MiB of free space in reserve;
            // Max(0) means a nearly full disk allows only empty files, and UNC roots keep the
            // fixed cap.
            if (drive.Length >= 2 && drive[1] == ':') space = Math.Min(space, Math.Max(0, new DriveInfo(drive).AvailableFreeSpace - (128L << 20)));
            // Pax headers count toward the 100000-header limit.
            for (int entryCount = 0; entryCount < 100000; entryCount++)
            {
                token.ThrowIfCancellationRequested();
                ReadFull(stream, header, header.Length);
                // A single all-zero block ends the archive; Unpack then checks whatever follows.
                if (header.All(b => b == 0)) return;
                long checksum = Octal(header, 148, 8);
                // The checksum sums all header bytes with its own eight-byte field taken as
                // spaces, 8 × 32 = 256.
                long expected = 256 + header.Take(148).Sum(b => (int)b) + header.Skip(156).Sum(b => (int)b);
                if (expected != checksum) throw new InvalidDataException("Invalid archive header checksum.");
                long size = Octal(header, 124, 12);
                char type = (char)header[156];
                // A pax header ('x') only holds metadata for the next entry; it replaces any
                // earlier pax values.
                if (type == 'x')
                {
                    // Metadata is capped at 1 MiB before the buffer is allocated.
                    if (size > 1 << 20) throw new InvalidDataException("Archive metadata is too large.");
                    byte[] payload = new byte[size]; ReadFull(stream, payload, payload.Length); paxValues = Pax(payload);
                }
                else
                {
                    // A pax "path" wins; otherwise the ustar prefix and name fields are joined
                    // with "/".
                    string entry; if (!paxValues.TryGetValue("path", out entry)) { string prefix = Field(header, 345, 155); entry = (prefix == "" ? "" : prefix + "/") + Field(header, 0, 100); }
                    // A pax "size" replaces the header size, so the file copy and padding both use
                    // it.
                    string realSize; if (paxValues.TryGetValue("size", out realSize) && !long.TryParse(realSize, NumberStyles.None, CultureInfo.InvariantCulture, out size)) throw new InvalidDataException("Invalid archive file size.");
                    // Pax values apply to one entry only.
                    paxValues.Clear();
                    string outputPath = Destination(root, entry);
                    // Directories must carry no data.
                    if (type == '5' && size == 0) Directory.CreateDirectory(outputPath);
                    else if ((type == '0' || type == '\0') && size <= space && outputPath != root)
                    {
                        // The budget is reduced before writing; e.g. a 5 GiB entry against a 4 GiB
                        // budget is refused.
                        space -= size;
                        Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                        // CreateNew makes a repeated entry path throw IOException rather than
                        // overwrite the earlier file.
                        using (var output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            long remaining = size;
                            while (remaining > 0) { token.ThrowIfCancellationRequested(); int part = (int)Math.Min(remaining, copy.Length); ReadFull(stream, copy, part); output.Write(copy, 0, part); remaining -= part; }
                        }
                    }
                    else throw new InvalidDataException("The archive contains a link, unsupported entry or exceeds the available extraction space.");
                }
                // Data is padded to a 512-byte boundary: a 1000-byte entry gives (512 - 488) % 512
                // = 24 bytes to skip, and a zero-size entry skips nothing.
                int padding = (int)((512 - size % 512) % 512); ReadFull(stream, copy, padding);
            }
            // Reached only after 100000 headers without an end block.
            throw new InvalidDataException("This archive contains too many entries.");
        }
    }
}
