/*
 * Turns a signed update manifest into a release record only when the XML shape, every field and
 * the publisher's RSA signature all pass, and throws otherwise. The signature covers the raw
 * attribute texts rather than the XML, so each field must also appear in one canonical spelling.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Net.Http.Headers;
using System.Xml;
using System.Xml.Linq;

namespace AlnoTec
{
    internal sealed class UpdateRelease
    {
        internal readonly Uri Installer;
        internal readonly long Length;
        internal readonly string Sha256;
        public Version Version { get; private set; }
        private UpdateRelease(Version version, Uri installer, long length, string sha256)
        { Version = version; Installer = installer; Length = length; Sha256 = sha256; }
        /// <summary>
        /// The root must be release with the exact format string, exactly five attributes and only
        /// a signature child, so no extra data can come along unsigned.
        /// </summary>
        internal static UpdateRelease Verify(byte[] xml, byte[] publicCertificate)
        {
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32768 };
            XElement release;
            using (MemoryStream data = new MemoryStream(xml, false))
            using (XmlReader reader = XmlReader.Create(data, settings)) release = XDocument.Load(reader).Root;
            if (release == null || release.Name != "release"
                || (string)release.Attribute("format") != "AlnoTec/windows-x64/stable/1"
                || release.Attributes().Count() != 5 || release.Elements().Count() != 1
                || release.Element("signature") == null)
                throw new InvalidDataException("Unrecognized AlnoTec update manifest.");
            string rawVersion = (string)release.Attribute("version");
            string url = (string)release.Attribute("url");
            string rawLength = (string)release.Attribute("bytes");
            string sha = (string)release.Attribute("sha256");
            Version version;
            Uri installer;
            long length;
            // Each value must round-trip to its own text: "1.02.3" parses as 1.2.3 but differs
            // from ToString(3) and is rejected, as is a length of "0100". NumberStyles.None also
            // refuses signs and spaces, and lengths range from 1 byte to 512 MiB.
            if (!Version.TryParse(rawVersion, out version) || version.Revision != -1 || version.Build < 0
                || version.ToString(3) != rawVersion || version.Major > 255 || version.Minor > 255 || version.Build > 65535
                || !UpdateService.Https(url, out installer)
                || !long.TryParse(rawLength, NumberStyles.None, CultureInfo.InvariantCulture, out length)
                || length < 1 || length > 512L * 1024 * 1024
                || rawLength != length.ToString(CultureInfo.InvariantCulture)
                || sha == null || !Regex.IsMatch(sha, "\\A[0-9a-f]{64}\\z"))
                throw new InvalidDataException("Invalid version, installer address, size or checksum in update manifest.");
            // The signed message is the format, version, URL, length and checksum, each followed
            // by a newline, because the trailing empty entry adds a final separator.
            byte[] signed = Encoding.UTF8.GetBytes(string.Join("\n", new[]
            {
                "AlnoTec/windows-x64/stable/1", rawVersion, url, rawLength, sha, ""
            }));
            // Keys under 3072 bits are refused, and the signature is checked as PKCS#1 v1.5 over
            // SHA-256.
            using (X509Certificate2 certificate = new X509Certificate2(publicCertificate))
            using (RSA publicKey = certificate.GetRSAPublicKey())
                if (publicKey == null || publicKey.KeySize < 3072
                    || !publicKey.VerifyData(signed, Convert.FromBase64String(release.Element("signature").Value),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new InvalidDataException("The update manifest failed publisher signature verification.");
            return new UpdateRelease(version, installer, length, sha);
        }
    }
}
