/*
 * Decides which URLs an embedded browser may show, save as a start page or treat as NZB downloads,
 * and which origins a page may navigate to or request. GeekNavigation holds static URL tests. The
 * non-Pro edition is limited to HTTPS nzbgeek.info hosts, while Pro accepts any URL that
 * IndexerNavigation.TryWebUrl accepts. IndexerNavigation keeps per-instance state: an entered
 * address, the origin granted for the current navigation ID, and the grant of the committed
 * document. Callers use Enter before Start, call Start for each step of a navigation with its ID,
 * and call Commit once the document is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
namespace AlnoTec
{
  internal static class GeekNavigation
  {
    internal static bool IsSite(string url)
    { Uri value; return Uri.TryCreate(url, UriKind.Absolute, out value) &&
      value.Scheme==Uri.UriSchemeHttps && value.IsDefaultPort &&
      value.UserInfo.Length==0 &&
      (value.IdnHost.Equals("nzbgeek.info", StringComparison.OrdinalIgnoreCase) ||
       value.IdnHost.EndsWith(".nzbgeek.info", StringComparison.OrdinalIgnoreCase)); }
    /// <summary>
    /// Unlike the non-Pro test, the Pro test also accepts plain HTTP and any DNS or IP host.
    /// </summary>
    internal static bool CanBrowse(string url)
    { if(false==Edition.IsPro) return IsSite(url); Uri value; return IndexerNavigation.TryWebUrl(url, out value); }
    /// <summary>
    /// Form-style decoding turns a plus into a space before resolving escapes, so a+b gives "a b"
    /// while a%2Bb gives a+b.
    /// </summary>
    private static string Decode(string value)
    { return Uri.UnescapeDataString(value.Replace("+", " ")); }
    /// <summary>
    /// Normalizes names for list lookups, so api_key, api-key and API[KEY] all become apikey.
    /// </summary>
    private static string Key(string value)
    { return value.Replace("-", "").Replace("_", "")
      .Replace("[", "").Replace("]", "").ToLowerInvariant(); }
    /// <summary>
    /// Returns true only when every path segment and every query parameter passes. It refuses
    /// action routes, .nzb files, credential or session parameters, long opaque codes and
    /// state-changing operations.
    /// </summary>
    private static bool SafeBookmarkPart(string path, string query)
    {
      // Decoding first means %3A is tested as a colon. A percent sign left after decoding, as in
      // %253A, is refused by the next test.
      path=Decode(path);
      if(path.IndexOfAny(new[]{'%','\\',':',';','@','?','#','='})>=0 ||
        path.Any(char.IsControl)) return false;
      bool authentication=false;
      foreach(string raw in path.Split('/'))
      {
        // Only the part before the first dot is looked up, so logout.php matches logout. The raw
        // segment is still checked for a .nzb ending.
        string segment=Key(raw.Split('.')[0]);
        if(ActionRoutes.Contains(segment) ||
          raw.EndsWith(".nzb", StringComparison.OrdinalIgnoreCase)) return false;
        // Because the path is scanned fully before the query, an authentication segment anywhere
        // makes the query loop also refuse email, username, code and state.
        if(segment=="login"||segment=="logon"||segment=="register"||
          segment=="recover"||segment=="recovery"||segment=="reset"||
          segment=="verify"||segment=="activate"||segment=="auth")
          authentication=true;
      }
      // Both ampersand and semicolon separate parameters, and the empty pieces left by doubled
      // separators are skipped.
      foreach(string raw in query.TrimStart('?').Split(new[]{'&',';'},
        StringSplitOptions.RemoveEmptyEntries))
      {
        int separator=raw.IndexOf('=');
        // A parameter without an equals sign is read as a name with an empty value.
        string name=Key(Decode(separator<0 ? raw : raw.Substring(0, separator)));
        string value=Decode(separator<0 ? "" : raw.Substring(separator+1));
        // After Key, a name must be letters and digits only, so a.b or a%20b is refused. Suffix
        // tests catch names missing from the list, such as csrftoken or userpassword, and a value
        // holding another URL is refused.
        if(name.Length==0 || false==name.All(char.IsLetterOrDigit) ||
          PrivateParameters.Contains(name) ||
          name.EndsWith("token") || name.EndsWith("password") ||
          name.EndsWith("secret") || name.EndsWith("sessionid") ||
          value.Any(char.IsControl) || value.Contains("://")) return false;
        if(authentication && (name=="email" || name=="username" ||
          name=="code" || name=="state")) return false;
        // An r or code value of 24 or more characters without whitespace is refused. A shorter
        // value, or one with spaces, passes.
        if((name=="r"||name=="code") && value.Length>=24 &&
          false==value.Any(char.IsWhiteSpace)) return false;
        // Operation values are normalized like names, so t=get, do=Delete_All and mode=remove-item
        // are all refused.
        if(name=="t"||name=="action"||name=="do"||name=="cmd"||name=="mode")
        {
          string operation=Key(value);
          if(ChangingActions.Contains(operation) ||
            operation.StartsWith("delete") || operation.StartsWith("remove"))
            return false;
        }
      }
      return true;
    }
    /// <summary>
    /// A start page must be browsable, at most 4096 characters, have no action word as a host
    /// label, and pass the path and query checks. It must also not count as an NZB download even
    /// under a generic binary content type.
    /// </summary>
    internal static bool CanSaveStartPage(string url)
    {
      if(string.IsNullOrEmpty(url)||url.Length>4096||false==CanBrowse(url))
        return false;
      // CanBrowse has already parsed this string successfully, so the constructor does not throw
      // here.
      Uri uri=new Uri(url);
      // Host labels are checked too, so a host such as api.nzbgeek.info cannot be saved.
      if(uri.IdnHost.Split('.').Any(ActionRoutes.Contains) ||
        false==SafeBookmarkPart(uri.AbsolutePath, uri.Query) ||
        IsNzbDownload(url, "", "application/octet-stream")) return false;
      // The fragment after # or #! is checked like a URL. #!/search?q=x splits at the question
      // mark, #q=x is read as a query alone, and #/browse as a path alone.
      string fragment=uri.Fragment.TrimStart('#', '!');
      if(fragment.Length==0) return true;
      int query=fragment.IndexOf('?');
      if(query>=0) return SafeBookmarkPart(fragment.Substring(0, query),
        fragment.Substring(query+1));
      return fragment.Contains("=") ? SafeBookmarkPart("", fragment) :
        SafeBookmarkPart(fragment, "");
    }
    /// <summary>
    /// Tests run in order: blob URLs, then an explicit NZB name, route or MIME type, then a
    /// generic-type gate, then the Pro attachment rule, known download routes, the API CDN route,
    /// and API get requests.
    /// </summary>
    internal static bool IsNzbDownload(string url, string suggested, string contentType,
      string page=null, string disposition=null)
    {
      // Parameters are dropped, so application/x-nzb; charset=utf-8 compares as application/x-nzb.
      string type=(contentType ?? "").Split(';')[0].Trim().ToLowerInvariant();
      bool nzb=(suggested ?? "").EndsWith(".nzb", StringComparison.OrdinalIgnoreCase);
      bool nzbType=type=="application/x-nzb"||type=="application/nzb";
      if(null!=url&&url.StartsWith("blob:", StringComparison.OrdinalIgnoreCase))
      {
        // Documents can create object URLs.  They are controlled by their creator,
        // so only saved NZB data from the current trusted origin is downloadable.
        string blob=url.Substring(5);
        // A null page fails CanBrowse and is refused. The blob's embedded URL must be browsable
        // too, and the name or type must already say NZB.
        if(false==CanBrowse(page)||false==CanBrowse(blob)||(false==nzb&&false==nzbType))
          return false;
        Uri bloburi=new Uri(blob);
        // Accepted only when the blob's origin equals the page's origin, there is no query or
        // fragment, and the path is exactly one hyphenated GUID.
        if(IndexerNavigation.Origin(bloburi)==IndexerNavigation.Origin(new Uri(page))
          && 0==bloburi.Query.Length && 0==bloburi.Fragment.Length)
        { Guid unused; return Guid.TryParseExact(bloburi.AbsolutePath.TrimStart('/'),
          "D", out unused); }
        return false;
      }
      if(false==CanBrowse(url))
        return false;
      // Some indexers deliver NZBs through navigation or with an argument-free PHP
      // URL.  API searches and administration pages still must not be captured.
      Uri uri=new Uri(url);
      // Last path segment, lowercased with a trailing slash removed, so /api/ and /api both give
      // api.
      string route=Path.GetFileName(uri.AbsolutePath.TrimEnd('/')).ToLowerInvariant();
      if(nzb || route.EndsWith(".nzb") || nzbType) return true;
      // Pages and downloads share several ordinary PHP URL shapes.  Use a MIME
      // test to reject HTML before applying those route and query rules.
      bool potential=type==""||type=="application/octet-stream"||type=="text/xml"||
        type=="application/xml"||type=="text/plain"||type=="application/x-download";
      // Only an empty, generic binary, XML or plain-text type continues, so text/html ends the
      // test here.
      if(false==potential) return false;
      // Accept an attachment download whose suggested name has no extension or is XML.
      if(Edition.IsPro && false==string.IsNullOrEmpty(disposition))
      {
        // Only the disposition type before the first semicolon is compared, so attachment;
        // filename=x counts as attachment.
        string presentation=disposition.Split(';')[0].Trim();
        if(presentation.Equals("attachment", StringComparison.OrdinalIgnoreCase) &&
          (!Path.HasExtension(suggested ?? "") ||
          string.Equals(Path.GetExtension(suggested), ".xml", StringComparison.OrdinalIgnoreCase)))
          return true;
      }
      // These PHP-style routes are accepted on any browsable host once the type gate has passed.
      if(route=="getnzb"||route=="getnzb.php"||route=="downloadnzb.php"||route=="download.php")
        return true;
      if(uri.IdnHost=="api.nzbgeek.info" && route=="cdn")
        return true;
      // In the non-Pro edition, only the nzbgeek API host may reach the API rule.
      if(false==Edition.IsPro && uri.IdnHost!="api.nzbgeek.info") return false;
      // An API URL counts only with a literal t=get or t=g pair, matched case-insensitively.
      // t=search or the encoded t%3Dget does not match.
      if(route=="api"||(Edition.IsPro && (route=="api.php" || route=="newznab")))
      {
        string query=uri.Query.TrimStart('?');
        string[] parameters=query.Split('&');
        return parameters.Any(p=>string.Equals(p, "t=get",
          StringComparison.OrdinalIgnoreCase) || string.Equals(p, "t=g",
          StringComparison.OrdinalIgnoreCase));
      }
      return false;
    }
    // Path segments and host labels that keep a page from being saved as a start page.
    private static readonly HashSet<string> ActionRoutes=new HashSet<string>(
      StringComparer.OrdinalIgnoreCase)
    { "oauth", "callback", "logout", "logoff", "signout", "api", "cdn", "rss",
      "getnzb", "downloadnzb", "getfile", "grab", "delete", "remove", "submit", "token",
      "geekkey", "apikey", "unsubscribe", "confirmreset", "resetpassword" };

    /// <summary>
    /// Parameter names, compared after Key, whose presence keeps a URL from being saved.
    /// </summary>
    private static readonly HashSet<string> PrivateParameters=new HashSet<string>(
      StringComparer.OrdinalIgnoreCase)
    { "key", "geekkey", "apikey", "rsskey", "session", "sid", "phpsessid", "sessionid",
      "cookie", "password", "pass", "pwd", "auth", "authorization", "jwt", "token",
      "accesstoken", "refreshtoken", "ticket", "secret", "signature", "sig", "otp",
      "authcode", "verificationcode", "recoverycode", "confirmationcode", "csrf", "nonce",
      "del", "delete", "logout", "downloadnzb", "grab", "confirm", "activate",
      "verify", "reset" };

    /// <summary>
    /// Normalized values of t, action, do, cmd or mode that refuse a start page.
    /// </summary>
    private static readonly HashSet<string> ChangingActions=new HashSet<string>(
      StringComparer.OrdinalIgnoreCase)
    { "get", "g", "getnzb", "download", "downloadnzb", "delete", "remove", "submit",
      "logout", "logoff", "signout", "confirm", "cartadd", "cartdel", "addtocart",
      "unsubscribe", "reset", "verify", "activate", "save", "savechanges", "changepassword" };
  }

  // There is one configured indexer origin plus one explicit external-origin grant.
  // The navigation ID prevents an event already queued for the previous document from
  // changing the next document.
  internal sealed class IndexerNavigation
  {
    // Public-host lookups are cached per host and expire so an indexer cannot
    // permanently launder one allowed navigation into unrestricted DNS probes.
    private readonly Dictionary<string, Task<bool>> publicHosts=
      new Dictionary<string, Task<bool>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Next time the host cache is emptied. It is moved 30 seconds ahead each time the cache is
    /// cleared.
    /// </summary>
    private DateTime renew=DateTime.UtcNow.AddSeconds(30);
    /// <summary>
    /// granted is the origin allowed for the current navigation. displayedGrant belongs to the
    /// committed document; ResumeDocument restores it and popups copy it.
    /// </summary>
    private string entered, granted, displayedGrant;
    /// <summary>
    /// ID that owns granted. It is zero after Clear, so a Start with ID zero is never treated as
    /// new.
    /// </summary>
    private ulong navigation;
    /// <summary>
    /// Accepts only http or https URLs of at most 8192 characters, with no control characters,
    /// backslashes or user info, and a DNS, IPv4 or IPv6 host. The scheme is checked on the raw
    /// text before parsing.
    /// </summary>
    internal static bool TryWebUrl(string value, out Uri uri)
    {
      uri=null;
      if(string.IsNullOrWhiteSpace(value) || value.Length>8192 || value.Any(char.IsControl) ||
        value.IndexOf('\\')>=0)
        return false;
      if(!value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
        !value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        return false;
      if(!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
        uri.UserInfo.Length!=0 || uri.Port<1)
        return false;
      return uri.HostNameType==UriHostNameType.Dns ||
        uri.HostNameType==UriHostNameType.IPv4 || uri.HostNameType==UriHostNameType.IPv6;
    }
    internal static bool TryAddress(string text, out Uri uri)
    {
      string value=(text ?? "").Trim();
      if(TryWebUrl(value, out uri)) return true;
      // Relative forms such as /path, #frag or ?q, and the listed non-web schemes, are refused
      // instead of being read as host names.
      if(value.Length==0 || value.Contains("://") || value.StartsWith("/") ||
        value.StartsWith("#") || value.StartsWith("?") || new[]{
        "file:", "data:", "javascript:", "vbscript:", "about:", "blob:",
        "shell:", "ms-appx:", "view-source:" }.Any(s=>value.StartsWith(s,
        StringComparison.OrdinalIgnoreCase))) return false;
      return TryWebUrl("https://"+value, out uri);
    }
    internal static string Origin(Uri uri)
    { return uri.GetLeftPart(UriPartial.Authority); }
    private static bool PublicAddress(IPAddress address)
    {
      if(address.IsIPv4MappedToIPv6) address=address.MapToIPv4();
      byte[] b=address.GetAddressBytes();
      // IPv6 is public only inside 2000::/3, excluding 2002::/16 and 2001:0::/32.
      if(address.AddressFamily==AddressFamily.InterNetworkV6)
        return (b[0]&0xe0)==0x20 && (b[0]!=0x20 || (b[1]!=0x02 &&
          (b[1]!=0x01 || b[2]!=0 || b[3]!=0)));
      return b[0]!=0 && b[0]!=10 && b[0]!=127 && b[0]<224 &&
        (b[0]!=100 || (b[1]&0xc0)!=64) && (b[0]!=169 || b[1]!=254) &&
        (b[0]!=172 || b[1]<16 || b[1]>31) && (b[0]!=192 || (b[1]!=168 && b[1]!=0)) &&
        (b[0]!=198 || (b[1]!=18 && b[1]!=19));
    }
    // Keep alternate spellings of loopback or LAN hosts on the configured route.
    private static bool IsLocal(Uri uri)
    {
      // Brackets and a trailing dot are stripped so that [::1] and localhost. are recognized. A
      // name is local if it is loopback, has no dot, or ends in a listed suffix.
      string host=uri.IdnHost.Trim('[', ']').TrimEnd('.').ToLowerInvariant();
      IPAddress address;
      if(IPAddress.TryParse(host, out address)) return !PublicAddress(address);
      return uri.IsLoopback || false==host.Contains(".") || new[]{".localhost",".local",
        ".internal",".lan",".home",".home.arpa"}.Any(host.EndsWith);
    }
    /// <summary>
    /// Start compares the next new navigation's URL with this value, so Enter must come first.
    /// </summary>
    internal void Enter(string url) { entered=url; }
    /// <summary>
    /// Refuses a non-web URL. A granted origin passes, and a local host outside the grant is
    /// refused. Any other URL passes but clears the grant.
    /// </summary>
    internal bool Start(string url, ulong id)
    {
      Uri uri;
      if(false==TryWebUrl(url, out uri)) return false;
      // Only the first call for an ID sets the grant; later calls with the same ID, such as
      // redirects, reuse it.
      if(id!=navigation)
      {
        navigation=id;
        // The entered value must equal the parsed AbsoluteUri exactly, by ordinal comparison, to
        // grant the origin. In either case, entered is consumed.
        granted=string.Equals(uri.AbsoluteUri, entered, StringComparison.Ordinal)
          ? Origin(uri) : displayedGrant;
        entered=null;
      }
      if(Origin(uri)==granted) return true;
      if(IsLocal(uri)) return false;
      // An address typed into AlnoTec is an explicit grant for that origin
      // until another top-level navigation begins.
      granted=null; return true;
    }
    /// <summary>
    /// The grant is copied only while id is still the current navigation.
    /// </summary>
    internal void Commit(ulong id) { if(id==navigation) displayedGrant=granted; }
    /// <summary>
    /// Undoes a grant that Start set or cleared for the current ID.
    /// </summary>
    internal void ResumeDocument(ulong id)
    { if(id==navigation) granted=displayedGrant; }
    /// <summary>
    /// After this, the next Start with any nonzero ID is treated as new.
    /// </summary>
    internal void Clear() { entered=granted=displayedGrant=null; navigation=0; }
    /// <summary>
    /// The popup shares the opener's grants but has no entered address, a zero ID and its own host
    /// cache.
    /// </summary>
    internal IndexerNavigation PopupScope()
    { return new IndexerNavigation{displayedGrant=displayedGrant, granted=granted}; }
    /// <summary>
    /// Granted origins and public IP literals answer at once, and local hosts are refused. A DNS
    /// name passes only if all its resolved addresses are public.
    /// </summary>
    internal Task<bool> AllowRequest(string url)
    {
      Uri uri;
      if(false==TryWebUrl(url, out uri)) return Task.FromResult(false);
      if(Origin(uri)==granted) return Task.FromResult(true);
      if(IsLocal(uri)) return Task.FromResult(false);
      if(uri.HostNameType!=UriHostNameType.Dns) return Task.FromResult(true);
      // The whole cache is dropped at most every 30 seconds instead of entries expiring one by
      // one.
      if(DateTime.UtcNow>=renew) { publicHosts.Clear(); renew=DateTime.UtcNow.AddSeconds(30); }
      Task<bool> pending;
      if(publicHosts.TryGetValue(uri.IdnHost, out pending)) return pending;
      // A hostile DNS record must never stall WebView2.  Few resources use a hostname;
      // IP-literal requests still receive the exact configured-origin checks.
      if(publicHosts.Count>=256) return Task.FromResult(false);
      pending=ResolvePublic(uri.IdnHost);
      // The task is stored before it completes, so later requests for the same host share one
      // lookup.
      publicHosts.Add(uri.IdnHost, pending);
      return pending;
    }
    /// <summary>
    /// Gives false on a 5-second timeout, an empty answer, a socket or argument error, or any
    /// non-public address. A name resolving to one public address and one 10.x address is refused.
    /// </summary>
    private static async Task<bool> ResolvePublic(string host)
    {
      try
      {
        Task<IPAddress[]> lookup=Dns.GetHostAddressesAsync(host);
        Task finished=await Task.WhenAny(lookup, Task.Delay(5000)).ConfigureAwait(false);
        // On timeout, the lookup's eventual result is ignored.
        if(!ReferenceEquals(finished, lookup)) return false;
        IPAddress[] result=await lookup.ConfigureAwait(false);
        return result.Length>0 && result.All(PublicAddress);
      }
      catch(SocketException) { return false; }
      catch(ArgumentException) { return false; }
    }
    /// <summary>
    /// Unlike Start, this changes no state. A local host is allowed only when it is the granted
    /// origin.
    /// </summary>
    internal bool MayNavigate(string url)
    {
      Uri uri;
      return TryWebUrl(url, out uri) && (false==IsLocal(uri) || Origin(uri)==granted);
    }
  }
}
