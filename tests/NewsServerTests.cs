/*
 * Checks the NewsServer constructor's validation: values at the edges of each accepted range are
 * kept, with host and username trimmed but the password left as given, and each row of a table of
 * bad settings makes the constructor throw an ArgumentException that carries a message.
 */
using System;
using Xunit;

namespace AlnoTec.Tests;

public sealed class NewsServerTests
{
    [Fact]
    public void SettingsAtTheLimitsAreTakenWithHostAndUsernameTrimmed()
    {
        var server = new NewsServer(" news.example.com ", 65535, true, " reader ", " secret ", 100, true, 3);
        Assert.Equal(("news.example.com", "reader", " secret "), (server.Host, server.Username, server.Password));
        // A bracketed IPv6 literal is accepted together with an empty username and password, and
        // the last argument can be left out.
        new NewsServer("[2001:db8::1]", 119, false, "", "", 1, false); // anonymous access
    }

    /// <summary>
    /// Each row breaks one rule; the fourth host has labels of 63, 63, 63 and 62 characters, which
    /// with three dots makes 254 characters.
    /// </summary>
    public static TheoryData<string, int, string, string, int, int> Refused => new()
    {
        { "nntp://news.example.com", 563, "", "", 8, 1 },
        { "news.example.com/path", 563, "", "", 8, 1 },
        { "  ", 563, "", "", 8, 1 },
        { string.Join(".", new string('a', 63), new string('b', 63), new string('c', 63), new string('d', 62)), 563, "", "", 8, 1 },
        { "news.example.com", 0, "", "", 8, 1 },
        { "news.example.com", 65536, "", "", 8, 1 },
        { "news.example.com", 563, "", "", 0, 1 },
        { "news.example.com", 563, "", "", 101, 1 },
        { "news.example.com", 563, "", "", 8, 0 },
        { "news.example.com", 563, "", "", 8, 4 },
        { "news.example.com", 563, "  ", "secret", 8, 1 },
        { "news.example.com", 563, "reader", "", 8, 1 },
        { "news.example.com", 563, "reader", "secret\r\nQUIT", 8, 1 },
        { "news.example.com", 563, new string('r', 481), "secret", 8, 1 },
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void ABadSettingIsRefusedWithAMessage(string host, int port, string username, string password, int connections, int priority)
    {
        var error = Assert.Throws<ArgumentException>(() => new NewsServer(host, port, true, username, password, connections, true, priority));
        Assert.False(string.IsNullOrEmpty(error.Message));
    }
}
