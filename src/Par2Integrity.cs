using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace AlnoTec
{
    // The program's own PAR2 check: files are confirmed against the file descriptions of their
    // PAR2 set and given their declared names. Nothing is repaired.
    internal static class Par2Integrity
    {
        private static readonly byte[] magic = Encoding.ASCII.GetBytes("PAR2\0PKT");
        private static readonly byte[] fileDescription = Encoding.ASCII.GetBytes("PAR 2.0\0FileDesc");
        private static readonly UTF8Encoding utf8 = new UTF8Encoding(false, true);

        internal sealed class Verification
        {
            // Each confirmed file mapped to the name its PAR2 set declares.
            internal readonly Dictionary<string, string> OriginalNames =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The PAR2 files among the files given.
            internal readonly HashSet<string> RecoveryFiles =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class Description
        {
            internal string Hash, HeadHash, Name;
            internal long Length;
            internal bool Present, Claimed;
        }

        internal static bool HasSignature(string path)
        {
            var head = new byte[magic.Length];
            using (var file = File.OpenRead(path))
                return Read(file, head, head.Length) == head.Length && Same(head, 0, magic);
        }

        // Throws InvalidDataException when a described file is missing or damaged, unless its
        // declared name is among the omitted ones, or when a file in singlePars is not confirmed.
        internal static Verification Verify(IEnumerable<string> files, IEnumerable<string> singlePars,
            CancellationToken token, IEnumerable<string> omitted)
        {
            var result = new Verification();
            var paths = files.ToList();
            var single = new HashSet<string>(singlePars, StringComparer.OrdinalIgnoreCase);
            // Keyed by recovery set and file ID, so the copies in several volumes count once.
            var descriptions = new Dictionary<string, Description>();
            var confirmed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths)
            {
                token.ThrowIfCancellationRequested();
                if (!HasSignature(path)) continue;
                result.RecoveryFiles.Add(path);
                // A PAR2 file that must itself be confirmed is when all of it is intact packets.
                if (ReadPackets(path, descriptions, single.Contains(path), token)) confirmed.Add(path);
            }
            var lengths = new HashSet<long>(descriptions.Values.Select(d => d.Length));
            foreach (var path in paths)
            {
                token.ThrowIfCancellationRequested();
                if (result.RecoveryFiles.Contains(path)) continue;
                long length = new FileInfo(path).Length;
                if (!lengths.Contains(length)) continue;
                // The first 16 KiB narrow the candidates before the whole file is hashed.
                string head = Digest(path, 16384, token);
                var candidates = descriptions.Values.Where(d => d.Length == length && d.HeadHash == head).ToList();
                if (candidates.Count == 0) continue;
                string whole = Digest(path, long.MaxValue, token);
                var matches = candidates.Where(d => d.Hash == whole).ToList();
                if (matches.Count == 0) continue;
                confirmed.Add(path);
                foreach (var match in matches) match.Present = true;
                // Files of identical content take the description under their own name first,
                // then one that no other file has taken.
                var name = Path.GetFileName(path);
                var chosen = matches.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? matches.FirstOrDefault(d => !d.Claimed) ?? matches[0];
                chosen.Claimed = true;
                if (chosen.Name != null) result.OriginalNames[path] = chosen.Name;
            }
            var skipped = new HashSet<string>((omitted ?? Enumerable.Empty<string>()).Where(n => n != null),
                StringComparer.OrdinalIgnoreCase);
            foreach (var description in descriptions.Values)
                if (!description.Present && (description.Name == null || !skipped.Contains(description.Name)))
                    throw new InvalidDataException("The PAR2 set shows that " + (description.Name ?? "a file")
                        + " is missing or damaged.");
            foreach (var path in single)
                if (!confirmed.Contains(path))
                    throw new InvalidDataException("No PAR2 set confirms " + Path.GetFileName(path) + ".");
            return result;
        }

        // Packet: magic (8), length of the whole packet (8, little-endian, a multiple of 4), MD5
        // of everything from the recovery set ID on (16), recovery set ID (16), type (16), body.
        // Only file descriptions are hashed unless whole is asked for; a damaged packet is passed
        // over by searching for the next magic. Returns whether the file held intact packets only.
        private static bool ReadPackets(string path, Dictionary<string, Description> descriptions,
            bool whole, CancellationToken token)
        {
            var header = new byte[64];
            var buffer = new byte[65536];
            bool intact = true;
            using (var file = File.OpenRead(path))
            {
                long position = 0, end = file.Length;
                while (position < end)
                {
                    token.ThrowIfCancellationRequested();
                    file.Position = position;
                    long length = Read(file, header, header.Length) == header.Length && Same(header, 0, magic)
                        ? Little(header, 8) : 0;
                    // A description body holds 56 bytes before the name; larger ones are not read.
                    byte[] body = length >= 124 && length <= 65536 && Same(header, 48, fileDescription)
                        ? new byte[length - 64] : null;
                    if (length < 64 || length % 4 != 0 || length > end - position
                        || (body != null || whole) && !Intact(file, header, length, body, buffer, token))
                    {
                        intact = false;
                        position = NextMagic(file, position + 1, buffer, token);
                        continue;
                    }
                    if (body != null) Describe(header, body, descriptions);
                    position += length;
                }
            }
            return intact;
        }

        // Body: file ID (16), MD5 of the file (16), MD5 of its first 16 KiB (16), length (8), and
        // the name padded with NULs to a multiple of 4.
        private static void Describe(byte[] header, byte[] body, Dictionary<string, Description> descriptions)
        {
            string key = Convert.ToBase64String(header, 32, 16) + Convert.ToBase64String(body, 0, 16);
            long length = Little(body, 48);
            if (length < 0 || descriptions.ContainsKey(key)) return;
            int end = body.Length;
            while (end > 56 && body[end - 1] == 0) end--;
            string name;
            try { name = end > 56 ? utf8.GetString(body, 56, end - 56) : null; }
            catch (DecoderFallbackException) { name = null; }
            descriptions.Add(key, new Description {
                Hash = Convert.ToBase64String(body, 16, 16), HeadHash = Convert.ToBase64String(body, 32, 16),
                Length = length, Name = name });
        }

        // Hashes the rest of a packet whose header was just read, keeping its body when asked.
        private static bool Intact(Stream file, byte[] header, long length, byte[] body, byte[] buffer,
            CancellationToken token)
        {
            using (var md5 = MD5.Create())
            {
                md5.TransformBlock(header, 32, 32, null, 0);
                for (long done = 0, rest = length - 64; done < rest; )
                {
                    token.ThrowIfCancellationRequested();
                    int count = file.Read(buffer, 0, (int)Math.Min(buffer.Length, rest - done));
                    if (count == 0) return false;
                    if (body != null) Buffer.BlockCopy(buffer, 0, body, (int)done, count);
                    md5.TransformBlock(buffer, 0, count, null, 0);
                    done += count;
                }
                md5.TransformFinalBlock(buffer, 0, 0);
                return Same(header, 16, md5.Hash);
            }
        }

        private static long NextMagic(Stream file, long from, byte[] buffer, CancellationToken token)
        {
            for (;;)
            {
                token.ThrowIfCancellationRequested();
                file.Position = from;
                int count = Read(file, buffer, buffer.Length);
                for (int i = 0; i + magic.Length <= count; i++)
                    if (Same(buffer, i, magic)) return from + i;
                if (count < buffer.Length) return file.Length;
                // The last bytes are read again, so a magic across two reads is still found.
                from += count - magic.Length + 1;
            }
        }

        private static string Digest(string path, long limit, CancellationToken token)
        {
            using (var md5 = MD5.Create())
            using (var file = File.OpenRead(path))
            {
                var buffer = new byte[1 << 17];
                for (long done = 0; done < limit; )
                {
                    token.ThrowIfCancellationRequested();
                    int count = file.Read(buffer, 0, (int)Math.Min(buffer.Length, limit - done));
                    if (count == 0) break;
                    md5.TransformBlock(buffer, 0, count, null, 0);
                    done += count;
                }
                md5.TransformFinalBlock(buffer, 0, 0);
                return Convert.ToBase64String(md5.Hash);
            }
        }

        private static int Read(Stream stream, byte[] buffer, int count)
        {
            int total = 0, read;
            while (total < count && (read = stream.Read(buffer, total, count - total)) > 0) total += read;
            return total;
        }

        private static bool Same(byte[] data, int offset, byte[] expected)
        {
            for (int i = 0; i < expected.Length; i++)
                if (data[offset + i] != expected[i]) return false;
            return true;
        }

        private static long Little(byte[] data, int offset)
        {
            long value = 0;
            for (int i = 7; i >= 0; i--) value = (value << 8) | data[offset + i];
            return value;
        }
    }
}
