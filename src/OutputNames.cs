using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlnoTec
{
    // Names the program writes into an output folder, and removal of its working folders.
    internal static class OutputNames
    {
        private static readonly char[] forbidden = "<>:\"/\\|?*".ToCharArray();

        // A single file or folder name that Windows keeps as given and that cannot leave its
        // folder: no separators, no "." or "..", no device name, no trailing dot or space.
        internal static bool Valid(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 255) return false;
            if (name.IndexOfAny(forbidden) >= 0 || name.Any(c => c < ' ')) return false;
            // Windows drops a trailing dot or space, which also rules out "." and "..".
            char last = name[name.Length - 1];
            if (last == '.' || last == ' ') return false;
            return !Reserved(name);
        }

        // Device names stay devices whatever extension follows: "nul.txt" opens NUL.
        private static bool Reserved(string name)
        {
            int dot = name.IndexOf('.');
            string stem = (dot < 0 ? name : name.Substring(0, dot)).TrimEnd(' ').ToUpperInvariant();
            if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL") return true;
            return stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal)
                || stem.StartsWith("LPT", StringComparison.Ordinal)) && "123456789¹²³".IndexOf(stem[3]) >= 0;
        }

        // Makes a title into a valid name. Example: "Show: Part 1/2" gives "Show Part 1 2". The
        // 120-character cap leaves room for suffixes such as " (extracted)" or " - 01.mkv".
        internal static string JobName(string title)
        {
            var text = new string((title ?? "").Select(c => c < ' ' || Array.IndexOf(forbidden, c) >= 0 ? ' ' : c).ToArray());
            text = Regex.Replace(text, " {2,}", " ").Trim();
            if (text.Length > 120) text = text.Substring(0, char.IsHighSurrogate(text[119]) ? 119 : 120);
            text = text.TrimEnd('.', ' ');
            if (text.Length == 0) return "Download";
            return Reserved(text) ? "_" + text : text;
        }

        // Removes a working folder tree. A reparse point is removed as a link and never entered,
        // and a folder or entry that is already gone is not an error.
        internal static void RemoveScratch(string path)
        {
            try
            {
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.Directory) == 0) { File.Delete(path); return; }
                if ((attributes & FileAttributes.ReparsePoint) == 0)
                    foreach (var entry in Directory.EnumerateFileSystemEntries(path).ToList())
                        RemoveScratch(entry);
                Directory.Delete(path, false);
            }
            catch (DirectoryNotFoundException) { }
            catch (FileNotFoundException) { }
        }
    }
}
