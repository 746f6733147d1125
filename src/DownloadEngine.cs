/*
 * Downloads the articles listed in an NZB manifest and turns them into finished output. ReadNzb
 * parses and checks the manifest, and SuggestedName and NfoCandidates choose file names and the
 * one kind of article that may be skipped. RunQueued and RunServers build the connection transport
 * and pass it to AssembleCore. AssembleCore stages parts in a scratch folder, verifies and renames
 * files, runs PAR2 checks and extraction, and then either publishes the output or moves it aside
 * as a folder that needs attention. A cancellation during a pause request saves a checkpoint so a
 * later run can restore the staged parts and fetch only what is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace AlnoTec;

public static class DownloadEngine
{
    public const int DefaultConnections = 100;
    public const int MaxConnections = 100;

    public static void TestConnection(
        string host, int port, string username, string password,
        CancellationToken token)
    {
        // Opening the connection and disposing it at once is the whole test; any connect or login
        // failure comes out of this constructor.
        using var channel = new NewsConnection(
            host, port, username, password, token);
    }

    // name= is authoritative only when it is a safe filename; otherwise use the
    // filename in the conventional subject.
    private static string? SuggestedName(XElement file, out bool conflict)
    {
        // Example: subject "x [1/3] \"a.rar\" yEnc" gives quoted = a.rar; with three or more quotes
        // quoted stays null, so an ambiguous subject never supplies a name.
        var name = (string?)file.Attribute("name");
        var subject = (string?)file.Attribute("subject") ?? "";
        var first = subject.IndexOf('"');
        // quoted is set only when the subject holds exactly two quote marks.
        var second = first < 0 ? -1 : subject.IndexOf('"', first + 1);
        var quoted = second >= 0 && subject.IndexOf('"', second + 1) < 0
            ? subject.Substring(first + 1, second - first - 1) : null;
        // Case is ignored, so name "A.RAR" against quoted a.rar is no conflict; name b.rar against
        // a.rar is a conflict, yet b.rar is still returned below, and the flag later keeps that
        // name from being used.
        conflict = name is not null
            && (!OutputNames.Valid(name) || first >= 0
                && !string.Equals(name, quoted, StringComparison.OrdinalIgnoreCase));
        if (OutputNames.Valid(name)) return name;
        return OutputNames.Valid(quoted) ? quoted : null;
    }

    // Subject-derived NFO only: multi-article NFOs could never become optional,
    // so byte-verifying them during the job would leave them unfinishable.
    private static HashSet<Segment> NfoCandidates(List<NzbFile> files)
    {
        var result = new HashSet<Segment>();
        // With a single file, that file is the whole download and is never optional.
        if (files.Count < 2) return result;
        foreach (var owners in files.Where(f => f.SuggestedName != null)
            .GroupBy(f => f.SuggestedName!, StringComparer.OrdinalIgnoreCase))
        {
            var owner = owners.First();
            // Keep the article optional only when its name is unique, free of
            // conflicts, and it is a single small .nfo article.
            if (owners.Count() == 1 && !owner.ConflictingName
                && string.Equals(Path.GetExtension(owners.Key), ".nfo",
                    StringComparison.OrdinalIgnoreCase)
                && owner.Segments.Length == 1
                && owner.Segments[0].Bytes <= 1048576)
                result.Add(owner.Segments[0]);
        }
        return result;
    }

    /// <summary>
    /// Returns one NzbFile per file element, each with segments sorted and numbered 1..n, or throws
    /// InvalidDataException.
    /// </summary>
    internal static List<NzbFile> ReadNzb(string path)
    {
        // The whole manifest is loaded into memory, so cap its size first.
        if (new FileInfo(path).Length > JobStore.MaxManifest)
            throw new InvalidDataException("This NZB exceeds the 64 MiB"
                + " manifest limit.");
        // DTDs are ignored and there is no resolver, so no external entities are fetched, and the
        // character cap bounds the parsed document.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            MaxCharactersInDocument = JobStore.MaxManifest
        };
        using var reader = XmlReader.Create(path, settings);
        var document = XDocument.Load(reader);
        if (document.Root is null || document.Root.Name.LocalName != "nzb")
            throw new InvalidDataException("The selected file is not an NZB manifest.");
        var ns = document.Root.Name.Namespace;
        var files = new List<NzbFile>();
        long total = 0;
        foreach (var file in document.Root.Elements(ns + "file"))
        {
            var segments = new List<Segment>();
            foreach (var segment in file.Elements(ns + "segments").Elements(ns + "segment"))
            {
                // NumberStyles.None rejects signs, whitespace and separators, so "+3" or " 3"
                // fails just as "abc" does.
                if (!int.TryParse((string?)segment.Attribute("number"),
                        NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                    || number < 1
                    || !long.TryParse((string?)segment.Attribute("bytes"),
                        NumberStyles.None, CultureInfo.InvariantCulture, out var bytes)
                    || bytes < 1 || bytes > 67174400L)
                    throw new InvalidDataException("The NZB contains an invalid segment number or byte count.");
                // Strip the angle brackets around the message ID.
                var id = segment.Value.Trim();
                // The length check keeps a lone "<" from being cut to a negative length.
                if (id.StartsWith("<") && id.EndsWith(">") && id.Length >= 2)
                    id = id.Substring(1, id.Length - 2);
                // Reject CR/LF before this value can enter an outbound command.
                if (id.Length < 1 || id.Length > 248 || id.Any(c
                    => c <= ' ' || c > '~' || c == '<' || c == '>'))
                    throw new InvalidDataException("The NZB contains an invalid article ID.");
                segments.Add(new Segment { Number = number, Bytes = bytes, Id = id });
                // total counts segments across every file, so the limit applies to the whole
                // manifest.
                if (++total > 400000)
                    throw new InvalidDataException("This NZB contains too many segments.");
            }
            // Example: numbers 1,2,2 sort so that index 2 holds 2 instead of 3, and 1,3 puts 3 at
            // index 1; both are rejected.
            var ordered = segments.OrderBy(s => s.Number).ToArray();
            // Segment numbers must run exactly 1..n.
            if (ordered.Length == 0
                || ordered.Where((s, index) => s.Number != index + 1)
                    .Any())
                throw new InvalidDataException("The NZB file has duplicate or missing segment numbers.");
            var suggestion = SuggestedName(file, out var conflict);
            files.Add(new NzbFile
            {
                Segments = ordered,
                SuggestedName = suggestion,
                ConflictingName = conflict
            });
        }
        if (files.Count == 0) throw new InvalidDataException("The NZB contains no files.");
        return files;
    }

    public static DownloadResult Run(
        string nzbPath,
        string displayName,
        string outputRoot,
        string host,
        int port,
        string username,
        string password,
        Action<DownloadProgress>? progress,
        CancellationToken token)
        => Run(nzbPath, displayName, outputRoot, host, port, username, password,
            DefaultConnections, progress, token);

    public static DownloadResult Run(
        string nzbPath,
        string displayName,
        string outputRoot,
        string host,
        int port,
        string username,
        string password,
        int maxConnections,
        Action<DownloadProgress>? progress,
        CancellationToken token)
        => RunQueued(nzbPath, displayName, outputRoot, host, port, username,
            password, maxConnections, progress, token, null);

    /// <summary>
    /// Entry point for the single-server transport; a non-null checkpoint lets a paused job resume.
    /// </summary>
    internal static DownloadResult RunQueued(
        string nzbPath,
        string displayName,
        string outputRoot,
        string host,
        int port,
        string username,
        string password,
        int maxConnections,
        Action<DownloadProgress>? progress,
        CancellationToken token,
        DownloadCheckpoint? checkpoint)
    {
        // 0 or 101 throws before the manifest is even read.
        if (maxConnections is < 1 or > MaxConnections)
            throw new ArgumentOutOfRangeException(nameof(maxConnections));
        var files = ReadNzb(nzbPath);
        var optional = NfoCandidates(files);
        // One part-buffer budget is shared by every connection this job opens.
        var budget = new PartBufferBudget(268435456L);
        // The linked source lets TransferRate cancel this job without touching the caller's token.
        using var jobSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        using var rate = new TransferRate(progress, jobSource);
        rate.SetLimit(maxConnections);
        // ArticleTransfer opens connections through this factory with the job token and reports
        // the connection count to TransferRate.
        var transfer = new ArticleTransfer(maxConnections,
            jobToken => new NewsConnection(host, port, username, password,
                jobToken, rate.Receive, budget), rate.SetConnections);
        try
        {
            var result = AssembleCore(files, displayName, outputRoot,
                (articles, accept, t) => transfer.Download(articles, accept, t,
                    (i, code) =>
                    {
                        // Called for an article the transport could not fetch: only an optional
                        // .nfo is reported as a null part with true returned; otherwise false
                        // leaves the failure to ArticleTransfer.
                        if (!optional.Contains(articles[i])) return false;
                        accept(i, null);
                        return true;
                    }),
                rate.Progress, jobSource.Token, checkpoint, optional);
            result.PeakConnections = transfer.PeakConnections;
            result.ConnectionLimitHit = transfer.ConnectionLimitHit;
            rate.Finish(result);
            return result;
        }
        catch
        {
            // TransferRate's recorded error is thrown first, then caller cancellation, and only
            // then the original exception.
            rate.ThrowCallbackError();
            token.ThrowIfCancellationRequested();
            throw;
        }
    }

    /// <summary>
    /// Same flow as RunQueued, but ServerTransfer spreads work across several servers, sets the
    /// connection limit itself, and gets the optional set directly.
    /// </summary>
    internal static DownloadResult RunServers(string nzbPath, string displayName,
        string outputRoot, NewsServer[] servers, Action<DownloadProgress>? progress,
        CancellationToken token, DownloadCheckpoint? checkpoint)
    {
        var files = ReadNzb(nzbPath);
        var optional = NfoCandidates(files);
        var budget = new PartBufferBudget(268435456L);
        using var jobSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        using var rate = new TransferRate(progress, jobSource);
        var transfer = new ServerTransfer(servers,
            (server, jobToken) => new NewsConnection(server, jobToken,
                rate.Receive, budget), rate.SetLimit, rate.SetConnections);
        try
        {
            var result = AssembleCore(files, displayName, outputRoot,
                (articles, accept, t) => transfer.Download(articles, accept, t,
                    optional), rate.Progress, jobSource.Token, checkpoint,
                optional);
            result.PeakConnections = transfer.Peak;
            result.ConnectionLimitHit = transfer.Limited;
            rate.Finish(result);
            return result;
        }
        catch
        {
            rate.ThrowCallbackError();
            token.ThrowIfCancellationRequested();
            throw;
        }
    }

    // Fetches each article through the supplied delegate on a bounded pool of
    // workers.
    internal static DownloadResult Assemble(
        List<NzbFile> files,
        string displayName,
        string outputRoot,
        Func<Segment, DecodedPart?> fetch,
        Action<DownloadProgress>? progress,
        CancellationToken token,
        int maxConnections = DefaultConnections)
        => AssembleCore(files, displayName, outputRoot,
            (articles, accept, jobToken) =>
            {
                // Without a transport, fetch is called for each article on a worker pool of
                // maxConnections, and each decoded part is disposed after accept.
                using var workers = new SegmentWorkers(maxConnections);
                workers.ForEach(articles.Length, jobToken, i =>
                {
                    using var decoded = fetch(articles[i]);
                    accept(i, decoded);
                });
            }, progress, token);

    // download(articles, accept, token) fetches every article and calls
    // accept(index, part) once; part is null only for an optional .nfo that
    // the transport skipped.
    internal static DownloadResult AssembleCore(
        List<NzbFile> files,
        string displayName,
        string outputRoot,
        Action<Segment[], Action<int, DecodedPart?>, CancellationToken> download,
        Action<DownloadProgress>? progress,
        CancellationToken token,
        DownloadCheckpoint? checkpoint = null,
        ISet<Segment>? nfoCandidates = null)
    {
        token.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(outputRoot))
            throw new ArgumentException("Choose a download folder.");
        string? scratch = null;
        // A restored checkpoint returns the already-staged files and sets scratch to its folder.
        var staged = checkpoint?.Restore(files, out scratch, token);
        var resumed = staged != null;
        // On resume, output goes to the folder holding the old scratch, not to outputRoot.
        var parent = scratch == null ? Path.GetFullPath(outputRoot)
            : Path.GetDirectoryName(scratch)!;
        // A new scratch folder gets a dot-prefixed unique name inside the output folder.
        scratch ??= Path.Combine(parent, ".signal-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        var workingRoot = Path.Combine(scratch, "out");
        var movedFiles = new Dictionary<StagedDownloadFile, string>();
        var keepScratch = false;
        var completed = false;
        long complete = 0, total = 0;
        try
        {
            staged ??= files.Select(f => new StagedDownloadFile(
                f, scratch!, checkpoint != null)).ToArray();
            var missing = new List<Segment>();
            var owners = new List<StagedDownloadFile>();
            // missing and owners are parallel lists, so article index i belongs to owners[i]; part
            // indexes are zero-based, hence Number - 1.
            foreach (var file in staged)
                foreach (var segment in file.Manifest.Segments)
                {
                    total += segment.Bytes;
                    if (file.HasPart(segment.Number - 1)) complete += segment.Bytes;
                    else { missing.Add(segment); owners.Add(file); }
                }
            var articles = missing.ToArray();
            var progressLock = new object();
            var omitted = new HashSet<StagedDownloadFile>();
            void BeforeExtract()
                => Report(progress, "Extracting", total, total, 99);
            // When files come from ReadNzb, every segment has at least one byte, so total is
            // positive and the division is defined; 40 of 100 bytes reports 39 percent.
            Report(progress, "Downloading", complete, total,
                (int)(complete * 99 / total));
            // A fully restored job skips the transport and goes straight to verification.
            if (articles.Length != 0)
                download(articles, (index, part) =>
                {
                    var segment = articles[index];
                    // The download delegate may call accept from several threads, so shared
                    // counters and the omitted set are changed only under progressLock.
                    if (part is null)
                    {
                        // Only an optional .nfo article may be skipped.
                        if (nfoCandidates is null || !nfoCandidates.Contains(segment))
                            throw new InvalidDataException("The download is missing a required article.");
                        lock (progressLock) omitted.Add(owners[index]);
                        return;
                    }
                    owners[index].Write(segment, part);
                    lock (progressLock)
                    {
                        complete += segment.Bytes;
                        Report(progress, "Downloading", complete, total,
                            (int)(complete * 99 / total));
                    }
                }, token);
            token.ThrowIfCancellationRequested();
            // Skipped .nfo bytes leave the total, so the later stages report, for example, 100
            // bytes instead of 103 when a 3-byte .nfo was omitted.
            total -= omitted.Sum(s => s.Manifest.Segments[0].Bytes);
            Directory.CreateDirectory(workingRoot);
            var paths = new List<string>();
            var suggestions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var singlePars = new List<string>();
            // Only names carried by exactly one file are trusted as output names.
            var uniqueSuggestions = new HashSet<string>(files.Where(f => f.SuggestedName != null)
                .GroupBy(f => f.SuggestedName!, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() == 1).Select(g => g.Key), StringComparer.OrdinalIgnoreCase);
            Report(progress, "Verifying", total, total, 99);
            foreach (var file in staged)
            {
                token.ThrowIfCancellationRequested();
                if (omitted.Contains(file)) continue;
                file.Verify(token);
                var suggestedName = file.Manifest.SuggestedName;
                // A conflicting or shared name falls back to whatever SelectName picks by itself.
                if (file.Manifest.ConflictingName || suggestedName is null
                    || !uniqueSuggestions.Contains(suggestedName)) suggestedName = null;
                var destination = Path.Combine(workingRoot, file.SelectName(suggestedName));
                // Two files resolving to the same name would overwrite each other, so the job
                // fails instead.
                if (File.Exists(destination))
                    throw new InvalidDataException("Two NZB files have the same output name.");
                File.Move(file.Temporary, destination);
                // movedFiles lets a pause move these files back to their temporary paths.
                movedFiles.Add(file, destination); paths.Add(destination);
                if (suggestedName != null) suggestions[destination] = suggestedName;
                if (file.NeedsParity) singlePars.Add(destination);
            }
            // Names of omitted .nfo files are passed so the PAR2 check can account for their
            // absence.
            var integrity = Par2Integrity.Verify(paths, singlePars, token,
                omitted.Select(s => s.Manifest.SuggestedName));
            var aliases = OutputFinalizer.ArchiveNames(
                paths, integrity.OriginalNames, suggestions);
            var result = ArchiveExtractor.Extract(paths, workingRoot,
                BeforeExtract, token, aliases);
            token.ThrowIfCancellationRequested();
            // When the .nfo was skipped and nothing was extracted or recognised as media, the job
            // cannot be confirmed complete.
            if (omitted.Count > 0 && !result.NeedsAttention
                && result.ConsumedArchives.Count == 0
                && !OutputFinalizer.HasMediaPayload(paths, integrity))
                throw new InvalidDataException("The downloaded main file could not"
                    + " be identified as media or a supported archive. The .nfo is"
                    + " also unavailable, so this download cannot be confirmed"
                    + " complete.");
            var name = OutputNames.JobName(displayName);
            string? publication = null;
            if (!result.NeedsAttention)
            {
                try
                {
                    publication = OutputFinalizer.Prepare(workingRoot, name,
                        paths, integrity, suggestions, result, token);
                    result.PublishedFiles = OutputPublisher.Publish(publication,
                        parent, token);
                    result.OutputDirectory = parent;
                }
                catch (Exception ex) when (ex is IOException or
                    UnauthorizedAccessException or InvalidDataException)
                {
                    if (publication != null) OutputNames.RemoveScratch(publication);
                    result.NeedsAttention = true;
                    result.Message = "The downloaded files were retained. Finished"
                        + " files could not be saved. " + ex.Message;
                }
            }
            if (result.NeedsAttention)
            {
                // Extracted folders are dropped so that only the downloaded files are retained.
                foreach (var folder in result.ExtractedFolders)
                    OutputNames.RemoveScratch(folder);
                // The retry receipt is best effort; an IO or access error leaves RetryDigest
                // unset.
                try { result.RetryDigest = RetryReceipt.Record(workingRoot, paths,
                    aliases, integrity, token, suggestions); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
                token.ThrowIfCancellationRequested();
                // Example: if "Show" exists, the move tries "Show (2)", then "Show (3)"; other IO
                // errors are rethrown.
                for (var attempt = 1; ; attempt++)
                {
                    var destination = Path.Combine(parent,
                        attempt == 1 ? name : name + " (" + attempt + ")");
                    try { Directory.Move(workingRoot, destination); }
                    catch (IOException)
                    {
                        // Retry only when the candidate name is already taken.
                        if (Directory.Exists(destination) || File.Exists(destination))
                            continue;
                        throw;
                    }
                    // Set before RecoveryDirectory so an IOException there still leaves the moved
                    // folder as the result.
                    result.OutputDirectory = destination;
                    try
                    {
                        result.OutputDirectory =
                            OutputPublisher.RecoveryDirectory(destination);
                        break;
                    }
                    catch (IOException)
                    {
                        break;
                    }
                }
            }
            // After this point a cancellation no longer saves a checkpoint.
            completed = true;
            Report(progress, "Finished", total, total, 100);
            return result;
        }
        catch (OperationCanceledException)
        {
            // A checkpoint is saved only for a pause request on a job that has staged files and at
            // least one completed byte; any other cancellation simply rethrows.
            if (!completed && checkpoint is { PauseRequested: true }
                && staged != null && complete > 0)
            {
                // Staged files are disposed before their verified copies are moved back to the
                // temporary paths they came from.
                foreach (var file in staged) file.Dispose();
                foreach (var moved in movedFiles)
                    File.Move(moved.Value, moved.Key.Temporary);
                OutputNames.RemoveScratch(workingRoot);
                // If Save throws, a resumed scratch folder is still kept but a new one is removed;
                // after a successful Save it is always kept.
                keepScratch = resumed;
                checkpoint.Save(scratch!, staged,
                    (int)(complete * 99 / total));
                keepScratch = true;
            }
            throw;
        }
        finally
        {
            if (staged != null)
                foreach (var file in staged) file.Dispose();
            // Unless a pause kept it, the scratch folder and the checkpoint are cleared, so a
            // finished or failed job leaves no resume state.
            if (!keepScratch)
            {
                OutputNames.RemoveScratch(scratch!);
                checkpoint?.Forget();
            }
        }
    }

    /// <summary>
    /// Stages other than Finished report at most 99 percent.
    /// </summary>
    private static void Report(Action<DownloadProgress>? action,
        string stage, long bytes, long total, int percent)
        => action?.Invoke(new DownloadProgress
        {
            Stage = stage,
            CompletedBytes = bytes,
            TotalBytes = total,
            Percent = percent
        });
}
