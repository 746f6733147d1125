using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace AlnoTec
{
    // Moves finished output out of a job's working folders.
    internal static class OutputPublisher
    {
        // Moves each entry of the publish folder into the output folder under a free name and
        // returns the published paths. Example: "Name.mkv" beside an existing one becomes
        // "Name (2).mkv".
        internal static IList<string> Publish(string publish, string output, CancellationToken token)
        {
            var published = new List<string>();
            foreach (var entry in Directory.EnumerateFileSystemEntries(publish)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList())
            {
                token.ThrowIfCancellationRequested();
                bool folder = Directory.Exists(entry);
                for (;;)
                {
                    var target = OutputFinalizer.Available(output, Path.GetFileName(entry));
                    try
                    {
                        if (folder) Directory.Move(entry, target);
                        else File.Move(entry, target);
                        published.Add(target);
                        break;
                    }
                    // Another job sharing the output folder may take the name first; the next
                    // free name is tried then.
                    catch (IOException) when (File.Exists(target) || Directory.Exists(target)) { }
                }
            }
            return published;
        }

        // The folder a job that needs attention is kept in, as a full path, once it is confirmed
        // to be a regular folder rather than a redirected one.
        internal static string RecoveryDirectory(string folder)
        {
            if ((File.GetAttributes(folder) & (FileAttributes.Directory | FileAttributes.ReparsePoint))
                != FileAttributes.Directory)
                throw new IOException("The retained files are not in a regular folder.");
            return Path.GetFullPath(folder);
        }

        // Removes the job folder when nothing is left in it. The caller's guard holds the folder
        // with delete sharing, so Windows completes the removal when the guard is closed.
        internal static void RemoveEmptyDirectory(string folder, SafeFileHandle guard)
        {
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0
                || Directory.EnumerateFileSystemEntries(folder).Any()) return;
            try { Directory.Delete(folder, false); }
            catch (UnauthorizedAccessException ex) { throw new IOException(ex.Message, ex); }
        }
    }
}
