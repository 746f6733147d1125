/*
 * Keeps the user's news account or Pro news servers, start page, indexer bookmarks and download
 * folder, and stores them as a small XML document encrypted with Windows data protection for the
 * current account. SettingsStore.Load reads and decrypts the file, validates each field into a
 * fresh AppSettings and rewrites version 1 files as version 2. Save checks the same limits,
 * encrypts, and swaps the file in through a temporary file in the same folder. Servers and
 * bookmarks are read and written only when Edition.IsPro is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace AlnoTec
{
    public sealed class AppSettings
    {
        public string NewsUsername { get; set; }
        public string NewsPassword { get; set; }
        public string GeekStartUrl { get; set; }
        public string DownloadFolder { get; set; }
        internal string MigrationWarning { get; set; }
        internal List<NewsServer> Servers { get; private set; }
        internal List<IndexerBookmark> IndexerBookmarks { get; private set; }
        /// <summary>
        /// Outside Pro, a username with non-whitespace text and any non-empty password are needed;
        /// in Pro one enabled server is enough and the single-account fields are ignored.
        /// </summary>
        public bool IsNewsConfigured
        {
            get
            {
                return !Edition.IsPro
                    ? !string.IsNullOrWhiteSpace(NewsUsername) && !string.IsNullOrEmpty(NewsPassword)
                    : Servers.Any(s => s.Enabled);
            }
        }

        /// <summary>
        /// The site browser's user data folder (its cookies and saved logins) under the data path.
        /// </summary>
        internal static string AppData { get { return Path.Combine(InstallProfile.Current, "Browser"); } }

        /// <summary>
        /// Strings start empty rather than null, so Save writes empty elements and Load's fallback
        /// to an empty string gives the same state back.
        /// </summary>
        public AppSettings() { Servers = new List<NewsServer>(); IndexerBookmarks = new List<IndexerBookmark>(); NewsUsername = NewsPassword = GeekStartUrl = ""; DownloadFolder = WindowsDownloadsFolder(); }
        /// <summary>
        /// The copy gets new Servers and IndexerBookmarks lists, so adding or removing entries in
        /// it leaves this instance's lists unchanged.
        /// </summary>
        internal AppSettings Copy()
        {
            AppSettings copy = (AppSettings)MemberwiseClone();
            copy.Servers = new List<NewsServer>(Servers);
            copy.IndexerBookmarks = new List<IndexerBookmark>(IndexerBookmarks);
            return copy;
        }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid id,
            [In] uint flag,
            [In] IntPtr token,
            out IntPtr path);
        /// <summary>
        /// Asks the shell for the known folder with the id below and frees the returned buffer in
        /// the finally whether or not it is used; if the call fails or gives a blank path, a
        /// Downloads folder under the user profile is used instead.
        /// </summary>
        internal static string WindowsDownloadsFolder()
        {
            Guid id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            IntPtr path;
            const uint noProfileAccess = 0x4000;
            int result = SHGetKnownFolderPath(id, noProfileAccess, IntPtr.Zero, out path);
            try
            {
                if (result >= 0 && path != IntPtr.Zero)
                {
                    string value = Marshal.PtrToStringUni(path);
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
            finally { if (path != IntPtr.Zero) Marshal.FreeCoTaskMem(path); }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");
        }
    }
    public static class SettingsStore
    {
        /// <summary>
        /// Load and Save must use the same entropy bytes, or Unprotect fails and the file is
        /// reported as unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AlnoTec Windows settings v1");
        private static readonly string SettingsPath = Path.Combine(InstallProfile.Current, "settings.dat");

        public static AppSettings Load() => Load(SettingsPath);
        public static void Save(AppSettings settings) => Save(SettingsPath, settings);
        /// <summary>
        /// A missing file or folder yields defaults; decryption, XML, format and validation
        /// failures all become the single Unreadable message, and other errors propagate.
        /// </summary>
        internal static AppSettings Load(string path)
        {
            try
            {
                byte[] protectedBytes;
                using (FileStream original = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    // Files over 65536 bytes are rejected before reading; Save caps the plaintext
                    // at 60000 bytes, below this limit.
                    if (original.Length > 65536L) throw new InvalidDataException();
                    using (BinaryReader reader = new BinaryReader(original))
                        protectedBytes = reader.ReadBytes((int)original.Length);
                }
                // CurrentUser scope means only the Windows account that saved the file can decrypt
                // it; any other account gets a CryptographicException.
                byte[] bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                // The decrypted XML holds passwords, so the buffer is zeroed in the finally once
                // parsing ends, whether it succeeded or not.
                try
                {
                    using (MemoryStream stream = new MemoryStream(bytes, false))
                    using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536L
                    }))
                    {
                        XElement root = XElement.Load(reader);
                        string version = (string)root.Attribute("version");
                        if (root.Name != "settings" || (version != "1" && version != "2")) throw new InvalidDataException();
                        AppSettings settings = new AppSettings();
                        settings.NewsUsername = (string)root.Element("newsUser") ?? "";
                        settings.NewsPassword = (string)root.Element("newsPassword") ?? "";
                        XElement servers = root.Element("newsServers");
                        // A missing required attribute makes the explicit XAttribute conversion
                        // throw ArgumentNullException, which like other argument errors and
                        // overflows becomes InvalidDataException; badly formatted numbers or
                        // booleans raise FormatException, handled by the outer catch.
                        if (Edition.IsPro && servers != null)
                            try
                            {
                                foreach (XElement server in servers.Elements("server"))
                                {
                                    // More than three server elements fail the whole load,
                                    // matching the limit in Save.
                                    if (settings.Servers.Count >= 3) throw new InvalidDataException();
                                    // A server without a priority attribute takes its one-based
                                    // position, so the second one read gets 2.
                                    settings.Servers.Add(new NewsServer(
                                        (string)server.Attribute("host"), (int)server.Attribute("port"),
                                        (bool)server.Attribute("tls"), (string)server.Element("user"),
                                        (string)server.Element("password"), (int)server.Attribute("connections"),
                                        (bool)server.Attribute("enabled"),
                                        (int?)server.Attribute("priority") ?? settings.Servers.Count + 1));
                                }
                            }
                            catch (ArgumentException) { throw new InvalidDataException(); }
                            catch (OverflowException) { throw new InvalidDataException(); }
                        string start = (string)root.Element("geekStartUrl");
                        // An unsavable start URL is dropped and the empty default kept, so a later
                        // Save does not refuse it.
                        if (GeekNavigation.CanSaveStartPage(start)) settings.GeekStartUrl = start;
                        XElement bookmarks = root.Element("bookmarks");
                        if (Edition.IsPro && bookmarks != null)
                        {
                            // Bookmarks are compared by their absolute URI text, case-sensitively,
                            // so when two entries normalize to the same address only the first is
                            // kept; invalid pages are skipped rather than failing the load.
                            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                            foreach (XElement page in bookmarks.Elements("page"))
                                if (GeekNavigation.CanSaveStartPage(page.Value))
                                {
                                    string url = new Uri(page.Value).AbsoluteUri;
                                    if (seen.Add(url)) settings.IndexerBookmarks.Add(
                                        new IndexerBookmark(url, (string)page.Attribute("name")));
                                }
                        }
                        string folder = (string)root.Element("folder");
                        if (!string.IsNullOrWhiteSpace(folder)) settings.DownloadFolder = folder;
                        // A version 1 file is rewritten at once as version 2; if that write fails
                        // for lack of access or an I/O error, the loaded settings are still
                        // returned with MigrationWarning set.
                        if (version == "1")
                            try { Save(path, settings); }
                            catch (IOException) { settings.MigrationWarning = "Your settings were loaded. The old profile could not be updated on disk."; }
                            catch (UnauthorizedAccessException) { settings.MigrationWarning = "Your settings were loaded. Check write access to your AlnoTec settings folder."; }
                        return settings;
                    }
                }
                finally { Array.Clear(bytes, 0, bytes.Length); }
            }
            catch (FileNotFoundException) { return new AppSettings(); }
            catch (DirectoryNotFoundException) { return new AppSettings(); }
            catch (CryptographicException) { throw Unreadable(); }
            catch (XmlException) { throw Unreadable(); }
            catch (InvalidDataException) { throw Unreadable(); }
            catch (FormatException) { throw Unreadable(); }
        }
        private static InvalidDataException Unreadable()
        {
            return new InvalidDataException(
                "The saved AlnoTec settings could not be opened by this Windows account. Run setup again to save your accounts.");
        }
        /// <summary>
        /// Refuses start pages and bookmarks that CanSaveStartPage rejects, more than three
        /// servers, and plaintext over 60000 bytes, before anything touches the existing file.
        /// </summary>
        internal static void Save(string path, AppSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            if (!string.IsNullOrEmpty(settings.GeekStartUrl) && !GeekNavigation.CanSaveStartPage(settings.GeekStartUrl))
                throw new InvalidDataException(Edition.IsPro
                    ? "Choose a browsable website as the home page."
                    : "Choose a browsable NZBGeek page as the home page.");
            XElement root = new XElement("settings",
                new XAttribute("version", "2"),
                new XElement("newsUser", settings.NewsUsername),
                new XElement("newsPassword", settings.NewsPassword),
                new XElement("geekStartUrl", settings.GeekStartUrl),
                new XElement("folder", settings.DownloadFolder));
            if (Edition.IsPro)
            {
                if (settings.Servers.Count > 3) throw new InvalidDataException("Use up to three news servers.");
                // Bookmarks are deduplicated by exact Url text; a null or unsavable entry fails
                // the whole save instead of being dropped.
                if (settings.IndexerBookmarks.Count > 0)
                {
                    XElement bookmarksNode = new XElement("bookmarks");
                    HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (IndexerBookmark bookmark in settings.IndexerBookmarks)
                    {
                        if (bookmark == null || !GeekNavigation.CanSaveStartPage(bookmark.Url))
                            throw new InvalidDataException("Choose a browsing page to bookmark.");
                        if (!seen.Add(bookmark.Url)) continue;
                        XElement page = new XElement("page", bookmark.Url);
                        if (bookmark.Name.Length > 0)
                        {
                            // Names are checked here, so a character that XML cannot hold gets a
                            // clear message instead of an error when the document is turned into
                            // text.
                            try { XmlConvert.VerifyXmlChars(bookmark.Name); }
                            catch (XmlException) { throw new InvalidDataException("The bookmark name contains an unsupported character."); }
                            page.SetAttributeValue("name", bookmark.Name);
                        }
                        bookmarksNode.Add(page);
                    }
                    root.Add(bookmarksNode);
                }
                root.Add(new XElement("newsServers", settings.Servers.Select(s => new XElement("server",
                    new XAttribute("host", s.Host), new XAttribute("port", s.Port), new XAttribute("tls", s.UseTls),
                    new XAttribute("enabled", s.Enabled), new XAttribute("connections", s.Connections),
                    new XAttribute("priority", s.Priority), new XElement("user", s.Username),
                    new XElement("password", s.Password)))));
            }
            // The plaintext bytes hold passwords and are zeroed right after encryption.
            byte[] bytes = Encoding.UTF8.GetBytes(root.ToString(SaveOptions.DisableFormatting));
            byte[] protectedBytes;
            try
            {
                if (bytes.Length > 60000) throw new InvalidDataException("The account settings are too large to save.");
                protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
            string directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            // The temporary file sits in the target folder so Replace or Move stays on one volume,
            // and its random name with CreateNew keeps concurrent saves from sharing it.
            string temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    file.Write(protectedBytes, 0, protectedBytes.Length);
                    // Flush(true) writes the data through to disk before the swap.
                    file.Flush(true);
                }
                // If the target appears between the existence check and Move, Move fails and
                // Replace is tried instead. The finally deletes the temporary file, which does
                // nothing once it has been moved or replaced.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else try { File.Move(temp, path); }
                catch (IOException) { if (!File.Exists(path)) throw; File.Replace(temp, path, null); }
            }
            finally { File.Delete(temp); }
        }
    }
}
