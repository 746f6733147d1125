using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoTec
{
    /// <summary>
    /// Outcome of a download or extraction job. A job with an output folder and no reveal file
    /// still has archives waiting, so publishing always sets the reveal file.
    /// </summary>
    public sealed class DownloadResult
    {
        private IList<string> publishedFiles;
        public readonly List<string> ConsumedArchives = new List<string>();
        public readonly List<string> ExtractedFolders = new List<string>();
        public bool NeedsAttention;
        public string Message;
        public string OutputDirectory;
        public string RetryDigest;
        public int PeakConnections;
        public bool ConnectionLimitHit;
        public long ReceivedBytes;
        public double TransferSeconds;
        public double AverageBytesPerSecond;

        /// <summary>
        /// The published main file: the largest file published, or the first entry when only
        /// folders without files were published.
        /// </summary>
        public string RevealFile { get; private set; }

        public IList<string> PublishedFiles
        {
            get { return publishedFiles; }
            set
            {
                publishedFiles = value;
                RevealFile = value == null ? null : value
                    .SelectMany(path => Directory.Exists(path)
                        ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                        : new[] { path })
                    .Where(File.Exists).OrderByDescending(path => new FileInfo(path).Length)
                    .FirstOrDefault() ?? value.FirstOrDefault();
            }
        }
    }
}
