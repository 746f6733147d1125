namespace AlnoTec
{
    // An indexer bookmark: the URL it navigates to and the name it is shown under.
    internal sealed class IndexerBookmark
    {
        internal readonly string Url, Name;
        internal IndexerBookmark(string url, string name = null)
        {
            Url = url;
            // A missing name becomes an empty string, so Name is never null; Url is kept as it was
            // given.
            Name = (name ?? string.Empty).Trim();
        }
    }
}
