using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace AlnoTec.Tests;

// Test helper: posts files as multipart yEnc articles to the loopback INN servers that
// .ci/news-server.sh starts, writes the NZB that lists them, and runs the tools the tests use.
internal static class News
{
    internal const string Host = "localhost", User = "reader", Password = "secret";
    // The first server posts on 119 and serves TLS on 563, the second on 1119 and 1563.
    internal const int First = 119, TlsPort = 563, Second = 1119, SecondTls = 1563;

    // One posted file: its yEnc name, subject, message-ids in part order and each part's NZB size.
    internal sealed record Posted(string Name, string Subject, string[] Ids, long SegmentBytes);

    // Posts data as `parts` articles; server(n) names the plain port part n goes to, or null to
    // post nothing for it.
    internal static Posted Post(string name, byte[] data, int parts, Func<int, int?>? server = null)
    {
        var size = (data.Length + parts - 1) / parts;
        var subject = $"AlnoTec test [1/{parts}] - \"{name}\" yEnc";
        var ids = Enumerable.Range(1, parts).Select(_ => Guid.NewGuid().ToString("N") + "@alnotec.test").ToArray();
        var crc = Crc(data, 0, data.Length);
        for (int n = 1; n <= parts; n++)
        {
            var port = server == null ? First : server(n);
            if (port == null) continue;
            int begin = (n - 1) * size, end = Math.Min(data.Length, begin + size);
            var article = new MemoryStream();
            article.Write(Encoding.UTF8.GetBytes($"From: AlnoTec tests <tests@alnotec.test>\r\nNewsgroups: alt.binaries.test\r\n"
                + $"Subject: {subject}\r\nMessage-ID: <{ids[n - 1]}>\r\n\r\n"
                + $"=ybegin part={n} total={parts} line=128 size={data.Length} name={name}\r\n=ypart begin={begin + 1} end={end}\r\n"));
            int column = 0;
            for (int i = begin; i < end; i++)
            {
                // NUL, TAB, LF, CR, space, dot and '=' are escaped, so no line needs dot-stuffing.
                var c = (byte)(data[i] + 42);
                if (c is 0 or 9 or 10 or 13 or 32 or 46 or 61) { article.WriteByte((byte)'='); c += 64; column++; }
                article.WriteByte(c);
                if (++column >= 128) { article.Write("\r\n"u8); column = 0; }
            }
            if (column > 0) article.Write("\r\n"u8);
            article.Write(Encoding.ASCII.GetBytes($"=yend size={end - begin} part={n} pcrc32={Crc(data, begin, end):x8} crc32={crc:x8}\r\n.\r\n"));
            using var client = new TcpClient("127.0.0.1", port.Value);
            var stream = client.GetStream();
            var replies = new StreamReader(stream, Encoding.ASCII);
            string Send(string? command)
            {
                if (command != null) stream.Write(Encoding.UTF8.GetBytes(command + "\r\n"));
                return replies.ReadLine() ?? "";
            }
            Assert.StartsWith("20", Send(null));
            Assert.StartsWith("20", Send("MODE READER"));
            Assert.StartsWith("340", Send("POST"));
            stream.Write(article.ToArray());
            Assert.StartsWith("240", Send(null));
        }
        return new Posted(name, subject, ids, size * 2L + 1024);
    }

    internal static string Nzb(string folder, params Posted[] files)
    {
        XNamespace ns = "http://www.newzbin.com/DTD/2003/nzb";
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".nzb");
        new XDocument(new XElement(ns + "nzb", files.Select(f => new XElement(ns + "file",
            new XAttribute("poster", "tests@alnotec.test"), new XAttribute("subject", f.Subject),
            new XElement(ns + "groups", new XElement(ns + "group", "alt.binaries.test")),
            new XElement(ns + "segments", f.Ids.Select((id, i) => new XElement(ns + "segment",
                new XAttribute("bytes", f.SegmentBytes), new XAttribute("number", i + 1), id))))))).Save(path);
        return path;
    }

    // Runs a tool (par2, or ctlinnd as user news) and requires it to succeed.
    internal static void Run(string folder, string file, params string[] arguments)
    {
        var info = new ProcessStartInfo(file) { WorkingDirectory = folder, RedirectStandardOutput = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000) && process.ExitCode == 0, file + " failed");
    }

    internal static void Cancel(string id) =>
        Run("/", "su", "news", "-s", "/bin/sh", "-c", $"/usr/lib/news/bin/ctlinnd cancel '<{id}>'");

    internal static byte[] Random(int length, int seed)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    private static uint Crc(byte[] data, int begin, int end)
    {
        uint crc = ~0u;
        for (int i = begin; i < end; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
        }
        return ~crc;
    }
}

// A loopback relay to the TLS news port that passes each connection's first `limit` bytes from
// the server and then holds the rest, so a download stops midway until it is cancelled.
internal sealed class Relay : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.IPv6Any, 0);
    private readonly List<TcpClient> open = new();
    internal int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    internal Relay(long limit)
    {
        listener.Server.DualMode = true;
        listener.Start();
        _ = Accept(limit);
    }

    private async Task Accept(long limit)
    {
        try
        {
            for (;;)
            {
                var client = await listener.AcceptTcpClientAsync();
                var server = new TcpClient("127.0.0.1", News.TlsPort);
                lock (open) open.AddRange(new[] { client, server });
                _ = Pump(client.GetStream(), server.GetStream(), long.MaxValue);
                _ = Pump(server.GetStream(), client.GetStream(), limit);
            }
        }
        catch (Exception) { } // the listener was stopped
    }

    private static async Task Pump(Stream from, Stream to, long limit)
    {
        var buffer = new byte[16384];
        try
        {
            for (int count; limit > 0 && (count = await from.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, limit)))) > 0; limit -= count)
                await to.WriteAsync(buffer.AsMemory(0, count));
        }
        catch (Exception) { } // either side closed
    }

    public void Dispose()
    {
        listener.Stop();
        lock (open) open.ForEach(c => c.Dispose());
    }
}
