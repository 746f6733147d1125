/*
 * Checks single rules on the units that hold them: yEnc decoding with its CRC check, NZB segment
 * numbering, par2 verification and naming, and the rules for output names. Each test writes its
 * inputs into its own temporary folder, which Dispose removes, before calling the unit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace AlnoTec.Tests;

// Rules the download jobs rest on, at the unit that holds each, called as the engine calls it.
public sealed class EngineRuleTests : IDisposable
{
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alnotec-rule-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(dir, true);

    // "123456789" is the CRC-32 check string: its CRC is cbf43926. As NewsConnection.ReadBody
    // reads a BODY response, the article runs to a lone dot.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AYencPartIsTakenOnlyWithItsChecksum(bool multipart)
    {
        DecodedPart Decode(string crc)
        {
            // Both article forms carry the same nine encoded bytes, each a check-string byte plus
            // 42 ('1' = 49 becomes 91 = '['), so only the trailer differs: pcrc32 for a part,
            // crc32 for a single article.
            string article = multipart
                ? "=ybegin part=1 total=1 line=128 size=9 name=check.bin\r\n=ypart begin=1 end=9\r\n[\\]^_`abc\r\n=yend size=9 part=1 pcrc32=" + crc + "\r\n.\r\n"
                : "=ybegin line=128 size=9 name=check.bin\r\n[\\]^_`abc\r\n=yend size=9 crc32=" + crc + "\r\n.\r\n";
            return Yenc.Decode(new WireReader(new MemoryStream(Encoding.ASCII.GetBytes(article))), CancellationToken.None);
        }
        Assert.Equal("123456789", Encoding.ASCII.GetString(Decode("cbf43926").Bytes));
        // A CRC one off from the right value must throw with a message naming the checksum instead
        // of returning the bytes.
        Assert.Contains("checksum", Assert.Throws<InvalidDataException>(() => Decode("cbf43927")).Message);
    }

    [Fact]
    public void AnNzbWithAGapInItsSegmentNumbersIsRefused()
    {
        string path = Path.Combine(dir, "release.nzb");
        // Segments listed out of order as 3, 1, 2 are accepted and come back sorted; 1 and 3 leave
        // 2 missing, and that gap is refused.
        File.WriteAllText(path, JobStoreTests.Nzb("movie.mkv", 3, 1, 2));
        Assert.Equal(new[] { 1, 2, 3 }, DownloadEngine.ReadNzb(path).Single().Segments.Select(s => s.Number));
        File.WriteAllText(path, JobStoreTests.Nzb("movie.mkv", 1, 3));
        Assert.Throws<InvalidDataException>(() => DownloadEngine.ReadNzb(path));
    }

    // A set made by Debian's par2 for movie.mkv and info.nfo, then one change as a download
    // would bring it: an obfuscated name, a damaged file, an .nfo the server did not have.
    [Theory]
    [InlineData("rename")]
    [InlineData("damage")]
    [InlineData("omit")]
    public void Par2ConfirmsAndNamesTheFilesOfItsSet(string change)
    {
        var random = new Random(7);
        var movie = new byte[50000]; random.NextBytes(movie);
        File.WriteAllBytes(Path.Combine(dir, "movie.mkv"), movie);
        File.WriteAllText(Path.Combine(dir, "info.nfo"), "release notes");
        var par2 = Process.Start(new ProcessStartInfo("par2", "create -q -q -r10 -n1 set.par2 movie.mkv info.nfo") { WorkingDirectory = dir });
        par2.WaitForExit();
        Assert.Equal(0, par2.ExitCode);
        string moviePath = Path.Combine(dir, "movie.mkv"), nfoPath = Path.Combine(dir, "info.nfo");
        // The assignment inside Move changes moviePath, so the lookup below uses a8f3e0c1.bin.
        if (change == "rename") File.Move(moviePath, moviePath = Path.Combine(dir, "a8f3e0c1.bin"));
        if (change == "damage") { movie[^1] ^= 1; File.WriteAllBytes(moviePath, movie); }
        if (change == "omit") File.Delete(nfoPath);
        var files = Directory.GetFiles(dir);
        // The last argument is a one-entry array: info.nfo for omit, allowing that file to be
        // absent, and null otherwise.
        Func<Par2Integrity.Verification> verify = () => Par2Integrity.Verify(files, new string[0], CancellationToken.None, new[] { change == "omit" ? "info.nfo" : null });
        if (change == "damage")
        {
            Assert.Contains("movie.mkv is missing or damaged", Assert.Throws<InvalidDataException>(verify).Message);
            return;
        }
        var result = verify();
        // OriginalNames maps each path on disk to the name the set records, so a8f3e0c1.bin maps
        // back to movie.mkv and an unchanged movie.mkv maps to itself.
        Assert.Equal("movie.mkv", result.OriginalNames[moviePath]);
        // The index file and the single recovery volume that -n1 asks for make two.
        Assert.Equal(2, result.RecoveryFiles.Count);
    }

    [Theory]
    [InlineData("CONSOLE.txt", true)]
    [InlineData("..", false)]
    [InlineData("CON.txt", false)]
    [InlineData("lpt1", false)]
    [InlineData("a/b", false)]
    [InlineData("a\tb", false)]
    public void OnlyANameWindowsKeepsAsGivenInsideItsFolderIsValid(string name, bool valid)
    {
        // Device names are refused with or without an extension and in any case (CON.txt, lpt1),
        // yet a longer stem like CONSOLE.txt passes; a parent reference, a separator and a tab are
        // refused.
        Assert.Equal(valid, OutputNames.Valid(name));
    }

    [Theory]
    [InlineData("Show: Part 1/2", "Show Part 1 2")]
    [InlineData("Release...", "Release")]
    [InlineData("con", "_con")]
    [InlineData("??", "Download")]
    public void JobNameMakesATitleValid(string title, string expected)
    {
        // By these cases the colon goes without leaving a double space, the slash becomes a space,
        // trailing dots are cut, a device name gains a leading underscore, and a title with
        // nothing usable falls back to Download.
        Assert.Equal(expected, OutputNames.JobName(title));
        Assert.True(OutputNames.Valid(expected));
    }
}
