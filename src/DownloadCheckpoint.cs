/*
 * Saves a paused download to a record file and restores it later. The record names a staging
 * folder, an owner ID and the partial piece files, followed by each piece's checkpoint data. A
 * marker file in the staging folder must hold the record path and the same owner ID, which ties
 * the folder to the record. Save writes to a temporary file and then swaps it in, Restore
 * validates the record and the folder's contents before using them, and Discard deletes pieces,
 * marker and record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace AlnoTec
{
    internal sealed class DownloadCheckpoint
    {
        internal const string FileName = "resume.bin";
        private const string Marker = ".resume-owner";
        /// <summary>
        /// Leading tag of the record, checked before anything else is read.
        /// </summary>
        private const int Format = 827480659;
        private readonly string record;
        private volatile bool pauseRequested;

        internal bool PauseRequested { get { return pauseRequested; } set { pauseRequested = value; } }
        internal int SavedPercent { get; private set; }

        internal DownloadCheckpoint(string folder)
        {
            record = Path.Combine(Path.GetFullPath(folder), FileName);
        }

        internal bool Exists { get { return File.Exists(record); } }

        /// <summary>
        /// True when the entry is not a reparse point such as a symbolic link or junction; a
        /// missing path makes GetAttributes throw.
        /// </summary>
        private static bool Regular(string path)
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
        }

        /// <summary>
        /// Returns the staging folder only if its path is absolute and already normalized, its name
        /// is ".signal-" followed by 32 GUID digits, the owner is a GUID, and the marker holds
        /// exactly this record's path and that owner.
        /// </summary>
        private string OwnedScratch(BinaryReader reader)
        {
            if (reader.ReadInt32() != Format)
                throw new InvalidDataException("Unknown paused download format.");
            string scratch = reader.ReadString();
            string owner = reader.ReadString();
            Guid ignored;
            Guid ownerID;
            string leaf = Path.GetFileName(scratch);
            if (!Path.IsPathRooted(scratch) || scratch != Path.GetFullPath(scratch)
                || !leaf.StartsWith(".signal-", StringComparison.Ordinal)
                || !Guid.TryParseExact(leaf.Substring(8), "N", out ignored)
                || !Guid.TryParseExact(owner, "N", out ownerID))
                throw new InvalidDataException("Invalid paused download path.");
            // A missing drive throws IOException, which InvalidRecord does not match, so the
            // record is kept for a later retry instead of being discarded.
            string root = Path.GetPathRoot(scratch);
            if (!Directory.Exists(root))
                throw new IOException("The drive containing this paused download is unavailable. Reconnect it and retry.");
            string marker = Path.Combine(scratch, Marker);
            // The folder and the marker must not be reparse points, and the marker is capped at 16
            // KiB before it is read.
            if (!Regular(scratch) || (File.GetAttributes(scratch) & FileAttributes.Directory) == 0
                || !Regular(marker) || new FileInfo(marker).Length > 16384L
                || File.ReadAllText(marker) != record + "\n" + owner)
                throw new InvalidDataException("The saved download staging folder is unavailable.");
            return scratch;
        }

        /// <summary>
        /// Returns null when no record exists, and also returns null after discarding a record that
        /// fails validation. Cancellation and other errors propagate and leave the record in place.
        /// </summary>
        internal StagedDownloadFile[] Restore(List<NzbFile> files, out string scratch, CancellationToken token)
        {
            scratch = null;
            if (!Exists)
                return null;
            try
            {
                if (!Regular(record) || new FileInfo(record).Length > 160L * 1024 * 1024)
                    throw new InvalidDataException("Invalid paused download record.");
                using (BinaryReader reader = new BinaryReader(File.OpenRead(record)))
                {
                    string location = OwnedScratch(reader);
                    string[] names = ReadPieceNames(reader);
                    // Pieces are paired with the queued files by position, so the two counts must
                    // match.
                    if (names.Length != files.Count)
                        throw new InvalidDataException("The queued NZB changed.");
                    StagedDownloadFile[] restored = new StagedDownloadFile[files.Count];
                    HashSet<string> leaves = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
                    byte[] copy = new byte[128 * 1024];
                    for (int i = 0; i < restored.Length; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        StagedDownloadFile piece = new StagedDownloadFile(files[i], location, true, names[i]);
                        if (File.Exists(piece.Temporary) && !Regular(piece.Temporary))
                            throw new InvalidDataException("A paused file is redirected.");
                        piece.ReadCheckpoint(reader, copy, token);
                        restored[i] = piece;
                    }
                    // The record must be read to its end, and the folder may hold only plain
                    // files: the marker and the listed pieces, with names compared ignoring case.
                    if (reader.BaseStream.Position != reader.BaseStream.Length
                        || Directory.EnumerateFileSystemEntries(location)
                            .Any(path => !Regular(path) || Directory.Exists(path)
                                || (Path.GetFileName(path) != Marker
                                    && !leaves.Contains(Path.GetFileName(path)))))
                        throw new InvalidDataException("Unexpected files in the paused download.");
                    // Files left behind by pieces whose checkpoint holds no data are deleted.
                    foreach (StagedDownloadFile piece in restored)
                        if (!piece.HasData && File.Exists(piece.Temporary))
                            File.Delete(piece.Temporary);
                    scratch = location;
                    return restored;
                }
            }
            catch (Exception error)
            {
                if (!InvalidRecord(error))
                    throw;
                Discard();
                return null;
            }
        }

        /// <summary>
        /// The layout must match what Restore and Discard read: tag, folder, owner, count, piece
        /// names, then each piece's checkpoint in the same order.
        /// </summary>
        internal void Save(string scratch, StagedDownloadFile[] stages, int percent)
        {
            string markerPath = Path.Combine(scratch, Marker);
            string ownerId;
            // An existing record keeps its owner ID, read from the marker after the record-path
            // line; otherwise a new ID is created and the marker is made with CreateNew, which
            // fails if a marker already exists.
            if (Exists && File.Exists(markerPath))
            {
                string prior = File.ReadAllText(markerPath);
                string prefix = record + "\n";
                if (!prior.StartsWith(prefix, StringComparison.Ordinal))
                    throw new IOException("A paused job marker is inconsistent.");
                ownerId = prior.Substring(prefix.Length);
            }
            else
            {
                ownerId = Guid.NewGuid().ToString("N");
                using (FileStream marker = new FileStream(markerPath, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                using (StreamWriter writer = new StreamWriter(marker, new UTF8Encoding(false)))
                    writer.Write(record + "\n" + ownerId);
            }
            string temporary = record + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(Format);
                    writer.Write(scratch);
                    writer.Write(ownerId);
                    writer.Write(stages.Length);
                    foreach (StagedDownloadFile piece in stages)
                        writer.Write(Path.GetFileName(piece.Temporary));
                    foreach (StagedDownloadFile piece in stages)
                        piece.SaveCheckpoint(writer);
                    writer.Flush();
                    // Flushed through to disk before the swap, so the record that replaces the old
                    // one is complete.
                    stream.Flush(true);
                }
                if (Exists)
                    File.Replace(temporary, record, null);
                else
                    File.Move(temporary, record);
                // Updated only once the new record is in place.
                SavedPercent = percent;
            }
            finally
            {
                // After a successful swap the temporary file no longer exists; after a failure
                // this removes the partly written file.
                File.Delete(temporary);
            }
        }

        private static bool PieceName(string leaf)
        {
            Guid value;
            // Accepts exactly 32 GUID digits followed by ".partial", 40 characters in all.
            return leaf.Length == 32 + ".partial".Length && leaf.EndsWith(".partial", StringComparison.Ordinal)
                && Guid.TryParseExact(leaf.Substring(0, 32), "N", out value);
        }

        private static string[] ReadPieceNames(BinaryReader reader)
        {
            int total = reader.ReadInt32();
            // The count must be from 1 to 400000, and names must be unique ignoring case, which
            // matches the set check in Restore.
            if (total < 1 || total > 400000)
                throw new InvalidDataException("Invalid saved file count.");
            string[] names = new string[total];
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < total; i++)
            {
                string leaf = reader.ReadString();
                if (!PieceName(leaf) || !seen.Add(leaf))
                    throw new InvalidDataException("Invalid saved article file.");
                names[i] = leaf;
            }
            return names;
        }

        private static bool InvalidRecord(Exception error)
        {
            // These errors mark a record as corrupt or stale; anything else, such as the
            // unavailable-drive IOException or cancellation, propagates instead.
            return error is InvalidDataException || error is EndOfStreamException
                || error is FileNotFoundException || error is DirectoryNotFoundException
                || error is ArgumentException || error is FormatException;
        }

        /// <summary>
        /// Deletes nothing when the folder is missing or is a reparse point.
        /// </summary>
        internal void Forget()
        {
            string folder = Path.GetDirectoryName(record);
            if (!Directory.Exists(folder) || !Regular(folder))
                return;
            File.Delete(record);
            const string prefix = FileName + ".";
            // The wildcard can match looser names, so each name is checked exactly before it is
            // deleted.
            foreach (string path in Directory.EnumerateFiles(folder, FileName + ".*.tmp", SearchOption.TopDirectoryOnly))
            {
                string leaf = Path.GetFileName(path);
                Guid ignored;
                if (leaf.Length == prefix.Length + 32 + ".tmp".Length
                    && leaf.StartsWith(prefix, StringComparison.Ordinal)
                    && leaf.EndsWith(".tmp", StringComparison.Ordinal)
                    && Guid.TryParseExact(leaf.Substring(prefix.Length, 32), "N", out ignored)
                    && Regular(path))
                    File.Delete(path);
            }
        }

        /// <summary>
        /// If the record cannot be parsed, it is still forgotten, but the staging folder is left
        /// untouched.
        /// </summary>
        internal void Discard()
        {
            if (!Exists)
            {
                Forget();
                return;
            }
            if (!Regular(record))
            {
                Forget();
                return;
            }
            string location = null;
            string[] pieces = null;
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(record)))
                {
                    location = OwnedScratch(reader);
                    pieces = ReadPieceNames(reader);
                }
            }
            catch (Exception error)
            {
                if (!InvalidRecord(error))
                    throw;
            }
            if (location != null && pieces != null)
            {
                foreach (string leaf in pieces)
                {
                    string path = Path.Combine(location, leaf);
                    if (File.Exists(path) && Regular(path))
                        File.Delete(path);
                }
                File.Delete(Path.Combine(location, Marker));
                // The folder is deleted only when empty, so files not listed in the record stay.
                if (!Directory.EnumerateFileSystemEntries(location).Any()) Directory.Delete(location);
            }
            Forget();
        }
    }
}
