/*
 * Lists the six outcomes an update step can report.
 */
namespace AlnoTec
{
    internal enum UpdateOutcome
    {
        Current,
        Available,
        WaitingForIdle,
        Started,
        AlreadyAttempted,
        PortableUnchanged
    }
}
