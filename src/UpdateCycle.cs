using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoTec;

// The background-update cycle. One step per call: discover a release,
// download its installer, and hand it to the launcher once the desktop is
// not busy.
internal sealed class UpdateCycle
{
    private readonly Func<CancellationToken, Task<UpdateRelease?>> discover;
    private readonly Func<UpdateRelease, IProgress<int>, CancellationToken, Task<string>> download;
    private readonly Func<UpdateRelease, bool> attempted;
    private readonly Action<UpdateRelease, string> launch;
    private string? installer;

    // the release found by the last discovery
    internal UpdateRelease? Available { get; private set; }
    internal bool Waiting => installer != null;

    internal UpdateCycle(
        Func<CancellationToken, Task<UpdateRelease?>> discover,
        Func<UpdateRelease, IProgress<int>, CancellationToken, Task<string>> download,
        Func<UpdateRelease, bool> attempted,
        Action<UpdateRelease, string> launch)
    {
        this.discover = discover;
        this.download = download;
        this.attempted = attempted;
        this.launch = launch;
    }

    // Advance the cycle one step.
    //
    // With no installer waiting and no install request, only discovery runs.
    // Otherwise the available release is downloaded (once) and launched
    // unless the desktop is busy.
    //
    // portable: the installer is only fetched for a portable installation
    // when approveMigration agrees, unless an installer is already waiting.
    public async Task<UpdateOutcome> Advance(
        bool installRequested,
        Func<bool> busy,
        IProgress<int> progress,
        CancellationToken token,
        bool portable = false,
        Func<UpdateRelease, bool>? approveMigration = null)
    {
        token.ThrowIfCancellationRequested();

        // Discovery replaces Available, so it never runs while an installer is waiting; the
        // waiting file always belongs to the release in Available.
        if (!Waiting && !installRequested)
        {
            var release = await discover(token);
            // A cancel during discovery leaves Available unchanged.
            token.ThrowIfCancellationRequested();

            Available = release;
            if (release == null)
                return UpdateOutcome.Current;

            // already attempted: publish it, check nothing more
            return attempted(release) ? UpdateOutcome.AlreadyAttempted : UpdateOutcome.Available;
        }

        // An install request with nothing discovered yet has no release to fetch and reports
        // Current.
        var pending = Available;
        if (pending == null)
            return UpdateOutcome.Current;

        // Asked only before the first download; once an installer is waiting, later calls go
        // straight to launch without asking again.
        if (!Waiting && portable)
        {
            // a waiting installer commits to the launch flow;
            // the question waits for the release after it
            if (approveMigration == null || !approveMigration(pending))
                return UpdateOutcome.PortableUnchanged;
        }

        try
        {
            // Downloads only when nothing is waiting, so a retry after WaitingForIdle reuses the
            // same file.
            installer ??= await download(pending, progress, token);
            token.ThrowIfCancellationRequested();

            // Checked only after the installer is on disk, so a busy desktop returns
            // WaitingForIdle and keeps it; the next call skips the download and only rechecks
            // busy.
            if (busy())
                return UpdateOutcome.WaitingForIdle;

            launch(pending, installer);
            // Cleared only after launch returns; if launch throws, the catch clears it too.
            installer = null;
            Available = null;
            return UpdateOutcome.Started;
        }
        catch
        {
            // any failure discards the installer, so a later cycle
            // downloads it again instead of launching from disk
            installer = null;
            throw;
        }
    }
}
