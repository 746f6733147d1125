/*
 * Holds one news server's validated, read-only settings; the constructor trims the host and
 * username, checks each field and throws ArgumentException with a message meant for the user.
 */
using System;

namespace AlnoTec
{
    internal sealed class NewsServer
    {
        internal readonly string Host;
        internal readonly string Username;
        internal readonly string Password;
        internal readonly int Port;
        internal readonly int Connections;
        internal readonly int Priority;
        internal readonly bool UseTls;
        internal readonly bool Enabled;

        /// <summary>
        /// A server created without a priority gets priority 1.
        /// </summary>
        internal NewsServer(string host, int port, bool useTls, string username, string password,
            int connections, bool enabled) : this(host, port, useTls, username, password, connections,
            enabled, 1)
        {
        }

        internal NewsServer(string host, int port, bool useTls, string username, string password,
            int connections, bool enabled, int priority)
        {
            // The password is not trimmed, so any spaces in it are kept.
            Host = (host ?? "").Trim();
            Username = (username ?? "").Trim();
            Password = password ?? "";
            // CheckHostName rejects text that is neither a host name nor an IP address, such as
            // text carrying a scheme or path.
            if (Host.Length == 0 || Host.Length > 253 || Uri.CheckHostName(Host) == UriHostNameType.Unknown)
                throw new ArgumentException("Enter a hostname or IP address without a protocol or path.");
            if (port < 1 || port > 65535)
                throw new ArgumentException("Enter a port from 1 to 65535.");
            if (connections < 1 || connections > DownloadEngine.MaxConnections)
                throw new ArgumentException("Enter a connection limit from 1 to " + DownloadEngine.MaxConnections + ".");
            if (priority < 1 || priority > 3)
                throw new ArgumentException("Choose a server priority from 1 to 3.");
            // Both login fields must be given, or neither; since only the username is trimmed, a
            // username of only spaces with an empty password counts as anonymous.
            if ((Username.Length == 0) != (Password.Length == 0))
                throw new ArgumentException("Enter both login fields, or leave both empty for anonymous access.");
            // Each login field is limited to 480 characters and must contain no control
            // characters.
            if (Username.Length > 480 || Password.Length > 480
                || Array.Exists(Username.ToCharArray(), char.IsControl)
                || Array.Exists(Password.ToCharArray(), char.IsControl))
                throw new ArgumentException("A login field is too long or contains an invalid character.");
            Port = port;
            UseTls = useTls;
            Connections = connections;
            Enabled = enabled;
            Priority = priority;
        }
    }
}
