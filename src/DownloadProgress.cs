namespace AlnoTec
{
    /// <summary>
    /// One progress report of a download job; Percent stays below 100 until the Finished stage.
    /// </summary>
    public sealed class DownloadProgress
    {
        public string Stage;
        public long CompletedBytes;
        public long TotalBytes;
        public int Percent;
        public double BytesPerSecond;
        public int ActiveConnections;
        public int ConnectionLimit;
    }
}
