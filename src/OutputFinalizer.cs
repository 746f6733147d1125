/*
 * Assembles a job's final output folder from staged downloads and extracted archive folders. Each
 * file is classified by its content signature and by its declared, hinted or staged name, and its
 * output name is chosen the same way. Prepare is the entry point. It turns every surviving file
 * into an Item through Describe, drops artwork and junk when the release holds media, flattens
 * archive nesting, and names opaque media after the job title. It then hard-links or copies
 * everything into a fresh publish folder, using Available to avoid name collisions.
 * HasMediaPayload and ArchiveNames are separate queries over staged files that share the same
 * signature and naming rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AlnoTec
{
    // Builds the final release folder from verified staged files and extracted archives.
    internal static class OutputFinalizer
    {
        /// <summary>
        /// Prepare treats a false return as a signal to fall back to a streamed copy. A successful
        /// hard link shares the source's data, so no bytes are duplicated.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLink(string newName, string existingName, IntPtr reserved);

        /// <summary>
        /// Matched case-insensitively, both against name extensions and against extensions returned
        /// by Signature. The ISO brands .avif and .heic are absent here but present in raster, so
        /// such files count as images rather than media.
        /// </summary>
        private static readonly HashSet<string> mediaExtensions = new HashSet<string>(
            ".mp4 .m4v .m4a .mov .mkv .mka .webm .avi .wmv .asf .mpg .mpeg .m2v .ts .m2ts .mts .vob .flv .ogv .3gp .3g2 .mp3 .mp2 .aac .ac3 .eac3 .dts .flac .wav .wma .opus .ogg .oga .aiff .aif .ape .alac"
            .Split(' '), StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Matches a whole stem of 16 or more hex digits, a GUID-shaped hex group, or 10 or more
        /// decimal digits. For example, "3f2a9c0d1e4b5a67" matches but "IMG_0012" does not.
        /// </summary>
        private static readonly Regex hashName = new Regex(
            @"^(?:[a-f0-9]{16,}|[a-f0-9]{8}(?:-[a-f0-9]{4}){3}-[a-f0-9]{12}|[0-9]{10,})$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Anchored at the end, so it matches ".part3.rar", ".rar", ".r00" to ".r99" (exactly two
        /// digits), ".zip" and ".7z" suffixes only.
        /// </summary>
        private static readonly Regex packedName = new Regex(
            @"(?:\.part\d+\.rar|\.rar|\.r\d{2}|\.zip|\.7z)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Labels that mark thumbnails, screenshots and cover artwork in file and folder names.
        private const string thumbnailLabels = @"thumb(?:nail)?s?|screen[ ._-]*shots?|contact[ ._-]*sheets?";
        /// <summary>
        /// These words count only at the start of a stem or after a dot, underscore or hyphen.
        /// Thumbnail labels, by contrast, may follow any character that is not a letter or digit.
        /// </summary>
        private const string artworkLabels = @"screens?|previews?|covers?|posters?|fanart|artwork";
        /// <summary>
        /// Matches, for example, "show thumb 01", "thumbs_001", "poster2", "album.cover" and "front
        /// cover". It does not match "moviecover", because an artwork label needs a start or a
        /// separator before it.
        /// </summary>
        private static readonly Regex artName = new Regex(
            @"(?:^|[^\p{L}\d])(?:" + thumbnailLabels + @")(?:[ ._#-]*\d+)?$|^(?:" + thumbnailLabels + @")[._-]|(?:^|[._-]\s*)(?:" + artworkLabels + @")(?:[ ._#-]*\d+)?$|^cover[ ._-]*(?:front|back)$|^(?:front|back|album)[ ._-]*cover$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a whole folder segment such as "Screens" or "thumbnails", never a segment that
        /// merely contains a label.
        /// </summary>
        private static readonly Regex artFolder = new Regex(
            @"^(?:" + thumbnailLabels + @"|" + artworkLabels + @")$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Camera-style or placeholder stems such as "IMG_0042", "image" or "file-3".
        /// </summary>
        private static readonly Regex genericImageName = new Regex(
            @"^(?:image|img|file|picture)[ ._-]*\d*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Extensions that Signature can return for images. Describe uses this set to set
        /// Item.Image, and images never receive a media Type.
        /// </summary>
        private static readonly HashSet<string> raster = new HashSet<string>(
            ".jpg .png .gif .webp .bmp .tif .avif .heic".Split(' '), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Judged by extension alone, so "movie" with no extension is not playable, and neither is
        /// a null or empty path.
        /// </summary>
        internal static bool IsPlayable(string path)
        {
            return !string.IsNullOrEmpty(path) && mediaExtensions.Contains(Path.GetExtension(path));
        }

        /// <summary>
        /// Checks only the name's suffix against packedName; no content is read.
        /// </summary>
        internal static bool IsArchiveName(string name)
        {
            return packedName.IsMatch(name);
        }

        // True when a non-empty, non-recovery file is media by its declared name or its content.
        internal static bool HasMediaPayload(IEnumerable<string> files,
                                             Par2Integrity.Verification verification)
        {
            // Returns on the first hit. Every file not skipped is opened, once for its length and
            // once by Signature.
            foreach (var file in files)
            {
                if (verification.RecoveryFiles.Contains(file)) continue;
                if (new FileInfo(file).Length == 0) continue;
                string declared;
                // A missing entry leaves declared null, so the staged path's own extension is
                // tested instead. The content signature is checked either way.
                verification.OriginalNames.TryGetValue(file, out declared);
                if (IsPlayable(declared ?? file) || mediaExtensions.Contains(Signature(file))) return true;
            }
            return false;
        }

        /// <summary>
        /// Examples: "a1b2c3d4e5f6a7b8" is opaque through hashName, and "Movie2023Final1080p" (19
        /// characters, mixed, with upper case) is opaque too. "holiday2019photoalbum" (21
        /// characters, all lower case) is not, and any stem containing a space or dot is not.
        /// </summary>
        private static bool Opaque(string name)
        {
            string stem = Path.GetFileNameWithoutExtension(name);
            if (hashName.IsMatch(stem)) return true;
            // A long alphanumeric stem counts as opaque when it mixes digits and letters
            // and has upper case or is very long.
            if (stem.Length < 16 || stem.Any(c => !char.IsLetterOrDigit(c))) return false;
            return stem.Any(char.IsDigit) && stem.Any(char.IsLetter)
                && (stem.Any(char.IsUpper) || stem.Length >= 24);
        }

        /// <summary>
        /// Box types accepted before ftyp. Any other leading type makes IsoMediaSignature give up,
        /// and Signature uses the same test to decide whether to try the walk at all.
        /// </summary>
        private static bool IsoPrefix(string type)
        {
            return type == "free" || type == "skip" || type == "wide" || type == "mdat"
                || type == "moov" || type == "uuid";
        }

        /// <summary>
        /// Folds count bytes with the most significant first. For example, 00 00 00 20 gives 32; a
        /// count of up to 8 fits in a ulong.
        /// </summary>
        private static ulong BigEndian(byte[] bytes, int offset, int count)
        {
            ulong value = 0;
            for (int i = 0; i < count; i++) value = (value << 8) | bytes[offset + i];
            return value;
        }

        // Walks a bounded number of ISO-BMFF boxes until ftyp and maps its brand.
        private static string IsoMediaSignature(string path)
        {
            // Each box starts with a 4-byte size and a 4-byte type. A size of 1 means a 64-bit
            // size follows, making a 16-byte header; a size of 0 means the box runs to the end of
            // the file. Example: a "free" box of size 16 followed by an ftyp of size 24 moves the
            // offset to 16, then reads the brand there.
            using (var file = File.OpenRead(path))
            {
                var header = new byte[16];
                long offset = 0;
                for (int boxes = 0; boxes < 64 && file.Length - offset >= 8; boxes++)
                {
                    file.Position = offset;
                    if (file.Read(header, 0, 8) != 8) return "";
                    string type = Encoding.ASCII.GetString(header, 4, 4);
                    if (type != "ftyp" && !IsoPrefix(type)) return "";
                    ulong size = BigEndian(header, 0, 4);
                    int headerSize = 8;
                    if (size == 1)
                    {
                        if (file.Read(header, 8, 8) != 8) return "";
                        size = BigEndian(header, 8, 8);
                        headerSize = 16;
                    }
                    else if (size == 0) size = (ulong)(file.Length - offset);
                    // The size must cover its own header and fit in the bytes that remain,
                    // otherwise the file is not treated as ISO media.
                    if (size < (ulong)headerSize || size > (ulong)(file.Length - offset)) return "";
                    // A uuid box needs room for its 16-byte extended type after the header.
                    if (type == "uuid" && size < (ulong)(headerSize + 16)) return "";
                    if (type == "ftyp")
                    {
                        // The read happens right after the header, because the stream position is
                        // already there. The ftyp box must hold the major brand and minor version,
                        // and its payload length must be a multiple of 4.
                        if (size < (ulong)(headerSize + 8) || (size - (ulong)headerSize) % 4 != 0 || file.Read(header, 0, 8) != 8) return "";
                        // Only the major brand is examined. Any brand not listed falls back to
                        // ".mp4".
                        string brand = Encoding.ASCII.GetString(header, 0, 4);
                        if (brand == "qt  ") return ".mov";
                        if (brand == "M4A " || brand == "M4B ") return ".m4a";
                        if (brand == "M4V ") return ".m4v";
                        if (brand == "avif" || brand == "avis") return ".avif";
                        if (brand == "mif1" || brand == "heic" || brand == "heix") return ".heic";
                        return ".mp4";
                    }
                    // For a size-0 box this moves to the end of the file, so the loop stops on the
                    // remaining-bytes test.
                    offset += (long)size;
                }
            }
            return "";
        }

        /// <summary>
        /// Reads up to the first 1024 bytes and tries the checks in a fixed order, where the first
        /// match wins. An empty file or an unknown format gives "". The results are lowercase
        /// extensions that line up with mediaExtensions, raster and packedName.
        /// </summary>
        private static string Signature(string path)
        {
            var head = new byte[1024];
            int length;
            using (var file = File.OpenRead(path)) length = file.Read(head, 0, head.Length);
            if (length >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF) return ".jpg";
            if (length >= 8 && head[0] == 0x89 && Encoding.ASCII.GetString(head, 1, 7) == "PNG\r\n\x1A\n") return ".png";
            if (length >= 6 && (Encoding.ASCII.GetString(head, 0, 6) == "GIF87a" || Encoding.ASCII.GetString(head, 0, 6) == "GIF89a")) return ".gif";
            // Besides the two-letter start, the four bytes at offset 6 must be zero and the value
            // at offset 10 must be at least 26. Both are read with BitConverter in the machine's
            // byte order.
            if (length >= 26 && head[0] == 0x42 && head[1] == 0x4D && BitConverter.ToUInt32(head, 6) == 0
                && BitConverter.ToUInt32(head, 10) >= 26) return ".bmp";
            if (length >= 8 && (Encoding.ASCII.GetString(head, 0, 4) == "II*\0" || Encoding.ASCII.GetString(head, 0, 4) == "MM\0*")) return ".tif";
            // The ISO walk reopens the file. If it fails, the remaining checks still run.
            if (length >= 8)
            {
                string type = Encoding.ASCII.GetString(head, 4, 4);
                if (type == "ftyp" || IsoPrefix(type))
                {
                    string isoSignature = IsoMediaSignature(path);
                    if (isoSignature != "") return isoSignature;
                }
            }
            if (length >= 4 && head[0] == 0x1A && head[1] == 0x45 && head[2] == 0xDF && head[3] == 0xA3)
            {
                // The rest of the header is scanned as text. "webm" is checked first, so a header
                // mentioning both names yields ".webm".
                string ascii = Encoding.ASCII.GetString(head, 4, length - 4);
                if (ascii.Contains("webm")) return ".webm";
                if (ascii.Contains("matroska")) return ".mkv";
            }
            if (length >= 12 && Encoding.ASCII.GetString(head, 0, 4) == "RIFF")
            {
                string form = Encoding.ASCII.GetString(head, 8, 4);
                if (form == "AVI ") return ".avi";
                if (form == "WAVE") return ".wav";
                if (form == "WEBP") return ".webp";
            }
            if (length >= 4 && Encoding.ASCII.GetString(head, 0, 4) == "fLaC") return ".flac";
            if (length >= 4 && Encoding.ASCII.GetString(head, 0, 4) == "OggS")
                // An Opus codec identifier is evidence; ordinary Ogg remains Vorbis.
                return Encoding.ASCII.GetString(head, 0, length).Contains("OpusHead") ? ".opus" : ".ogg";
            // The archive checks come last, after all media and image formats. The zip test
            // accepts either of two four-byte starts.
            if (length >= 6 && head[0] == 0x37 && head[1] == 0x7A && head[2] == 0xBC && head[3] == 0xAF && head[4] == 0x27 && head[5] == 0x1C) return ".7z";
            if (length >= 7 && Encoding.ASCII.GetString(head, 0, 4) == "Rar!" && head[4] == 0x1A && head[5] == 0x07) return ".rar";
            if (length >= 4 && head[0] == 0x50 && head[1] == 0x4B && (head[2] == 0x03 && head[3] == 0x04 || head[2] == 0x05 && head[3] == 0x06)) return ".zip";
            return "";
        }

        // Gives archives whose staged name hides their kind a usable archive name,
        // taken from the declared name or the hint, or built from the staged name.
        internal static Dictionary<string, string> ArchiveNames(IEnumerable<string> files,
            IDictionary<string, string> original, IDictionary<string, string> hints)
        {
            // Maps each staged path to its new archive name, case-insensitively. Files that need
            // no new name are left out.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                string declared, hint;
                original.TryGetValue(file, out declared);
                hints.TryGetValue(file, out hint);
                string extension = Path.GetExtension(name).ToLowerInvariant();
                // A readable declared name with an extension that is not already an archive name
                // is used as it is, so no name is produced for it.
                if (declared != null && !Opaque(declared) && !packedName.IsMatch(declared) && Path.HasExtension(declared)) continue;
                // Zip-based document and package formats keep their own names.
                if (new[] { ".docx", ".pptx", ".xlsx", ".epub", ".jar", ".apk", ".cbz", ".odt" }.Contains(extension)) continue;
                // A packed declared or hinted name lets even a normally named staged file through
                // to the content check.
                bool hintedPack = hint != null && packedName.IsMatch(hint);
                bool stagedPack = packedName.IsMatch(name);
                bool declaredPack = declared != null && packedName.IsMatch(declared);
                // Without a packed declared or hinted name, only extensionless or opaque
                // staged names are considered.
                if (!declaredPack && !hintedPack && (stagedPack || (extension != "" && !Opaque(name)))) continue;
                // The content is read only after the name filters, so most files are never opened
                // here.
                string signature = Signature(file);
                // Only rar, zip and 7z content qualifies; other signatures, including "", skip the
                // file.
                if (signature != ".rar" && signature != ".zip" && signature != ".7z") continue;
                // The declared name is tried before the hint. A candidate is accepted when it ends
                // in the detected kind or, for rar content, is a ".r01"-style volume. For example,
                // with rar content the hint "show.r01" is taken but "show.zip" is not.
                foreach (var candidate in new[] { declared, hint })
                    if (candidate != null && packedName.IsMatch(candidate) &&
                        (candidate.EndsWith(signature, StringComparison.OrdinalIgnoreCase)
                         || (signature == ".rar" && Regex.IsMatch(candidate, @"\.r\d{2}$", RegexOptions.IgnoreCase))))
                    { result[file] = candidate; break; }
                // Without a matching name, an opaque archive is named after its staged name.
                if (!result.ContainsKey(file) && !stagedPack && (extension == "" || Opaque(name))
                    && declared == null && (hint == null || !Path.HasExtension(hint)))
                    result[file] = OutputNames.JobName(name) + signature;
            }
            // An opaque staged file with zip content and no declared name or extended hint gets
            // OutputNames.JobName of its staged name plus ".zip".
            return result;
        }

        // An image is release artwork when its name or hint looks like artwork, matches
        // a media name, or it lies in an artwork folder.
        private static bool ReleaseArtwork(Item item, HashSet<string> mediaNames)
        {
            // Non-images are never artwork. mediaNames holds the base name and each media name
            // with and without its extension, so "Movie.jpg" beside "Movie.mkv" is removed.
            if (!item.Image) return false;
            foreach (var name in new[] { item.Name, item.ImageHint })
            {
                if (name == null) continue;
                var stem = Path.GetFileNameWithoutExtension(name);
                if (artName.IsMatch(stem) || string.Equals(stem, "folder", StringComparison.OrdinalIgnoreCase)
                    || mediaNames.Contains(stem)) return true;
            }
            // Prepare calls this before TrimArchiveFolders, so Folder is still relative to the
            // extraction root. A staged item's empty Folder never matches artFolder.
            return item.Folder.Split(Path.DirectorySeparatorChar).Any(artFolder.IsMatch);
        }

        // True when the name is valid and its extension denotes the detected image format.
        private static bool MatchesImageFormat(string name, string format)
        {
            // Alias spellings are normalised to Signature's forms. For example, "cover.jpeg"
            // matches ".jpg", while "cover.png" does not.
            if (!OutputNames.Valid(name)) return false;
            string extension = Path.GetExtension(name).ToLowerInvariant();
            switch (extension)
            {
                case ".jpeg": case ".jpe": case ".jfif": extension = ".jpg"; break;
                case ".tiff": extension = ".tif"; break;
                case ".heif": extension = ".heic"; break;
            }
            return extension == format;
        }

        // Small checksum lists, NZB files and release info files are removed.
        private static bool Junk(Item item)
        {
            // Only .sfv, .nfo and .nzb names of at most 1 MiB are examined, and only their first
            // 8192 characters are read.
            string extension = Path.GetExtension(item.Name).ToLowerInvariant();
            var size = new FileInfo(item.Source).Length;
            if (size > 1048576 || (extension != ".sfv" && extension != ".nfo" && extension != ".nzb")) return false;
            string text;
            using (var reader = File.OpenText(item.Source))
            {
                var buffer = new char[8192];
                text = new string(buffer, 0, reader.Read(buffer, 0, buffer.Length));
            }
            if (extension == ".sfv")
                return Regex.IsMatch(text, @"(?m)^[^;\r\n][^\r\n]*[ \t][0-9a-fA-F]{8}\s*$");
            // Needs both an nzb root tag and a file element within the text that was read.
            if (extension == ".nzb") return Regex.IsMatch(text, @"<nzb(?:\s|>)") && text.Contains("<file ");
            // Markup-looking .nfo text is kept. Otherwise a line such as "Release Name:" or "Video
            // Codec ..." marks it as junk.
            return !text.TrimStart().StartsWith("<") && Regex.IsMatch(text,
                @"(?im)^\s*(?:release[ ._-]*(?:date|name)|video[ ._-]*codec|audio[ ._-]*bitrate)\s*[:.]+");
        }

        /// <summary>
        /// Depth-first walk using an explicit stack that yields files only, in no sorted order.
        /// Because the method is lazy, the IOException for a reparse point is raised while the
        /// caller enumerates.
        /// </summary>
        private static IEnumerable<string> Under(string root)
        {
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var directory = pending.Pop();
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
                {
                    var attributes = File.GetAttributes(entry);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("A redirected entry prevented output cleanup.");
                    if ((attributes & FileAttributes.Directory) != 0) pending.Push(entry);
                    else yield return entry;
                }
            }
        }

        /// <summary>
        /// Source is the path on disk and Name is the output file name. Folder is the output
        /// subfolder, relative to the extraction root or "" for staged files, and ArchiveRoot is
        /// null for staged files. Type is a media extension or "". Rename marks opaque media to be
        /// named after the title.
        /// </summary>
        private sealed class Item
        {
            internal string Source, Name, Folder, ArchiveRoot, Type, ImageHint;
            internal bool Rename, Image;
        }

        /// <summary>
        /// Example: a 20-hex-digit staged name with mkv content and the hint "Show.S01E01.mkv"
        /// takes the hint as its name, with Type ".mkv" and Rename false. Without the hint, Type is
        /// ".mp4" for mp4 content, Rename is true, and Prepare names it later.
        /// </summary>
        private static Item Describe(string path, string archiveRoot,
            IDictionary<string, string> originals, IDictionary<string, string> hints)
        {
            var name = Path.GetFileName(path);
            string declared, hint;
            originals.TryGetValue(path, out declared);
            hints.TryGetValue(path, out hint);
            string signature = Signature(path);
            bool image = raster.Contains(signature);
            // Only images with opaque or generic names may take a hint name. Other images keep
            // their own name unless a readable declared name exists.
            bool artwork = image
                && (Opaque(name) || genericImageName.IsMatch(Path.GetFileNameWithoutExtension(name)));
            bool declaredValid = OutputNames.Valid(declared) && !Opaque(declared);
            // A readable declared name wins; otherwise a readable hint whose extension
            // matches the content replaces an opaque or extensionless name.
            if (declaredValid) name = declared;
            else if (!image || artwork)
            {
                if ((Opaque(name) || Path.GetExtension(name) == "") && hint != null
                    && OutputNames.Valid(hint) && !Opaque(hint) && signature != ""
                    && string.Equals(Path.GetExtension(hint), signature,
                        StringComparison.OrdinalIgnoreCase))
                    name = hint;
            }
            string nameType = IsPlayable(name) ? Path.GetExtension(name).ToLowerInvariant() : "";
            // Kept so ReleaseArtwork can judge the hint, but only when its extension matches the
            // detected image format.
            string imageHint = artwork && !declaredValid && MatchesImageFormat(hint, signature) ? hint : null;
            // Images never get a Type. A non-image whose content is unrecognised still counts as
            // media if its chosen name is playable.
            string type = image ? "" : (mediaExtensions.Contains(signature) ? signature : nameType);
            // Keep the more specific audio/video label of the same container family.
            if (type == ".mp4" && (nameType == ".m4v" || nameType == ".m4a")) type = nameType;
            if (type == ".mkv" && nameType == ".mka") type = nameType;
            // For example, "clip.avi" with mkv content and a readable name becomes "clip.mkv". An
            // opaque name keeps its stem here because Prepare renames it.
            bool rename = type != "" && Opaque(name);
            if (!rename && type != "" && nameType != type)
                name = Path.GetFileNameWithoutExtension(name) + type;
            // Under yields paths that start with the root, so skipping the root plus one separator
            // leaves the path relative to the root.
            string archiveParent = archiveRoot != null
                ? Path.GetDirectoryName(path.Substring(archiveRoot.Length + 1)) ?? "" : "";
            return new Item { Source = path, ArchiveRoot = archiveRoot,
                Folder = archiveParent, Name = name, Rename = rename, Type = type, Image = image, ImageHint = imageHint };
        }

        // Per extraction root, folders are made relative to the deepest folder that
        // holds all of its retained files.
        private static void TrimArchiveFolders(List<Item> retained)
        {
            // Climbs from the first item's directory until every Source lies below it. For
            // example, X\Rel\Show\a.mkv and X\Rel\Show\Subs\a.srt get the folders "" and "Subs".
            foreach (var group in retained.Where(i => i.ArchiveRoot != null)
                .GroupBy(i => i.ArchiveRoot, StringComparer.OrdinalIgnoreCase))
            {
                var common = Path.GetDirectoryName(group.First().Source);
                while (!group.All(i => i.Source.StartsWith(common + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)))
                    common = Path.GetDirectoryName(common);
                foreach (var item in group)
                    item.Folder = Path.GetDirectoryName(item.Source.Substring(common.Length + 1)) ?? "";
            }
        }

        // Builds the publish folder inside scratch from staged files and extraction roots.
        internal static string Prepare(string scratch, string title, IEnumerable<string> staged,
            Par2Integrity.Verification verification, IDictionary<string, string> hints,
            DownloadResult extraction, CancellationToken token)
        {
            // A DownloadResult flagged as needing attention stops finalisation before any file is
            // touched.
            if (extraction.NeedsAttention) throw new InvalidOperationException("Incomplete extraction cannot be finalized.");
            var consumed = new HashSet<string>(extraction.ConsumedArchives, StringComparer.OrdinalIgnoreCase);
            // Consumed archives and recovery files never reach the output; everything else staged
            // is described.
            var retained = staged.Where(p => !consumed.Contains(p) && !verification.RecoveryFiles.Contains(p))
                .Select(p => Describe(p, null, verification.OriginalNames, hints)).ToList();
            foreach (var folder in extraction.ExtractedFolders)
            {
                var paths = Under(folder).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
                // Each extraction folder gets its own verification pass. Its RecoveryFiles and
                // OriginalNames are then used exactly as for staged files.
                var inside = Par2Integrity.Verify(paths, new string[0], token, null);
                foreach (var path in paths.Where(p => !inside.RecoveryFiles.Contains(p)))
                {
                    token.ThrowIfCancellationRequested();
                    retained.Add(Describe(path, folder, inside.OriginalNames, hints));
                }
            }
            // Reached when nothing survived, for example when every staged file was consumed or
            // was a recovery file.
            if (retained.Count == 0)
                throw new InvalidDataException("No final payload could be identified. Source files have been retained.");

            // Sorting by Source fixes the order of the numbers given to renamed media.
            var media = retained.Where(f => f.Type != "")
                .OrderBy(f => f.Source, StringComparer.OrdinalIgnoreCase).ToList();
            string baseName = OutputNames.JobName(title);
            // A title such as "Show.mkv" would otherwise yield "Show.mkv.mkv".
            if (IsPlayable(baseName)) baseName = Path.GetFileNameWithoutExtension(baseName);
            if (media.Count > 0)
            {
                // Artwork and junk are only removed when the release contains media.
                var mediaNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { baseName };
                foreach (var file in media)
                {
                    mediaNames.Add(file.Name);
                    mediaNames.Add(Path.GetFileNameWithoutExtension(file.Name));
                }
                // Media items are never artwork, because artwork must be an image and images have
                // no Type.
                retained.RemoveAll(item => ReleaseArtwork(item, mediaNames) || Junk(item));
            }
            // Runs after removal, so discarded files cannot keep the common folder shallower than
            // needed.
            TrimArchiveFolders(retained);
            // The index counts all media, not only renamed items. With three media where the first
            // and third are opaque, they become "Title - 01.mkv" and "Title - 03.mp4"; a single
            // media file becomes "Title.mkv".
            for (int i = 0; i < media.Count; i++)
                if (media[i].Rename)
                    media[i].Name = baseName + (media.Count == 1 ? "" : " - " + (i + 1).ToString("00")) + media[i].Type;
            // The publish folder gets a name not yet taken inside scratch.
            var publish = Available(scratch, ".publish");
            Directory.CreateDirectory(publish);
            try
            {
                // Every folder is created first, including "" for the publish root itself.
                foreach (var folder in retained.Select(i => i.Folder).Distinct(StringComparer.OrdinalIgnoreCase))
                    Directory.CreateDirectory(Path.Combine(publish, folder));
                // Placing items in Source order makes collision suffixes repeatable. For example,
                // two root-level "info.txt" files become "info.txt" and "info (2).txt".
                foreach (var item in retained.OrderBy(i => i.Source, StringComparer.OrdinalIgnoreCase))
                {
                    token.ThrowIfCancellationRequested();
                    var parent = Path.Combine(publish, item.Folder);
                    var target = Available(parent, item.Name);
                    // The source files are left in place either way, and CreateNew makes the copy
                    // fail rather than overwrite a target that appeared meanwhile.
                    if (!CreateHardLink(target, item.Source, IntPtr.Zero))
                    {
                        // When a hard link is not possible, copy with cancellation checks.
                        using (var input = File.OpenRead(item.Source))
                        using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            var buffer = new byte[128 * 1024]; int count;
                            while ((count = input.Read(buffer, 0, buffer.Length)) != 0)
                            { token.ThrowIfCancellationRequested(); output.Write(buffer, 0, count); }
                        }
                    }
                }
                return publish;
            }
            catch
            {
                // The partial publish folder goes to OutputNames.RemoveScratch, and the original
                // exception, including cancellation, is rethrown.
                OutputNames.RemoveScratch(publish);
                throw;
            }
        }

        internal static string Available(string folder, string name)
        {
            // Appends " (n)" to the stem until the path is free.
            var target = Path.Combine(folder, name);
            // For example, with "a.txt" and "a (2).txt" present, the result is "a (3).txt".
            // Directories with the same name also count as taken.
            var stem = Path.GetFileNameWithoutExtension(name);
            var extension = Path.GetExtension(name);
            int number = 2;
            while (File.Exists(target) || Directory.Exists(target))
                target = Path.Combine(folder, stem + " (" + number++ + ")" + extension);
            return target;
        }
    }
}
