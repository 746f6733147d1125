/*
 * Pins the URL rules of GeekNavigation and IndexerNavigation. GeekNavigation judges a URL string
 * alone: whether it is the indexer site, whether it may be saved as a start page, and whether a
 * download is NZB data to capture. IndexerNavigation keeps state: Enter marks a typed address,
 * Start checks a navigation under a numeric id, Commit and ResumeDocument settle which origin is
 * displayed, and MayNavigate and AllowRequest consult that grant.
 */
using System.Threading.Tasks;
using Xunit;

namespace AlnoTec.Tests;

public sealed class GeekNavigationTests
{
    /// <summary>
    /// Only https on the default port, with no user info, and a host that is the site domain or one
    /// of its subdomains in any letter case counts; lookalike prefix or suffix domains do not.
    /// </summary>
    [Theory]
    [InlineData(true, "https://nzbgeek.info/")]
    [InlineData(true, "https://api.NZBgeek.info/browse")]
    [InlineData(false, "http://nzbgeek.info/")]
    [InlineData(false, "https://nzbgeek.info:8443/")]
    [InlineData(false, "https://user@nzbgeek.info/")]
    [InlineData(false, "https://evilnzbgeek.info/")]
    [InlineData(false, "https://nzbgeek.info.example.com/")]
    [InlineData(false, "nzbgeek.info")]
    public void OnlyTheIndexerOverPlainHttpsIsTheSite(bool expected, string url) =>
        Assert.Equal(expected, GeekNavigation.IsSite(url));

    /// <summary>
    /// Refused start pages include the action subdomain, sign-out, file and download paths, and any
    /// query or fragment that carries a key, a token, a sign-in email, an r value, a cart action or
    /// a redirect target.
    /// </summary>
    [Theory]
    [InlineData(true, "https://nzbgeek.info/browse.php?c=2000&sort=date")]
    [InlineData(true, "https://nzbgeek.info/#!/browse?c=2000")]
    [InlineData(false, "https://example.com/")]                          // not the site, free edition
    [InlineData(false, "https://api.nzbgeek.info/browse")]              // action host label
    [InlineData(false, "https://nzbgeek.info/logout.php")]
    [InlineData(false, "https://nzbgeek.info/files/x.nzb")]
    [InlineData(false, "https://nzbgeek.info/browse?Geek_Key=abc")]
    [InlineData(false, "https://nzbgeek.info/browse?csrftoken=abc")]
    [InlineData(false, "https://nzbgeek.info/login?email=a%40b.c")]     // sign-in replay
    [InlineData(false, "https://nzbgeek.info/browse?r=abcdefghijklmnopqrstuvwx")]
    [InlineData(false, "https://nzbgeek.info/view?action=cart-add")]
    [InlineData(false, "https://nzbgeek.info/view?next=https://x.test")]
    [InlineData(false, "https://nzbgeek.info/download.php?id=1")]       // would be captured as an NZB
    [InlineData(false, "https://nzbgeek.info/#!/logout")]
    [InlineData(false, "https://nzbgeek.info/#!apikey=abc")]
    public void OnlyAPageSafeToReopenIsSavedAsTheStartPage(bool expected, string url) =>
        Assert.Equal(expected, GeekNavigation.CanSaveStartPage(url));

    private const string Page = "https://nzbgeek.info/details?guid=1";
    private const string Guid = "6f9619ff-8b86-d011-b42d-00c04fc964ff";

    /// <summary>
    /// A site URL is captured for an .nzb name, an NZB content type, non-HTML data from getnzb.php,
    /// or t=get on the API host. A blob URL also needs the site origin, a GUID path, an .nzb name
    /// and a referring page on the site.
    /// </summary>
    [Theory]
    [InlineData(true, "https://nzbgeek.info/x", "Show.nzb", "text/html", null)]
    [InlineData(true, "https://nzbgeek.info/x", "", "application/x-nzb; charset=utf-8", null)]
    [InlineData(true, "https://nzbgeek.info/getnzb.php?id=1", "", "application/octet-stream", null)]
    [InlineData(true, "https://api.nzbgeek.info/api?t=get&id=1", "", "", null)]
    [InlineData(false, "https://api.nzbgeek.info/api?t=getinfo&id=1", "", "", null)]
    [InlineData(false, "https://nzbgeek.info/api?t=get&id=1", "", "", null)]   // free edition: API host only
    [InlineData(false, "https://nzbgeek.info/getnzb.php?id=1", "", "text/html", null)]
    [InlineData(false, "https://example.com/a.nzb", "a.nzb", "application/x-nzb", null)]
    [InlineData(true, "blob:https://nzbgeek.info/" + Guid, "a.nzb", "", Page)]
    [InlineData(false, "blob:https://nzbgeek.info/" + Guid, "a.txt", "text/plain", Page)]
    [InlineData(false, "blob:https://nzbgeek.info/not-a-guid", "a.nzb", "", Page)]
    [InlineData(false, "blob:https://api.nzbgeek.info/" + Guid, "a.nzb", "", Page)] // other origin
    [InlineData(false, "blob:https://nzbgeek.info/" + Guid, "a.nzb", "", "https://example.com/")]
    public void OnlyNzbDataFromTheSiteIsCaptured(bool expected, string url, string suggested, string type, string page) =>
        Assert.Equal(expected, GeekNavigation.IsNzbDownload(url, suggested, type, page));
}

public sealed class IndexerNavigationTests
{
    private const string Lan = "http://192.168.1.5:8080/";
    /// <summary>
    /// xUnit builds a new instance for each case, so grants never carry over between tests.
    /// </summary>
    private readonly IndexerNavigation navigation = new();

    [Fact]
    public void ALocalHostIsReachedOnlyWhenTypedAndStaysGrantedWhileDisplayed()
    {
        // Lan was never typed, so starting it is refused, while a public https host needs no
        // grant.
        Assert.False(navigation.Start(Lan, 1));
        Assert.True(navigation.Start("https://example.com/", 2));

        navigation.Enter(Lan);
        Assert.True(navigation.Start(Lan, 3));
        // Navigation 3 keeps its grant across the redirect, and Commit(3) makes Lan the displayed
        // origin that later links inherit.
        Assert.True(navigation.Start(Lan + "login", 3)); // a redirect keeps the grant
        navigation.Commit(3);
        Assert.True(navigation.MayNavigate(Lan + "page"));
        Assert.True(navigation.Start(Lan + "page", 4)); // a link inherits the displayed origin
        Assert.False(navigation.Start("http://10.0.0.1/", 4));

        Assert.True(navigation.Start("https://example.com/", 5)); // a public host drops the grant
        // Once a public navigation starts, Lan is refused both for new starts and for MayNavigate.
        Assert.False(navigation.Start(Lan, 5));
        Assert.False(navigation.MayNavigate(Lan));
        navigation.ResumeDocument(5); // cancelled: the displayed document keeps its grant
        Assert.True(navigation.MayNavigate(Lan));
        Assert.True(navigation.MayNavigate("https://example.com/x"));
    }

    [Theory]
    [InlineData("http://10.0.0.1/")]
    [InlineData("http://127.0.0.2/")]
    [InlineData("http://172.16.0.1/")]
    [InlineData("http://100.64.0.1/")]
    [InlineData("http://169.254.1.1/")]
    [InlineData("http://198.18.0.1/")]
    [InlineData("http://[::1]/")]
    [InlineData("http://[fd00::1]/")]
    [InlineData("http://[2002:a00:1::1]/")]
    [InlineData("http://localhost/")]
    [InlineData("http://router/")]
    [InlineData("http://nas.home.arpa/")]
    [InlineData("file:///C:/Windows/win.ini")]
    public async Task ARequestToAPrivateAddressIsRefused(string url)
    {
        // Loopback, private, shared, link-local and benchmark ranges in IPv4 and IPv6, a 6to4
        // address, single-label and home.arpa names, and file URLs are all refused while nothing
        // is granted.
        Assert.False(await navigation.AllowRequest(url));
        Assert.False(navigation.MayNavigate(url));
    }

    [Fact]
    public async Task ARequestToThePublicOrGrantedOriginIsAllowed()
    {
        Assert.True(await navigation.AllowRequest("http://172.32.0.1/"));
        Assert.True(await navigation.AllowRequest("http://[2a00:1450::1]/"));
        navigation.Enter(Lan);
        navigation.Start(Lan, 1);
        Assert.True(await navigation.AllowRequest(Lan + "style.css"));
    }
}
