/*
 * Downloads a list of articles from up to three enabled news servers, working through the servers
 * tier by tier in ascending priority. Within a tier, Job.Run builds a TierWork that sorts pending
 * articles into queues keyed by which peers may still fetch them. Each peer's ArticleTransfer then
 * claims work through a TierWork.Supply. RunPeer records misses and connection failures under a
 * shared lock, and these shrink the candidate sets for the next round, which repeats until no peer
 * in the tier can take work. Articles still pending after the last tier are either skipped as
 * optional or reported as a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoTec
{
    sealed class ServerTransfer
    {
        readonly NewsServer[] servers;
        /// <summary>
        /// Opens an article channel to the given server; it is passed to each peer's
        /// ArticleTransfer as its connection factory.
        /// </summary>
        readonly Func<NewsServer, CancellationToken, IArticleChannel> connect;
        /// <summary>
        /// Receives the connection budget of the tier being worked: the first tier's total at
        /// construction, then each tier's total as Run reaches it.
        /// </summary>
        readonly Action<int> setLimit;
        /// <summary>
        /// Receives the sum of open connections across all servers whenever any peer reports a new
        /// count.
        /// </summary>
        readonly Action<int> setConnections;

        /// <summary>
        /// Highest summed connection count seen by this instance across downloads; nothing resets
        /// it.
        /// </summary>
        internal int Peak { get; private set; }
        /// <summary>
        /// Set when any peer's transfer reports that it hit a connection limit, and it stays set
        /// for the instance's lifetime.
        /// </summary>
        internal bool Limited { get; private set; }

        /// <summary>
        /// Sums the connections of the enabled servers sharing the lowest priority value, e.g.
        /// priority 0 servers with 10 and 20 connections plus a priority 1 server with 8 give 30;
        /// with no enabled server the result is 0.
        /// </summary>
        internal static int FirstTierLimit(NewsServer[] servers)
        {
            return servers.Where(s => s.Enabled).GroupBy(s => s.Priority)
                .OrderBy(g => g.Key).Select(g => g.Sum(s => s.Connections)).FirstOrDefault();
        }

        internal ServerTransfer(NewsServer[] servers, Func<NewsServer, CancellationToken, IArticleChannel> connect,
            Action<int> setLimit, Action<int> setConnections)
        {
            // The limit of three matches the peer bit masks kept in bytes and the eight queues of
            // TierWork, which cover only three peer bits.
            if (servers == null || servers.Length > 3)
                throw new ArgumentException("Use up to three news servers.");
            // Sorting by priority makes the grouping in Job.Run yield tiers from lowest to highest
            // priority value, and each server's index in this array becomes its peer bit position.
            this.servers = servers.Where(s => s.Enabled).OrderBy(s => s.Priority).ToArray();
            if (this.servers.Length == 0)
                throw new InvalidOperationException("Enable a news server in Settings.");
            this.connect = connect;
            this.setLimit = setLimit;
            this.setConnections = setConnections;
            setLimit(FirstTierLimit(this.servers));
        }

        internal void Download(Segment[] all, Action<int, DecodedPart> accept, CancellationToken token)
        {
            Download(all, accept, token, null);
        }

        internal void Download(Segment[] all, Action<int, DecodedPart> accept,
            CancellationToken token, ISet<Segment> nfoCandidates)
        {
            // The linked source lets one peer's fatal error cancel the other peers of this
            // download without cancelling the caller's token; it is disposed when Run returns or
            // throws.
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                var job = new Job(this, all, accept, nfoCandidates, stop);
                job.Run(token);
            }
        }

        /// <summary>
        /// Holds per-article and per-server state for a single Download call; fields that
        /// concurrent peers update are changed under gate.
        /// </summary>
        sealed class Job
        {
            readonly ServerTransfer owner;
            readonly object gate = new object();
            readonly Segment[] articles;
            readonly Action<int, DecodedPart> accept;
            readonly ISet<Segment> optional;
            readonly CancellationTokenSource stop;
            /// <summary>
            /// True once accept returned normally for the article; peers write it and Run reads it
            /// only after they have finished.
            /// </summary>
            readonly bool[] accepted;
            /// <summary>
            /// Bit p is set once server p answered the article with an NNTP code instead of its
            /// body; with three servers, 0b101 means servers 0 and 2 missed it.
            /// </summary>
            readonly byte[] missed;
            /// <summary>
            /// Server index and NNTP code of the most recent miss, used only for the message built
            /// in Failure.
            /// </summary>
            readonly byte[] lastPeer;
            readonly int[] lastCode, connections;
            /// <summary>
            /// Message of the connection error that made each server unavailable, or null if it
            /// stayed available.
            /// </summary>
            readonly string[] errors;
            /// <summary>
            /// Mask of every enabled server across all tiers: three servers give 7, one server
            /// gives 1.
            /// </summary>
            readonly int allPeers;
            /// <summary>
            /// Bit mask of servers that failed with an I/O, socket or authentication error; Run
            /// excludes them from every later round.
            /// </summary>
            int unavailable;
            /// <summary>
            /// First non-network exception from any peer; Run rethrows it with its original stack
            /// after the round's peers stop.
            /// </summary>
            ExceptionDispatchInfo fatal;

            internal Job(ServerTransfer owner, Segment[] articles,
                Action<int, DecodedPart> accept, ISet<Segment> optional, CancellationTokenSource stop)
            {
                this.owner = owner;
                this.articles = articles;
                this.accept = accept;
                this.optional = optional;
                this.stop = stop;
                accepted = new bool[articles.Length];
                missed = new byte[articles.Length];
                lastPeer = new byte[articles.Length];
                lastCode = new int[articles.Length];
                connections = new int[owner.servers.Length];
                errors = new string[connections.Length];
                allPeers = (1 << connections.Length) - 1;
            }

            internal void Run(CancellationToken token)
            {
                int[] pending = Enumerable.Range(0, articles.Length).ToArray();
                // A later tier only sees the articles that earlier tiers left unaccepted.
                foreach (var tier in Enumerable.Range(0, owner.servers.Length).GroupBy(i => owner.servers[i].Priority))
                {
                    if (pending.Length == 0) break;
                    var peers = tier.ToArray();
                    int enabled = peers.Aggregate(0, (m, i) => m | (1 << i));
                    owner.setLimit(peers.Sum(i => owner.servers[i].Connections));
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        // Each round rebuilds the queues from the pending articles, so an article
                        // missed by one peer is offered to the tier's other available peers in the
                        // next round.
                        var work = new TierWork(pending, missed, enabled & ~unavailable);
                        // Only a peer that can obtain work is reserved. A freshly
                        // unavailable server must not stop the remaining tier.
                        var ready = peers.Where(i => work.Available(i) > 0).ToArray();
                        if (ready.Length == 0) break;
                        // A lone peer runs on the calling thread; several peers run as
                        // long-running tasks, and WaitAll ends the round only after each of them
                        // returns.
                        if (ready.Length == 1) RunPeer(ready[0], work);
                        else Task.WaitAll(ready.Select(i => Task.Factory.StartNew(
                            () => RunPeer(i, work), CancellationToken.None,
                            TaskCreationOptions.LongRunning, TaskScheduler.Default)).ToArray());
                        token.ThrowIfCancellationRequested();
                        // Checked after the round so that an exception from accept, or a failure
                        // raised in a miss handler, ends the whole download rather than just one
                        // peer.
                        if (fatal != null) fatal.Throw();
                        // Drops accepted articles; the rest go to the next round, or to the next
                        // tier once no peer here can take them.
                        pending = pending.Where(i => !accepted[i]).ToArray();
                    }
                }
                // After every server has missed an optional article, omit it
                // and continue with the required files.
                foreach (int i in pending)
                {
                    token.ThrowIfCancellationRequested();
                    if (!CanOmit(i)) throw Failure(i);
                    accept(i, null);
                }
            }

            bool CanOmit(int i)
            {
                // Requires a miss from every server, so an article blocked only because a server
                // was unavailable is never omitted.
                return missed[i] == allPeers && optional != null && optional.Contains(articles[i]);
            }

            Exception Failure(int i)
            {
                string message = "The enabled news servers could not supply a required article.";
                // The NNTP detail is added only when some server answered with a code, and each
                // unavailable server's error message follows it.
                if (missed[i] != 0)
                    message += " " + owner.servers[lastPeer[i]].Host + " returned NNTP " + lastCode[i] + ".";
                for (int s = 0; s < errors.Length; s++)
                    if (errors[s] != null) message += " " + owner.servers[s].Host + " was unavailable. " + errors[s];
                return new InvalidDataException(message + " Retry later or add a backup server in Settings.");
            }

            /// <summary>
            /// Only the first error is kept; cancelling stop cancels the token given to every
            /// peer's transfer, and RunPeer drops the exceptions that follow from it.
            /// </summary>
            void Abort(Exception error)
            {
                lock (gate)
                {
                    if (fatal == null) fatal = ExceptionDispatchInfo.Capture(error);
                }
                stop.Cancel();
            }

            /// <summary>
            /// Runs one server's ArticleTransfer over the shared article list, with TierWork.Supply
            /// deciding which indices this peer fetches; network errors mark the server unavailable
            /// for later rounds, and other errors abort the job.
            /// </summary>
            void RunPeer(int peer, TierWork work)
            {
                var server = owner.servers[peer];
                ArticleTransfer peerTransfer = new ArticleTransfer(server.Connections,
                    t => owner.connect(server, t),
                    count =>
                    {
                        // The lock keeps the per-server counts, their sum and Peak consistent when
                        // several peers report at once.
                        lock (gate)
                        {
                            connections[peer] = count;
                            int sum = connections.Sum();
                            owner.Peak = Math.Max(owner.Peak, sum);
                            owner.setConnections(sum);
                        }
                    });
                try
                {
                    peerTransfer.Download(articles,
                        (i, part) =>
                        {
                            // accepted is set only after accept returns; if accept throws, the job
                            // is aborted and the exception is rethrown into the transfer.
                            try { accept(i, part); accepted[i] = true; }
                            catch (Exception e) { Abort(e); throw; }
                        }, stop.Token,
                        (i, code) => { lock (gate) { missed[i] |= (byte)(1 << peer); lastPeer[i] = (byte)peer; lastCode[i] = code;
                            // Fails early once every server has either missed the article or is
                            // unavailable and the article cannot be omitted, e.g. misses from
                            // servers 0 and 1 with server 2 unavailable give 3 | 4 == 7.
                            if ((missed[i] | unavailable) == allPeers && !CanOmit(i)) throw Failure(i); } return true; },
                        new TierWork.Supply(work, peer));
                }
                catch (Exception error)
                {
                    // Once stop is cancelled, by the caller or by Abort, this peer's exception
                    // follows from that and is dropped, leaving Run to report the cause.
                    if (stop.IsCancellationRequested) return;
                    // A connection-level failure only removes this server from later rounds; its
                    // unfinished articles stay pending for the other peers.
                    if (error is IOException || error is SocketException || error is AuthenticationException)
                        lock (gate) { unavailable |= 1 << peer; errors[peer] = error.Message; }
                    else
                        Abort(error);
                }
                finally
                {
                    // Checked in finally so the limit is recorded even when the transfer failed.
                    if (peerTransfer.ConnectionLimitHit)
                        lock (gate) owner.Limited = true;
                }
            }
        }

        // A claimed article leaves its queue, so two peers never fetch it twice.
        sealed class TierWork
        {
            readonly object gate = new object();
            /// <summary>
            /// The index is a mask of the peers that may still fetch an article; slot 0 is never
            /// created because articles no peer can fetch are left out.
            /// </summary>
            readonly Queue<int>[] queues = new Queue<int>[8];
            /// <summary>
            /// One reserved article per peer, or -1; a peer's first Claim takes it, so every peer
            /// that got a reservation has work even if faster peers drain the shared queues first.
            /// </summary>
            readonly int[] first = { -1, -1, -1 };
            // Articles only one peer can still fetch go first, then those
            // that several peers share.
            static readonly int[] queueOrder = { 1, 2, 4, 3, 5, 6, 7 };

            internal TierWork(int[] remaining, byte[] missed, int enabled)
            {
                for (int m = 1; m < queues.Length; m++) queues[m] = new Queue<int>();
                foreach (int i in remaining)
                {
                    // E.g. a tier mask of 3 (peers 0 and 1) and a missed value of 1 give 2, so
                    // only peer 1 receives the article.
                    int remainingPeers = enabled & ~missed[i];
                    if (remainingPeers != 0) queues[remainingPeers].Enqueue(i);
                }
                // Every peer position is tried, but a peer outside the enabled mask matches no
                // non-empty queue and keeps -1.
                for (int peer = 0; peer < first.Length; peer++)
                {
                    var preferred = NextQueue(peer);
                    if (preferred != null) first[peer] = preferred.Dequeue();
                }
            }

            Queue<int> NextQueue(int peer)
            {
                foreach (int mask in queueOrder)
                    if ((mask & (1 << peer)) != 0 && queues[mask].Count > 0) return queues[mask];
                return null;
            }

            internal int Available(int peer)
            {
                lock (gate)
                {
                    // Counts the reservation plus every queue this peer may draw from, including
                    // queues shared with other peers, so the total can exceed what this peer
                    // actually gets.
                    int count = first[peer] < 0 ? 0 : 1;
                    foreach (int mask in queueOrder)
                        if ((mask & (1 << peer)) != 0) count += queues[mask].Count;
                    return count;
                }
            }

            bool Claim(int peer, int active, int depth, out int start, out int count)
            {
                lock (gate)
                {
                    if (first[peer] >= 0)
                    {
                        start = first[peer]; first[peer] = -1; count = 1;
                        return true;
                    }
                    var queue = NextQueue(peer);
                    if (queue == null) { start = 0; count = 0; return false; }
                    // Splits the chosen queue evenly among the active connections and caps the
                    // share at depth: 10 queued, 4 active and depth 2 give min(2, 13 / 4 = 3) = 2;
                    // active must be at least one.
                    int allowance = Math.Min(depth, (queue.Count + active - 1) / active);
                    start = queue.Dequeue(); count = 1;
                    // Extends the claim only while the queue holds consecutive article indices, so
                    // every claim is one contiguous run beginning at start.
                    while (count < allowance && queue.Count > 0 && queue.Peek() == start + count)
                    {
                        queue.Dequeue(); count++;
                    }
                    return true;
                }
            }

            /// <summary>
            /// Adapts TierWork to IArticleSupply for one fixed peer, so the transfer sees only that
            /// peer's share of the work.
            /// </summary>
            internal sealed class Supply : IArticleSupply
            {
                readonly TierWork work;
                readonly int peer;
                internal Supply(TierWork work, int peer) { this.work = work; this.peer = peer; }
                public int Available { get { return work.Available(peer); } }
                public bool Claim(int active, int depth, out int start, out int count)
                {
                    return work.Claim(peer, active, depth, out start, out count);
                }
            }
        }
    }
}
