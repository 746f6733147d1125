using System.IO;

namespace AlnoTec
{
    /// <summary>
    /// The news server refused a connection because the account has no free connection left.
    /// </summary>
    internal sealed class ConnectionLimitException : IOException
    {
        internal ConnectionLimitException()
            : base("The news server refused another connection because the account's connection limit was reached.")
        {
        }
    }

    /// <summary>
    /// The news server does not hold a requested article (NNTP 430 or 423).
    /// </summary>
    internal sealed class MissingArticleException : IOException
    {
        internal readonly int StatusCode;

        internal MissingArticleException(int status)
            : base("The news server does not have a required article (NNTP " + status + ").")
        {
            StatusCode = status;
        }
    }
}
