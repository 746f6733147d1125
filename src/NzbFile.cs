namespace AlnoTec
{
    /// <summary>
    /// One article of an NZB file: its 1-based number, its size on the wire and its message-id
    /// without angle brackets.
    /// </summary>
    internal sealed class Segment
    {
        internal int Number;
        internal long Bytes;
        internal string Id;
    }

    /// <summary>
    /// One file of an NZB manifest with its segments ordered 1..n.
    /// </summary>
    internal sealed class NzbFile
    {
        internal Segment[] Segments;
        internal string SuggestedName;
        /// <summary>
        /// Set when the name= attribute is unusable or disagrees with the subject's quoted name.
        /// </summary>
        internal bool ConflictingName;
    }
}
