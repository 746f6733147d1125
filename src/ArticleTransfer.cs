/*
 * Downloads a list of articles over several parallel news-server channels, with up to four body
 * requests in flight per channel. Download works out a session count, then a private Job opens one
 * channel on the calling thread and starts the other workers as long-running tasks. Each worker
 * claims small ranges of article indexes under a shared lock and reads their bodies in order. The
 * first worker to finish the last article, or to fail, cancels a linked token that stops all the
 * others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoTec
{
    /// <summary>
    /// PeakConnections and ConnectionLimitHit describe the most recent Download and are set even
    /// when it throws.
    /// </summary>
    internal sealed class ArticleTransfer
    {
        /// <summary>
        /// Number of body requests sent ahead on one channel, and the largest range one Claim gives
        /// when there is no supply.
        /// </summary>
        private const int PipelineDepth = 4;
        /// <summary>
        /// Number of articles one session should cover; it sets the session count, the threshold
        /// for opening extra channels and the size of the handshake semaphore.
        /// </summary>
        private const int ArticlesPerSession = 8;
        private readonly Func<CancellationToken, IArticleChannel> connect;
        private readonly int maximum;
        private readonly Action<int> connectionsChanged;
        internal int PeakConnections { get; private set; }
        internal bool ConnectionLimitHit { get; private set; }

        internal ArticleTransfer(int maximum, Func<CancellationToken, IArticleChannel> connect,
            Action<int> connectionsChanged = null)
        {
            this.maximum = maximum;
            this.connect = connect;
            this.connectionsChanged = connectionsChanged;
        }

        internal void Download(Segment[] articles, Action<int, DecodedPart> accept, CancellationToken token)
        {
            Download(articles, accept, token, null, null);
        }

        internal void Download(Segment[] articles, Action<int, DecodedPart> accept, CancellationToken token,
            Func<int, int, bool> onMissing, IArticleSupply supply = null)
        {
            int total = supply == null ? articles.Length : supply.Available;
            if (total == 0)
                return;
            // stop follows the caller's token but can also be cancelled internally, on completion
            // or on the first error.
            using (CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (SemaphoreSlim opening = new SemaphoreSlim(ArticlesPerSession))
            {
                Job job = new Job(articles, accept, connect, stop, opening, connectionsChanged, onMissing, supply);
                // One session per eight articles, rounded up and capped at maximum; for example,
                // 20 articles give 19 / 8 + 1 = 3.
                int sessions = Math.Min(maximum, (total - 1) / ArticlesPerSession + 1);
                try
                {
                    job.Run(sessions, token);
                }
                finally
                {
                    PeakConnections = job.Peak;
                    ConnectionLimitHit = job.Limited;
                }
            }
        }

        /// <summary>
        /// Shared counters change under gate, except finished when there is no supply, which uses
        /// Interlocked; Run reads them only after all workers have joined.
        /// </summary>
        private sealed class Job
        {
            private readonly object gate = new object();
            private readonly Segment[] articles;
            private readonly Action<int, DecodedPart> accept;
            private readonly Func<CancellationToken, IArticleChannel> connect;
            private readonly CancellationTokenSource stop;
            private readonly SemaphoreSlim opening;
            private readonly Action<int> connectionsChanged;
            private readonly Func<int, int, bool> onMissing;
            private readonly IArticleSupply supply;
            private int next;
            private int finished;
            private int active;
            private int handshakes;
            private int assigned;
            private ExceptionDispatchInfo failure;
            internal int Peak;
            internal bool Limited;

            internal Job(Segment[] articles, Action<int, DecodedPart> accept,
                Func<CancellationToken, IArticleChannel> connect, CancellationTokenSource stop,
                SemaphoreSlim opening, Action<int> connectionsChanged, Func<int, int, bool> onMissing,
                IArticleSupply supply)
            {
                this.articles = articles;
                this.accept = accept;
                this.connect = connect;
                this.stop = stop;
                this.opening = opening;
                this.connectionsChanged = connectionsChanged;
                this.onMissing = onMissing;
                this.supply = supply;
            }

            internal void Run(int sessions, CancellationToken external)
            {
                external.ThrowIfCancellationRequested();
                // The first channel is required: if it fails to open, the error reaches the caller
                // and no worker starts.
                IArticleChannel first = Open(true);
                List<Task> workers = new List<Task>(sessions - 1);
                try
                {
                    for (int i = 1; i < sessions; i++)
                        workers.Add(Task.Factory.StartNew(() => Work(null),
                            CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default));
                    // Ownership passes to Work, which closes the channel itself, so clearing first
                    // stops finally from closing it twice; a failure before this point cancels any
                    // started workers and closes the channel.
                    IArticleChannel owned = first;
                    first = null;
                    Work(owned);
                }
                finally
                {
                    if (first != null)
                    {
                        stop.Cancel();
                        Close(first);
                    }
                    // Waits for every worker even on failure, so none is still using the job when
                    // Run returns.
                    Task.WaitAll(workers.ToArray());
                }
                external.ThrowIfCancellationRequested();
                if (failure != null)
                    failure.Throw();
                // Workers drop errors raised after stop was cancelled, so they can exit without
                // recording one; a count short of the target is reported here.
                if (finished != (supply == null ? articles.Length : assigned))
                    throw new IOException("The news server transfer ended before all articles arrived.");
            }

            /// <summary>
            /// An optional open returns null instead of throwing on a limit, IO or socket error. It
            /// also skips connecting when the limit was already hit, or when the open and pending
            /// channels already cover the remaining work.
            /// </summary>
            private IArticleChannel Open(bool required)
            {
                // At most eight handshakes run at once; because the wait sits outside the try,
                // Release runs only after the wait succeeds.
                opening.Wait(stop.Token);
                try
                {
                    lock (gate)
                    {
                        int total = supply == null ? articles.Length - next : supply.Available;
                        if (!required)
                        {
                            // For example, with 20 articles remaining, 2 active and none opening,
                            // 20 > 16, so a third channel opens; with 3 active, 20 <= 24 and the
                            // open is skipped.
                            if (Limited || total <= (active + handshakes) * ArticlesPerSession)
                                return null;
                        }
                        handshakes++;
                    }
                    try
                    {
                        IArticleChannel channel = connect(stop.Token);
                        lock (gate)
                        {
                            active++;
                            Peak = Math.Max(Peak, active);
                            if (connectionsChanged != null)
                                connectionsChanged(active);
                        }
                        return channel;
                    }
                    catch (ConnectionLimitException)
                    {
                        lock (gate)
                            Limited = true;
                        if (required)
                            throw;
                        return null;
                    }
                    catch (IOException)
                    {
                        if (required)
                            throw;
                        return null;
                    }
                    catch (SocketException)
                    {
                        if (required)
                            throw;
                        return null;
                    }
                    finally
                    {
                        lock (gate)
                            handshakes--;
                    }
                }
                finally
                {
                    opening.Release();
                }
            }

            private bool Claim(out int start, out int count)
            {
                lock (gate)
                {
                    if (supply != null)
                    {
                        bool result = supply.Claim(active, PipelineDepth, out start, out count);
                        assigned += count;
                        return result;
                    }
                    start = next;
                    int remain = articles.Length - next;
                    // Splits what remains across the open channels, at most four each; 6 left with
                    // 3 channels gives (6 + 2) / 3 = 2, and 0 left gives 0, which ends the loop.
                    // The caller's own channel is counted in active, so the divisor is at least
                    // one.
                    count = Math.Min(PipelineDepth, (remain + active - 1) / active);
                    next += count;
                    return count > 0;
                }
            }

            /// <summary>
            /// Reads claimed ranges on one channel until nothing is left or the job stops.
            /// </summary>
            private void Work(IArticleChannel channel)
            {
                try
                {
                    int start;
                    int count;
                    if (channel == null)
                        channel = Open(false);
                    if (channel == null)
                        return;
                    while (!stop.IsCancellationRequested && Claim(out start, out count))
                    {
                        int end = start + count;
                        // submitted marks where the requests sent on the current channel end;
                        // retryIndex marks the article being retried after a reconnect.
                        int submitted = start;
                        int retryIndex = -1;
                        int index = start;
                        while (index < end)
                        {
                            stop.Token.ThrowIfCancellationRequested();
                            DecodedPart part;
                            try
                            {
                                if (index == submitted)
                                {
                                    // After a reconnect only the failed article is requested, then
                                    // the rest once it succeeds; for range 10..13 failing at 11,
                                    // the worker resends 11 alone, then 12..13.
                                    submitted = retryIndex == index ? index + 1 : end;
                                    channel.RequestBodies(articles, index, submitted - index);
                                }
                                part = channel.ReadBody(articles[index].Id, stop.Token);
                            }
                            catch (InvalidDataException)
                            {
                                throw;
                            }
                            catch (MissingArticleException missing)
                            {
                                // If the handler returns true, the article is skipped but still
                                // counts as finished; otherwise it fails as bad data.
                                if (onMissing == null || !onMissing(index, missing.StatusCode))
                                    throw new InvalidDataException(missing.Message);
                                part = null;
                            }
                            catch (IOException)
                            {
                                // Each article gets one reconnect; a second IO error at the same
                                // index fails the job.
                                if (retryIndex == index)
                                    throw;
                                stop.Token.ThrowIfCancellationRequested();
                                retryIndex = index;
                                Close(channel);
                                // Cleared first so finally does not close the disposed channel
                                // again if Open throws.
                                channel = null;
                                channel = Open(true);
                                // Requests pipelined on the old channel are lost, so the current
                                // article's request is sent again.
                                submitted = index;
                                continue;
                            }
                            if (part != null)
                                using (part)
                                    accept(index, part);
                            index++;
                            bool complete;
                            // Without a supply, the increment that reaches the array length ends
                            // the job; with a supply, every assigned article must be finished and
                            // the supply must have none left.
                            if (supply == null)
                                complete = Interlocked.Increment(ref finished) == articles.Length;
                            else
                                lock (gate)
                                    complete = ++finished == assigned && supply.Available == 0;
                            if (complete)
                                stop.Cancel();
                        }
                    }
                }
                catch (Exception error)
                {
                    // Errors raised after stop was cancelled, including the failed reads it
                    // causes, are ignored; only the first earlier error is kept.
                    if (!stop.IsCancellationRequested)
                    {
                        lock (gate)
                        {
                            if (failure == null)
                                failure = ExceptionDispatchInfo.Capture(error);
                        }
                        stop.Cancel();
                    }
                }
                finally
                {
                    if (channel != null)
                        Close(channel);
                }
            }

            /// <summary>
            /// active is lowered and reported even if Dispose throws.
            /// </summary>
            private void Close(IArticleChannel channel)
            {
                try
                {
                    channel.Dispose();
                }
                finally
                {
                    lock (gate)
                    {
                        active--;
                        if (connectionsChanged != null)
                            connectionsChanged(active);
                    }
                }
            }
        }
    }
}
