/*
 * Holds an RSA public key as a constant in the XML key-value form, its modulus split over several
 * concatenated string literals.
 */
using System.Security.Cryptography;

namespace AlnoTec
{
    internal static class ProLicenceTrust
    {
        /// <summary>
        /// Being only modulus and exponent, the key can check signatures but cannot make them.
        /// </summary>
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>toEMpL35WT+y83SN6bkqseZrg2Dv0+XQuvgFLkDOwX6HVT3uuBjoffBJbdpbb/" +
            "1dg0DAISbPfE0xrhotT2z9kdcRXJmtO26KMk8B42qCM79Imv6UWFJGCXHVFs0/6w8n72Zfagyu0yKy2Jz1g95VdiYlSXYkkpGHtP5Q+sIvk3iuDhoZL" +
            "DTQtTMHIW6e7w46oOUJb+ae4nDOah6dJjdc+p5E6y5A7xQaBIWUpmA6nkjdMlC4M/cMBJOqmI3v6EZIiOF7W/7QEgjhFYpxNiqPLl3bu3tztcLrFVIb6" +
            "PbWQXKIDG/APIUM0XVvGsoMTBJjQWFoByZQa+CM8EX+f9WWKY4iTNJ6YNyUARNoTzDRQEQ2GSD8Ao2CQpS38JF/8eyhLvc9ompzTwRL+c+vltYC06ySf" +
            "uiyBHK1T+dF6W19ZCcJYzOcTIdH81jw16c21vioMKHIlrQgSSq2OJIZgR9rFYUtZrLc8MXtB8JVIYPmbO8rJUlMwpzjkGXwdOSRIKCZ</Modulus>" +
            "<Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
