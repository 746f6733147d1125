/*
 * Keeps a download queue on disk. Each job has its own folder under the root, named by a GUID,
 * holding job.xml metadata, the release.nzb manifest and checkpoint data. order.xml records the
 * queue order and paused.flag records the paused state. The constructor rebuilds Jobs from these
 * folders, finishes interrupted removals, turns states left by a shutdown into ones the user can
 * act on, and then applies the saved order. The mutating methods stage each XML write in a .tmp
 * file before replacing or moving it into place, and they update Jobs only after the write
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace AlnoTec
{
    internal sealed class JobStore
    {
        /// <summary>
        /// Byte cap enforced while Stage copies the manifest in.
        /// </summary>
        internal const int MaxManifest = 64 * 1024 * 1024;
        private readonly string root;
        private readonly string pauseMarker;
        /// <summary>
        /// On disk these jobs still say Running. A restart while paused finds them again, and
        /// SetPaused(false) saves their Queued state.
        /// </summary>
        private readonly List<Job> recoveredWhilePaused = new List<Job>();
        internal readonly List<Job> Jobs = new List<Job>();
        internal bool IsPaused { get; private set; }
        /// <summary>
        /// Stays null unless a read failed; a later failure overwrites an earlier message.
        /// </summary>
        internal string ReadWarning;

        internal JobStore(string directory)
        {
            root = directory;
            pauseMarker = Path.Combine(root, "paused.flag");
            // A missing root gives an empty, unpaused queue; SetPaused and Stage create the
            // directory later.
            if (!Directory.Exists(root)) return;
            IsPaused = File.Exists(pauseMarker);
            foreach (string folder in Directory.GetDirectories(root))
            {
                Guid parsedId;
                // Only folders named as 32 hex digits without hyphens are loaded, and Id is
                // re-formatted from the parsed GUID.
                if (!Guid.TryParseExact(Path.GetFileName(folder), "N", out parsedId)) continue;
                try
                {
                    XElement element;
                    using (XmlReader raw = XmlReader.Create(Path.Combine(folder, "job.xml"), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32768 }))
                        element = XElement.Load(raw);
                    // A missing element gives a null string, except created, whose DateTime cast
                    // throws so the entry is skipped by the catch below.
                    var job = new Job
                    {
                        Id = parsedId.ToString("N"),
                        Title = (string)element.Element("title"),
                        State = (string)element.Element("state"),
                        Note = (string)element.Element("note"),
                        Output = (string)element.Element("output"),
                        RevealFile = (string)element.Element("reveal"),
                        RetryDigest = (string)element.Element("retryDigest"),
                        Created = (DateTime)element.Element("created")
                    };
                    int storedPercent;
                    // Out-of-range values are clamped, e.g. 150 becomes 100 and -5 becomes 0;
                    // unparseable text leaves the default.
                    if (int.TryParse((string)element.Element("percent"), out storedPercent)) job.Percent = Math.Max(0, Math.Min(100, storedPercent));
                    // A Removing state means deletion began but did not finish, so it is retried
                    // here. On success, continue drops the job from the queue; on failure, the job
                    // stays listed as Removal pending, in memory only.
                    if (job.State == "Removing")
                    {
                        try { RemoveFiles(job); continue; }
                        catch (IOException) { job.State = "Removal pending"; }
                        catch (UnauthorizedAccessException) { job.State = "Removal pending"; }
                        job.Note = "Close anything using this queue entry, then click Remove.";
                    }
                    // Running jobs found while paused, and jobs that were pausing, go back to
                    // Queued so they wait for the user.
                    if (job.State == "Pausing" || IsPaused && job.State == "Running")
                    {
                        if (job.State == "Running") recoveredWhilePaused.Add(job);
                        job.State = "Queued"; job.Note = "";
                    }
                    else if (job.State == "Running")
                    {
                        // An empty output means the stop happened while downloading; otherwise the
                        // downloaded files are kept for a retry of extraction.
                        if (string.IsNullOrWhiteSpace(job.Output)) { job.State = "Interrupted"; job.Note = "AlnoTec closed during this download. Retry to start it again."; }
                        else { job.State = "Needs attention"; job.Note = "AlnoTec closed during extraction. Retry using the downloaded files."; }
                    }
                    Jobs.Add(job);
                }
                catch (Exception) { ReadWarning = "Some saved queue entries could not be read. Their files are still in the local queue folder."; }
            }
            // Baseline order is creation time, with ties broken by ordinal Id so loading stays
            // deterministic.
            Jobs.Sort((a, b) => { int order = a.Created.CompareTo(b.Created); return order == 0 ? string.CompareOrdinal(a.Id, b.Id) : order; });
            string orderPath = Path.Combine(root, "order.xml");
            if (File.Exists(orderPath))
            {
                try
                {
                    using (XmlReader reader = XmlReader.Create(orderPath, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536 }))
                    {
                        Dictionary<string, Job> byId = Jobs.ToDictionary(j => j.Id);
                        var ordered = new List<Job>();
                        // Ids not on disk are ignored, and a repeated id matches only once because
                        // it is taken out of byId.
                        foreach (XElement entry in XElement.Load(reader).Elements("id"))
                        {
                            Job found;
                            if (byId.TryGetValue(entry.Value, out found))
                            {
                                ordered.Add(found);
                                byId.Remove(entry.Value);
                            }
                        }
                        // Jobs missing from order.xml follow in their creation order; for example,
                        // order A,C with jobs A,B,C by creation gives A,C,B.
                        ordered.AddRange(Jobs.Where(j => byId.ContainsKey(j.Id)));
                        Jobs.Clear(); Jobs.AddRange(ordered);
                    }
                }
                catch (Exception) { ReadWarning = "The saved queue order could not be read. Waiting items are ordered by when they were added."; }
            }
        }

        internal void SetPaused(bool paused)
        {
            // Setting the same state is a no-op. IsPaused changes only after the file work
            // succeeds, so a throw leaves it as it was.
            if (paused == IsPaused) return;
            if (paused)
            {
                Directory.CreateDirectory(root);
                // CreateNew throws if the marker already exists.
                using (FileStream marker = File.Open(pauseMarker, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { }
            }
            else
            {
                // Saves only recovered jobs still queued, so their Queued state is written before
                // the marker goes away.
                foreach (Job job in recoveredWhilePaused.Where(Jobs.Contains)) Save(job);
                File.Delete(pauseMarker);
                recoveredWhilePaused.Clear();
            }
            IsPaused = paused;
        }

        private void StoreOrder(List<Job> order)
        {
            string destination = Path.Combine(root, "order.xml");
            string staged = destination + ".tmp";
            new XElement("order", order.Select(j => new XElement("id", j.Id))).Save(staged);
            if (File.Exists(destination)) File.Replace(staged, destination, null); else File.Move(staged, destination);
            // Jobs is replaced only after order.xml has been written.
            Jobs.Clear(); Jobs.AddRange(order);
        }
        internal void Append(Job job)
        {
            // A duplicate append is ignored.
            if (Jobs.Contains(job)) return;
            var order = Jobs.ToList(); order.Add(job);
            // If the order cannot be written, the staged files are removed. If that also fails,
            // the job stays listed as Removal pending so the user can clear it. Either way the
            // original exception is rethrown.
            try { StoreOrder(order); } catch { try { MarkRemoving(job); RemoveFiles(job); } catch { job.State = "Removal pending"; job.Note = "The import could not be saved. Click Remove to clear this entry."; Jobs.Add(job); } throw; }
        }
        internal bool MovePriority(Job job, Job target, bool after)
        {
            // For example, with A,B,C, moving C before A gives C,A,B, and moving A after B gives
            // B,A,C.
            if (job == target || !Jobs.Contains(job) || !Jobs.Contains(target)) return false;
            var order = Jobs.ToList();
            order.Remove(job);
            order.Insert(order.IndexOf(target) + (after ? 1 : 0), job);
            // A move that leaves the order unchanged, such as A before B in A,B,C, writes nothing
            // and returns false.
            if (order.SequenceEqual(Jobs)) return false;
            StoreOrder(order);
            return true;
        }
        internal void MoveToEnd(Job job)
        {
            // Nothing is written when the queue is empty or the job is already last.
            if (Jobs.Count == 0 || Jobs[Jobs.Count - 1] == job) return;
            var order = Jobs.ToList();
            order.Remove(job);
            order.Add(job);
            StoreOrder(order);
        }
        internal string Manifest(Job j) { return Path.Combine(root, j.Id, "release.nzb"); }
        internal DownloadCheckpoint Checkpoint(Job job) { return new DownloadCheckpoint(Path.Combine(root, job.Id)); }

        internal Job Stage(string title, Stream source)
        {
            var job = new Job { Id = Guid.NewGuid().ToString("N"), Title = CleanTitle(title), State = "Queued", Created = DateTime.UtcNow };
            string folder = Path.Combine(root, job.Id); Directory.CreateDirectory(folder);
            try
            {
                using (FileStream target = new FileStream(Manifest(job), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[32768]; int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The check runs before each write. With 10 bytes left under the cap, a
                        // 32768-byte read throws and nothing more is written.
                        if (target.Length + read > MaxManifest) throw new InvalidDataException("This NZB exceeds the 64 MiB manifest limit.");
                        target.Write(buffer, 0, read);
                    }
                }
                // The parse result is discarded here; any exception it throws reaches the catch,
                // which deletes the staged folder.
                DownloadEngine.ReadNzb(Manifest(job));
                // Stage does not add the job to Jobs or order.xml; Append does that.
                Save(job);
                return job;
            }
            catch { RemoveFiles(job); throw; }
        }
        private static string CleanTitle(string raw)
        {
            // Control characters are dropped and the first 240 kept before trimming, so an empty
            // or blank title becomes Untitled NZB.
            string text = new string((raw ?? "").Where(c => !char.IsControl(c)).Take(240).ToArray()).Trim();
            return text.Length > 0 ? text : "Untitled NZB";
        }
        internal void Save(Job job)
        {
            var element = new XElement("job", new XElement("title", job.Title), new XElement("state", job.State),
                new XElement("created", job.Created.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)),
                new XElement("note", job.Note ?? ""), new XElement("output", job.Output ?? ""), new XElement("percent", job.Percent));
            // Empty reveal and retryDigest values are left out, and they load back as null.
            if (!string.IsNullOrEmpty(job.RevealFile)) element.Add(new XElement("reveal", job.RevealFile));
            if (!string.IsNullOrEmpty(job.RetryDigest)) element.Add(new XElement("retryDigest", job.RetryDigest));
            string destination = Path.Combine(root, job.Id, "job.xml"), staged = destination + ".tmp";
            element.Save(staged);
            if (File.Exists(destination)) File.Replace(staged, destination, null); else File.Move(staged, destination);
        }
        private void RemoveFiles(Job job)
        {
            string folder = Path.Combine(this.root, job.Id);
            if (!Directory.Exists(folder)) return;
            // A folder that is a reparse point is refused rather than followed.
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("The queue entry is a redirected folder and could not be removed.");
            }
            Checkpoint(job).Discard();
            // Deletes only these known files; File.Delete does not throw for a missing file.
            foreach (string name in new[] { "job.xml.tmp", "release.nzb", "job.xml" }) File.Delete(Path.Combine(folder, name));
            // The folder is deleted only when empty, so any other files keep it in place.
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        }
        internal void MarkRemoving(Job job)
        {
            // Saving Removing before any deletion lets the constructor resume a removal cut short.
            if ((File.GetAttributes(Path.Combine(root, job.Id)) & FileAttributes.ReparsePoint) != 0) throw new IOException("The queue entry is a redirected folder and could not be removed.");
            if (job.State == "Removing") return;
            string oldState = job.State; job.State = "Removing";
            // If the save fails, the previous state is restored in memory before rethrowing.
            try { Save(job); } catch { job.State = oldState; throw; }
        }
        internal void Remove(Job job)
        {
            // If file removal throws, the job stays in Jobs. Removing the last job also deletes
            // order.xml and its temp file.
            if (Directory.Exists(Path.Combine(root, job.Id))) { MarkRemoving(job); RemoveFiles(job); }
            Jobs.Remove(job); if (Jobs.Count == 0 && Directory.Exists(root)) { File.Delete(Path.Combine(root, "order.xml.tmp")); File.Delete(Path.Combine(root, "order.xml")); }
        }
    }
}
