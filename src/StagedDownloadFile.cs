/*
 * Assembles one NZB file by writing decoded yEnc parts at their declared offsets into a temporary
 * file, checking each part against the manifest and against the parts already written. A Range per
 * segment records where that segment's bytes landed. SaveCheckpoint and ReadCheckpoint persist and
 * restore those ranges, together with the name, size and checksum state, so a paused download can
 * resume; on restore, each saved range is reread and checksummed. Once all segments have arrived,
 * Verify checks that the ranges tile the file exactly and compares the whole-file CRC when one was
 * declared. SelectName then picks the final name from the article names and an outside hint.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace AlnoTec
{
    sealed class StagedDownloadFile : IDisposable
    {
        /// <summary>
        /// Where one segment's decoded bytes lie in the temporary file; Crc is filled only for
        /// resumable downloads.
        /// </summary>
        struct Range
        {
            public long Offset;
            public int Length;
            public uint Crc;
            public bool Complete;
        }

        readonly object gate = new object();
        readonly Range[] ranges;
        /// <summary>
        /// Sum of the manifest's segment byte counts, used as the upper bound for any declared
        /// whole-file size.
        /// </summary>
        readonly long wireSize;
        readonly bool resumable;
        internal readonly NzbFile Manifest;
        internal readonly string Temporary;
        /// <summary>
        /// Open from the first write until completion or Dispose; Write reopens the existing file
        /// whenever this is null.
        /// </summary>
        FileStream stream;
        int received;
        /// <summary>
        /// seenName comes from the first part written, while firstName comes from segment 1, which
        /// may arrive later or not at all.
        /// </summary>
        string seenName, firstName;
        bool differentNames;
        long size;
        internal uint? FileCrc { get; private set; }
        /// <summary>
        /// When no whole-file CRC is known, Verify can check only the range layout, not the
        /// content.
        /// </summary>
        internal bool NeedsParity { get { return differentNames && FileCrc == null; } }

        internal StagedDownloadFile(NzbFile manifest, string scratch, bool resumable = false, string leaf = null)
        {
            Manifest = manifest; this.resumable = resumable;
            // Without a leaf, a random name keeps separate files in the same scratch folder apart.
            Temporary = Path.Combine(scratch, leaf ?? Guid.NewGuid().ToString("N") + ".partial");
            wireSize = manifest.Segments.Sum(s => s.Bytes);
            ranges = new Range[manifest.Segments.Length];
        }

        internal void Write(Segment segment, DecodedPart part)
        {
            if (!OutputNames.Valid(part.Name))
                throw new InvalidDataException("An article contains an unsafe Windows filename.");
            // Rejects a part whose declared size exceeds the manifest total, whose bytes would run
            // past that size, or whose part number disagrees with the segment; number 0 is allowed
            // only for a single-segment file. E.g. with size 1000 and 200 bytes, the offset must
            // lie between 0 and 800.
            if (part.Size < 0 || part.Size > wireSize ||
                part.Offset < 0 || part.Offset > part.Size - part.Bytes.LongLength ||
                (part.Number == 0 && ranges.Length != 1) || (part.Number != 0 && part.Number != segment.Number))
                throw new InvalidDataException("A yEnc article does not match its NZB file.");

            lock (gate)
            {
                // Only the first part of a fresh download creates the file; ReadCheckpoint sets
                // seenName, so a resumed file is reopened further down instead.
                if (seenName == null)
                {
                    string root = Path.GetPathRoot(Temporary);
                    // The free-space check runs only for drive-letter roots such as C:\, so other
                    // roots skip it.
                    if (root.Length >= 2 && root[1] == ':' && part.Size > new DriveInfo(root).AvailableFreeSpace)
                        throw new IOException("There is not enough free disk space to assemble this file.");
                    // CreateNew throws if a file with this name already exists.
                    stream = new FileStream(Temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    seenName = part.Name; size = part.Size;
                }
                else if (size != part.Size)
                    throw new InvalidDataException("Article " + segment.Number + " declares a different whole-file size.");

                // A part without a CRC leaves the known one in place, while two different declared
                // CRCs are an error.
                if (part.FileCrc != null && FileCrc != null && part.FileCrc != FileCrc)
                    throw new InvalidDataException("The articles declare conflicting whole-file checksums.");

                if (part.Name != seenName) differentNames = true;
                if (segment.Number == 1) firstName = part.Name;
                FileCrc = part.FileCrc ?? FileCrc;
                // Segment numbers are 1-based and index ranges directly.
                if (ranges[segment.Number - 1].Complete)
                    throw new InvalidDataException("The same NZB article was received twice.");
                if (stream == null)
                    stream = new FileStream(Temporary, FileMode.Open, FileAccess.Write, FileShare.None);
                stream.Position = part.Offset;
                stream.Write(part.Bytes, 0, part.Bytes.Length);
                ranges[segment.Number - 1] = new Range {
                    Offset = part.Offset, Length = part.Bytes.Length,
                    // Only a resumable download keeps a checksum per range, so a
                    // later run can verify the range before reusing it.
                    Crc = !resumable ? 0 :
                        part.DecodedCrc ?? ~Crc32.Update(uint.MaxValue, part.Bytes, part.Bytes.Length),
                    Complete = true
                };
                // The last segment closes the stream, so Verify can then open the file for
                // reading.
                if (++received == ranges.Length) Dispose();
            }
        }

        internal bool HasPart(int index) { return ranges[index].Complete; }
        internal bool HasData { get { return received > 0; } }

        /// <summary>
        /// ReadCheckpoint reads this layout in the same order: range count and received count,
        /// then, only if something was received, size, names, the name flag and the optional CRC,
        /// followed by index, segment id, segment byte count, offset, length and CRC for each
        /// complete range.
        /// </summary>
        internal void SaveCheckpoint(BinaryWriter writer)
        {
            writer.Write(ranges.Length);
            writer.Write(received);
            if (received == 0) return;
            // A missing firstName is saved as an empty string, which ReadCheckpoint treats as
            // absent.
            writer.Write(size); writer.Write(seenName); writer.Write(firstName ?? "");
            writer.Write(differentNames); writer.Write(FileCrc != null);
            if (FileCrc != null) writer.Write(FileCrc.Value);
            for (int i = 0; i < ranges.Length; i++)
            {
                Range r = ranges[i]; if (!r.Complete) continue;
                writer.Write(i); writer.Write(Manifest.Segments[i].Id);
                writer.Write(Manifest.Segments[i].Bytes);
                writer.Write(r.Offset); writer.Write(r.Length); writer.Write(r.Crc);
            }
        }

        internal void ReadCheckpoint(BinaryReader reader, byte[] buffer,
            CancellationToken token)
        {
            if (reader.ReadInt32() != ranges.Length)
                throw new InvalidDataException("The paused manifest changed.");
            received = reader.ReadInt32();
            // A count of zero mirrors the early return in SaveCheckpoint, so nothing else follows
            // in the stream.
            if (received == 0) return;
            if (received < 1 || received > ranges.Length)
                throw new InvalidDataException("Invalid saved article count.");
            size = reader.ReadInt64(); seenName = reader.ReadString();
            firstName = reader.ReadString(); differentNames = reader.ReadBoolean();
            // The restored size and names go through the same bounds and name checks that Write
            // applies.
            if (size < 0 || size > wireSize || !OutputNames.Valid(seenName) ||
                (firstName.Length != 0 && !OutputNames.Valid(firstName)))
                throw new InvalidDataException("Invalid saved file information.");
            if (reader.ReadBoolean()) FileCrc = reader.ReadUInt32();
            // The temporary file must already exist, and each saved range is checked against its
            // bytes on disk.
            using (var input = File.OpenRead(Temporary))
            {
                if (input.Length > size)
                    throw new InvalidDataException("The paused file size changed.");
                for (int n = 0; n < received; n++)
                {
                    token.ThrowIfCancellationRequested();
                    int i = reader.ReadInt32();
                    // The reads inside this condition run only if the earlier tests pass; any
                    // failed test throws, so the reader's position afterwards does not matter, and
                    // an index repeated in the checkpoint fails through Complete.
                    if (i < 0 || i >= ranges.Length || ranges[i].Complete ||
                        reader.ReadString() != Manifest.Segments[i].Id ||
                        reader.ReadInt64() != Manifest.Segments[i].Bytes)
                        throw new InvalidDataException("The paused articles do not match this NZB.");
                    Range r = new Range { Offset = reader.ReadInt64(), Length = reader.ReadInt32(),
                        Crc = reader.ReadUInt32(), Complete = true };
                    // Caps a range at 32 MiB and requires it to lie fully inside the file on disk.
                    if (r.Offset < 0 || r.Length < 0 || r.Length > 32 * 1024 * 1024 ||
                        r.Offset > input.Length - r.Length)
                        throw new InvalidDataException("A saved article is incomplete.");
                    input.Position = r.Offset; uint crc = uint.MaxValue;
                    for (int remaining = r.Length, count;
                        remaining > 0; remaining -= count)
                    {
                        token.ThrowIfCancellationRequested();
                        count = input.Read(buffer, 0, Math.Min(remaining, buffer.Length));
                        // A zero-byte read before the range ends means the file ended early; the
                        // caller's buffer must not be empty.
                        if (count == 0) throw new EndOfStreamException();
                        crc = Crc32.Update(crc, buffer, count);
                    }
                    // Compared against the per-range CRC that Write stores only for resumable
                    // downloads.
                    if (~crc != r.Crc)
                        throw new InvalidDataException("A saved article failed its checksum.");
                    ranges[i] = r;
                }
            }
            // Segment 1 is the source of firstName, so a restored first range without a name is
            // rejected.
            if (ranges[0].Complete && firstName.Length == 0)
                throw new InvalidDataException("The first saved article has no filename.");
        }

        internal void Verify(CancellationToken token)
        {
            if (received != ranges.Length)
                throw new InvalidDataException("The downloaded file is incomplete.");
            long expected = 0;
            // Sorting by offset must give contiguous ranges starting at 0, e.g. (0, 100) then
            // (100, 50) for a size of 150; a gap or overlap breaks the running total.
            foreach (Range range in ranges.OrderBy(r => r.Offset))
            {
                if (range.Offset != expected)
                    throw new InvalidDataException("The downloaded file contains a gap or overlapping articles.");
                expected += range.Length;
            }
            if (expected != size)
                throw new InvalidDataException("The downloaded file is incomplete.");
            // Without a declared whole-file CRC, the layout check above is the only verification.
            if (FileCrc == null) return;
            using (var input = File.OpenRead(Temporary))
            {
                byte[] buffer = new byte[64 * 1024]; uint crc = uint.MaxValue; int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) != 0)
                {
                    token.ThrowIfCancellationRequested();
                    crc = Crc32.Update(crc, buffer, count);
                }
                if (~crc != FileCrc.Value) throw new InvalidDataException("The assembled file failed its yEnc checksum.");
            }
        }

        internal string SelectName(string uniqueHint)
        {
            // When every article carried the same name, only a PAR2 hint for a
            // file that carries a PAR2 signature replaces the first article's name.
            if (uniqueHint == null || uniqueHint == firstName) return firstName;
            // True when the hint is a .par2 name and the first article's name is not.
            bool parity = string.Equals(Path.GetExtension(uniqueHint), ".par2",
                StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(Path.GetExtension(firstName), ".par2",
                StringComparison.OrdinalIgnoreCase);
            // If the articles' names differed, the hint always wins; otherwise it wins only for a
            // .par2 hint whose file carries a PAR2 signature. E.g. first name a.bin with hint
            // a.par2 and no differing names gives a.par2 only if the signature check passes.
            if (!differentNames && (!parity || !Par2Integrity.HasSignature(Temporary)))
                return firstName;
            return uniqueHint;
        }

        public void Dispose()
        {
            // Safe to call repeatedly, and a later Write reopens the file if needed.
            if (stream != null) { stream.Dispose(); stream = null; }
        }
    }
}
