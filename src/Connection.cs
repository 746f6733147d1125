/*
 * Fetches and decodes yEnc-encoded articles from an NNTP server. NewsConnection opens the socket,
 * optionally wraps it in TLS, reads the greeting and signs in. RequestBodies then writes a batch
 * of BODY commands, and each ReadBody call reads one status line and hands the shared WireReader
 * to Yenc, which consumes lines up to the lone dot terminator. Yenc fills a DecodedPart whose
 * buffer may be reserved from a shared PartBufferBudget, and checks the part's length and CRC-32
 * using the table-driven Crc32 class. Replies must be read in the order the commands were written,
 * since they all arrive through one reader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace AlnoTec {

/// <summary>Bit-reflected CRC-32 processed 8 bytes at a time with eight 256-entry tables.</summary>
internal static class Crc32 {
  /// <summary>
  /// Eight stacked 256-entry tables: layer 0 is the ordinary byte table, and layer k gives the CRC
  /// effect of a byte followed by k zero bytes, which lets Update fold eight input bytes per step.
  /// </summary>
  private static readonly uint[] table = MakeTable();

  private static uint[] MakeTable() {
    uint[] result = new uint[256 * 8];
    for (uint i = 0; i < 256; i++) {
      uint item = i;
      for (int bit = 0; bit < 8; bit++)
        item = (item & 1) == 0 ? item >> 1 : (item >> 1) ^ 0xedb88320;
      result[i] = item;
    }
    for (int i = 0; i < 256; i++)
      for (int layer = 1; layer < 8; layer++) {
        uint previous = result[(layer - 1) * 256 + i];
        // Each higher layer advances the previous layer's value by one more zero byte, using the
        // layer-0 table on its low byte.
        result[layer * 256 + i] = result[(byte)previous] ^ (previous >> 8);
      }
    return result;
  }

  /// <summary>
  /// Takes and returns the raw register without pre- or post-inversion, so callers start from
  /// uint.MaxValue and complement the result. Only the first count bytes of data are read.
  /// </summary>
  public static uint Update(uint state, byte[] data, int count) {
    int i = 0;
    for (; i <= count - 8; i += 8) {
      // The running state is combined with the first four bytes at once; the earliest byte uses
      // the highest layer because seven more bytes follow it in this step.
      uint current = state ^ BitConverter.ToUInt32(data, i);
      state = table[7 * 256 + (current & 255)] ^ table[6 * 256 + ((current >> 8) & 255)] ^
              table[5 * 256 + ((current >> 16) & 255)] ^ table[4 * 256 + (current >> 24)] ^
              table[3 * 256 + data[i + 4]] ^ table[2 * 256 + data[i + 5]] ^
              table[256 + data[i + 6]] ^ table[data[i + 7]];
    }
    // Any remainder of fewer than eight bytes, or the whole input when count is below 8, is
    // processed one byte at a time.
    for (; i < count; i++) state = table[(state ^ data[i]) & 255] ^ (state >> 8);
    return state;
  }
}

/// <summary>
/// Result of one decoded article: the name and total size from the begin line, the zero-based
/// Offset and 1-based Number of a multipart article (Number stays 0 without a part field), the
/// checksums and the decoded bytes.
/// </summary>
internal sealed class DecodedPart : IDisposable {
  public string Name;
  public long Size;
  public long Offset;
  public int Number;
  public uint? FileCrc;
  internal uint? DecodedCrc;
  public byte[] Bytes;
  private PartBufferBudget budget;
  private int reserved;

  internal byte[] Allocate(long expected, PartBufferBudget shared, CancellationToken token) {
    if (expected < 0 || expected > 32 * 1024 * 1024) throw new InvalidDataException("Invalid or oversized yEnc article.");
    // The reservation is taken before the array is created, so this may block until other parts
    // are disposed; reserved and budget are set only after Reserve returns.
    if (shared != null) { shared.Reserve((int)expected, token); reserved = (int)expected; budget = shared; }
    return new byte[(int)expected];
  }

  /// <summary>
  /// Gives the reservation back once; clearing budget makes a second call do nothing. Parts decoded
  /// without a budget keep their Bytes.
  /// </summary>
  public void Dispose() {
    if (budget == null) return;
    Bytes = null;
    budget.Release(reserved);
    budget = null;
  }
}

/// <summary>Reads LF-terminated lines from the news server stream, dropping a trailing CR.</summary>
internal sealed class WireReader {
  private readonly Stream stream;
  internal Action<int> Received;
  /// <summary>
  /// Lines longer than this 64 KiB buffer are rejected, so its size also caps line length.
  /// </summary>
  private readonly byte[] buffer = new byte[64 * 1024];
  /// <summary>
  /// Created on first use to collect a line that crosses a buffer refill, then reused.
  /// </summary>
  private byte[] spanningLine;
  private int offset, count;

  public WireReader(Stream stream) { this.stream = stream; }

  /// <summary>
  /// The returned segment points into buffer or spanningLine and stays valid only until the next
  /// call. A line wholly inside the current buffer is returned without copying; one split across
  /// reads is copied piece by piece into spanningLine.
  /// </summary>
  public ArraySegment<byte> Line() {
    int total = 0;
    while (true) {
      if (offset == count) {
        count = stream.Read(buffer, 0, buffer.Length);
        offset = 0;
        if (count == 0) throw new EndOfStreamException("The news server closed the connection.");
        // Reports the raw byte count of each read, including bytes of lines not yet returned.
        if (Received != null) Received(count);
      }
      int start = offset;
      // lf is -1 when the line continues past the data read so far.
      int lf = Array.IndexOf(buffer, (byte)10, start, count - start);
      int length = (lf < 0 ? count : lf) - start;
      if (total + length > buffer.Length) throw new InvalidDataException("The server returned an oversized line.");
      // Consumes the line and its LF, or everything read so far when no LF was found, so the next
      // iteration refills.
      offset = lf < 0 ? count : lf + 1;
      if (total == 0 && lf >= 0)
        return new ArraySegment<byte>(buffer, start, length > 0 && buffer[lf - 1] == 13 ? length - 1 : length);
      if (spanningLine == null) spanningLine = new byte[buffer.Length];
      Buffer.BlockCopy(buffer, start, spanningLine, total, length);
      total += length;
      // A CR that arrived as the last byte of an earlier read is still at the end of spanningLine
      // and is trimmed here.
      if (lf >= 0)
        return new ArraySegment<byte>(spanningLine, 0, total > 0 && spanningLine[total - 1] == 13 ? total - 1 : total);
    }
  }
}

/// <summary>Validating yEnc decoder reading directly from the wire; the begin line is read as UTF-8 with a Latin-1 fallback.</summary>
internal static class Yenc {
  /// <summary>
  /// Code page 28591 is ISO-8859-1, which maps each byte to one character and so cannot fail on any
  /// input.
  /// </summary>
  private static readonly Encoding latin = Encoding.GetEncoding(28591);
  /// <summary>
  /// Throws on invalid UTF-8 instead of substituting, which is what triggers the Latin-1 fallback.
  /// </summary>
  private static readonly UTF8Encoding utf8 = new UTF8Encoding(false, true);
  private const int MaxPart = 32 * 1024 * 1024;

  private static bool Starts(ArraySegment<byte> value, string prefix) {
    if (value.Count < prefix.Length) return false;
    for (int i = 0; i < prefix.Length; i++)
      if (value.Array[value.Offset + i] != prefix[i]) return false;
    return true;
  }

  /// <summary>
  /// Splits on single spaces into key=value pairs; tokens without '=' or starting with it are
  /// skipped, and a repeated key is an error. Example: "=ypart begin=1 end=384000" gives begin and
  /// end, while the leading "=ypart" token is skipped.
  /// </summary>
  private static Dictionary<string, string> Fields(string text) {
    var result = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (string field in text.Split(' ')) {
      int equals = field.IndexOf('=');
      if (equals <= 0) continue;
      string key = field.Substring(0, equals);
      if (result.ContainsKey(key)) throw new InvalidDataException("Duplicate field in yEnc header.");
      result.Add(key, field.Substring(equals + 1));
    }
    return result;
  }

  /// <summary>
  /// NumberStyles.None accepts plain decimal digits only, so signs, spaces or a value beyond long
  /// range fail as invalid.
  /// </summary>
  private static long Number(Dictionary<string, string> fields, string key) {
    string text;
    long value;
    if (!fields.TryGetValue(key, out text) || !long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value))
      throw new InvalidDataException("The yEnc article has an invalid " + key + " field.");
    return value;
  }

  /// <summary>
  /// A missing key gives null, meaning no check; otherwise 1 to 8 hex digits are folded left to
  /// right, so "1a" becomes 0x1A, and eight digits cannot overflow a uint.
  /// </summary>
  private static uint? Checksum(Dictionary<string, string> fields, string key) {
    string text;
    if (!fields.TryGetValue(key, out text)) return null;

    if (text.Length < 1 || text.Length > 8)
      throw new InvalidDataException("Invalid yEnc " + key + " checksum length (" + text.Length + "). Expected 1 to 8 hexadecimal digits.");

    uint value = 0;
    foreach (char c in text) {
      if (!Uri.IsHexDigit(c)) throw new InvalidDataException("Invalid yEnc " + key + " checksum. The " + text.Length + "-character field contains a non-hexadecimal character.");
      value = value << 4 | (uint)Uri.FromHex(c);
    }
    return value;
  }

  /// <summary>
  /// On any failure, including cancellation, the part is disposed so its budget reservation is
  /// returned before the exception propagates.
  /// </summary>
  public static DecodedPart Decode(WireReader reader, CancellationToken token, PartBufferBudget budget = null) {
    var part = new DecodedPart();
    try { DecodeInto(part, reader, token, budget); return part; }
    catch { part.Dispose(); throw; }
  }

  /// <summary>
  /// Reads until the lone dot that ends the response, so the reader is left at the next reply even
  /// after a valid trailer. Lines before =ybegin are skipped, a multipart article must follow
  /// =ybegin with =ypart, and lines after =yend are only counted.
  /// </summary>
  private static void DecodeInto(DecodedPart part, WireReader reader, CancellationToken token, PartBufferBudget budget) {
    bool begin = false, validEnd = false, expectPartRange = false;
    long expected = -1, actual = 0;
    byte[] bytes = null;
    int output = 0;
    while (true) {
      token.ThrowIfCancellationRequested();
      ArraySegment<byte> raw = reader.Line();
      byte[] line = raw.Array;
      int start = raw.Offset, end = start + raw.Count;
      if (raw.Count == 1 && line[start] == '.') break;
      // Counts wire bytes with CRLF; twice the largest part plus 64 KiB bounds how much an article
      // may send, even when its lines are skipped.
      actual += raw.Count + 2;
      if (actual > MaxPart * 2L + 64 * 1024) throw new InvalidDataException("An article exceeded the supported size.");
      if (validEnd) continue;
      if (!begin) {
        if (!Starts(raw, "=ybegin ")) continue;
        string header;
        // Strict UTF-8 keeps non-ASCII names intact; invalid UTF-8 falls back to one character per
        // byte.
        try { header = utf8.GetString(line, start, raw.Count); }
        catch (DecoderFallbackException) { header = latin.GetString(line, start, raw.Count); }
        int nameAt = header.IndexOf(" name=", StringComparison.Ordinal);
        if (nameAt < 0) throw new InvalidDataException("The yEnc article has no filename.");
        // The name is everything after " name=", so it may contain spaces; only the text before it
        // is parsed as fields.
        part.Name = header.Substring(nameAt + 6);
        var meta = Fields(header.Substring(0, nameAt));
        part.Size = Number(meta, "size");
        if (meta.ContainsKey("part")) {
          // With a part field the buffer size stays unknown until =ypart gives the byte range.
          long number = Number(meta, "part");
          if (number < 1 || number > int.MaxValue) throw new InvalidDataException("Invalid yEnc part number.");
          part.Number = (int)number;
          expectPartRange = true;
        } else {
          expected = part.Size;
          bytes = part.Allocate(expected, budget, token);
        }
        begin = true;
        continue;
      }
      if (expectPartRange) {
        if (!Starts(raw, "=ypart ")) throw new InvalidDataException("Missing yEnc part range.");
        var meta = Fields(latin.GetString(line, start, raw.Count));
        long first = Number(meta, "begin"), last = Number(meta, "end");
        // begin and end are 1-based and inclusive. Example: size=1000000 begin=384001 end=768000
        // gives Offset 384000 and 384000 expected bytes.
        if (first < 1 || last < first || last > part.Size) throw new InvalidDataException("Invalid yEnc byte range.");
        part.Offset = first - 1;
        expected = last - part.Offset;
        bytes = part.Allocate(expected, budget, token);
        expectPartRange = false;
        continue;
      }
      if (Starts(raw, "=yend ")) {
        var meta = Fields(latin.GetString(line, start, raw.Count));
        // The decoded count must match both the trailer's size and the size taken from =ybegin or
        // =ypart.
        if (output != Number(meta, "size") || output != expected) throw new InvalidDataException("A yEnc article is incomplete.");
        if (meta.ContainsKey("part") && Number(meta, "part") != part.Number) throw new InvalidDataException("Inconsistent yEnc part number.");
        part.Bytes = bytes;
        part.FileCrc = Checksum(meta, "crc32");
        // A single-part article is checked against crc32, a multipart one against pcrc32, while
        // crc32 is only stored. Without the relevant field no check is made and DecodedCrc stays
        // null.
        uint? expectedDecoded = part.Number == 0 ? part.FileCrc : Checksum(meta, "pcrc32");
        if (expectedDecoded != null) {
          part.DecodedCrc = ~Crc32.Update(uint.MaxValue, part.Bytes, part.Bytes.Length);
          if (expectedDecoded.Value != part.DecodedCrc.Value)
            throw new InvalidDataException("An article failed its yEnc checksum.");
        }
        validEnd = true;
        continue;
      }
      // Remove NNTP transport dot-stuffing, then unescape yEnc escaping.
      if (raw.Count >= 2 && line[start] == '.' && line[start + 1] == '.') start++;
      for (int i = start; i < end; i++) {
        int value = line[i];
        // An escape shifts the next byte down by 64 before the usual 42 is subtracted. Example:
        // 'k' (107) decodes to 65, and "=J" gives 74 - 64 - 42 = -32, stored as 224.
        if (value == '=') {
          if (++i >= end) throw new InvalidDataException("Incomplete yEnc escape sequence.");
          value = line[i] - 64;
        }
        // Decoding more bytes than the header promised is rejected before writing.
        if (output >= bytes.Length) throw new InvalidDataException("Invalid or oversized yEnc article.");
        bytes[output++] = (byte)(value - 42);

      }
    }
    // The message tells a truncated article from one with no yEnc content at all.
    if (!validEnd) {
      throw new InvalidDataException(begin ? "The yEnc article ended before its checksum trailer." : "This article does not contain a supported yEnc binary.");
    }
  }
}

/// <summary>Checked NNTP transport over an optional TLS connection.</summary>
internal sealed class NewsConnection : IArticleChannel, IDisposable {
  private readonly TcpClient socket;
  private readonly CancellationTokenRegistration registration;
  private readonly PartBufferBudget budget;
  private Stream stream;
  private WireReader reader;

  /// <summary>
  /// Always uses TLS and always signs in, so user and password must be valid.
  /// </summary>
  public NewsConnection(string host, int port, string user, string password, CancellationToken token, Action<int> received = null, PartBufferBudget budget = null)
    : this(host, port, user, password, true, false, token, received, budget) { }

  /// <summary>
  /// An empty username selects anonymous access, which skips credential checks and sign-in.
  /// </summary>
  internal NewsConnection(NewsServer server, CancellationToken token, Action<int> received = null, PartBufferBudget budget = null)
    : this(server.Host, server.Port, server.Username, server.Password, server.UseTls, server.Username.Length == 0, token, received, budget) { }

  /// <summary>
  /// Connects with a 15-second limit and 30-second I/O timeouts, optionally starts TLS, reads the
  /// greeting and signs in. Any failure disposes the half-built connection, and if cancellation
  /// caused it an OperationCanceledException replaces the socket error.
  /// </summary>
  private NewsConnection(string host, int port, string user, string password, bool tls, bool anonymous, CancellationToken token, Action<int> received, PartBufferBudget budget) {
    this.budget = budget;
    if (string.IsNullOrWhiteSpace(host) || Uri.CheckHostName(host) == UriHostNameType.Unknown || port < 1 || port > 65535)
      throw new ArgumentException("Enter a valid news server and TLS port.");
    if (!anonymous) { CheckCredential(user); CheckCredential(password); }
    // A bracketed IPv6 literal is unwrapped and gets an IPv6 socket.
    if (Uri.CheckHostName(host) == UriHostNameType.IPv6) {
      host = host.Trim('[', ']');
      socket = new TcpClient(AddressFamily.InterNetworkV6);
    } else socket = new TcpClient();
    // Closing the socket on cancellation unblocks a connect, read or write in progress.
    registration = token.Register(socket.Close);
    try {
      token.ThrowIfCancellationRequested();
      IAsyncResult connecting = socket.BeginConnect(host, port, null, null);
      using (WaitHandle complete = connecting.AsyncWaitHandle) {
        if (!complete.WaitOne(TimeSpan.FromSeconds(15))) throw new IOException("Timed out connecting to the news server.");
        socket.EndConnect(connecting);
      }
      socket.SendTimeout = socket.ReceiveTimeout = 30000;
      stream = socket.GetStream(); stream.ReadTimeout = stream.WriteTimeout = 30000;
      if (tls) {
        var secure = new SslStream(stream, false);
        stream = secure;
        AuthenticateTls(secure, host);
      }
      reader = new WireReader(stream);
      ReadGreeting(reader);
      if (!anonymous) {
        int result = Command("AUTHINFO USER " + user);
        // A 381 reply asks for the password; 281 after either command means signed in, so a server
        // accepting the username alone also succeeds.
        if (result == 381) result = Command("AUTHINFO PASS " + password);
        if (result != 281) throw Failure("News server sign-in failed. Check your newsreader username and password", result);
      }
      // Byte counting starts only after sign-in, so greeting and authentication lines are not
      // reported.
      reader.Received = received;
    } catch { Dispose(); token.ThrowIfCancellationRequested(); throw; }
  }

  /// <summary>
  /// Caps length at 480 and rejects control characters, since CR or LF would split the AUTHINFO
  /// command line.
  /// </summary>
  private static void CheckCredential(string value) {
    if (string.IsNullOrEmpty(value) || value.Length > 480) throw new ArgumentException("Enter your newsreader username and password.");
    foreach (char c in value) if (char.IsControl(c)) throw new ArgumentException("Newsreader credentials contain an invalid character.");
  }

  /// <summary>
  /// SslProtocols.None leaves the protocol choice to the operating system; if the runtime rejects
  /// that value, TLS 1.2 is requested instead. Certificate revocation is checked in both cases.
  /// </summary>
  internal static void AuthenticateTls(SslStream stream, string host) {
    try { stream.AuthenticateAsClient(host, null, SslProtocols.None, true); }
    catch (ArgumentException ex) when (ex.ParamName == "sslProtocolType") { stream.AuthenticateAsClient(host, null, SslProtocols.Tls12, true); }
  }

  internal static int ReadGreeting(WireReader reader) {
    int status = Status(reader); if (status != 200 && status != 201) throw Failure("The news server declined the connection", status);
    return status;
  }

  private static IOException Failure(string context, int status) {
    return new IOException(context + " (NNTP " + status + ").");
  }

  /// <summary>
  /// Parses the three-digit code at the start of a reply. For a 222 reply carrying a message id,
  /// that id must equal requestedId, catching replies out of step with the pipeline.
  /// </summary>
  private static int Status(WireReader reader, string requestedId = null) {
    ArraySegment<byte> line = reader.Line();
    if (line.Count < 3) throw new IOException("Invalid response from the news server.");
    int status;
    if (!int.TryParse(Encoding.ASCII.GetString(line.Array, line.Offset, 3), NumberStyles.None, CultureInfo.InvariantCulture, out status))
      throw new IOException("Invalid response from the news server.");
    if (status == 222 && requestedId != null) {
      int openAngle = Array.IndexOf(line.Array, (byte)'<', line.Offset + 3, line.Count - 3);
      if (openAngle >= 0) {
        // Searches from after '<' to the end of the line; with no closing '>' the reply is
        // rejected.
        int closeAngle = Array.IndexOf(line.Array, (byte)'>', openAngle + 1, line.Offset + line.Count - openAngle - 1);
        if (closeAngle < 0 || !string.Equals(Encoding.ASCII.GetString(line.Array, openAngle + 1, closeAngle - openAngle - 1), requestedId, StringComparison.Ordinal))
          throw new IOException("The news server returned an unexpected article identifier.");
      }
    }
    // Only a recognised transport-limit reply proves that this specific account
    // has no free simultaneous transport. Credential/authentication text must
    // remain an ordinary credential failure.
    if (status >= 400) {
      // Example: "502 Too many connections" has both "connection" and "too many", while an
      // authentication error without the word connection stays an ordinary status.
      string reason = Encoding.ASCII.GetString(line.Array, line.Offset + 3, line.Count - 3).ToLowerInvariant();
      if (reason.Contains("connection")
          && (reason.Contains("too many") || reason.Contains("maximum") || reason.Contains("limit reache") || reason.Contains("limit exceed") || reason.Contains("max number")))
        throw new ConnectionLimitException();
    }
    return status;
  }

  private int Command(string command) {
    byte[] request = Encoding.UTF8.GetBytes(command + "\r\n");
    stream.Write(request, 0, request.Length);
    return Status(reader);
  }

  internal void TestAnonymousReader() {
    // Looks up a random id that cannot exist; 430 (not found) or 223 (found) both show lookups are
    // allowed without signing in.
    int result = Command("STAT <" + Guid.NewGuid().ToString("N") + "@alnotec.invalid>");
    if (result != 430 && result != 223) throw Failure("The server did not permit anonymous article lookup. Check the account settings", result);
  }

  /// <summary>
  /// Writes all BODY commands at once without waiting; ReadBody must then be called once per
  /// article in the same order.
  /// </summary>
  public void RequestBodies(Segment[] articles, int start, int count) {
    StringBuilder pipeline = new StringBuilder();
    for (int i = start; i < start + count; i++) {
      string id = articles[i].Id;
      // A CR or LF inside an id would end the command early and start another line.
      if (id != null && id.IndexOfAny(new[] { '\r', '\n' }) >= 0) throw new InvalidDataException("An article identifier contains an invalid character.");
      pipeline.Append("BODY <").Append(id).Append(">\r\n");
    }
    byte[] bytes = Encoding.ASCII.GetBytes(pipeline.ToString());
    stream.Write(bytes, 0, bytes.Length);
  }

  public DecodedPart ReadBody(string id, CancellationToken token) {
    int status = Status(reader, id);
    // 430 and 423 mean the article is unavailable; these replies carry no body, so the next reply
    // is read as usual.
    if (status == 430 || status == 423) throw new MissingArticleException(status);
    if (status != 222) throw Failure("The news server refused an article", status);
    // The returned part may hold a budget reservation until it is disposed.
    return Yenc.Decode(reader, token, budget);
  }

  /// <summary>
  /// Removing the registration first stops a later cancellation from calling Close; stream may
  /// still be null when construction failed early.
  /// </summary>
  public void Dispose() {
    registration.Dispose();
    socket.Close();
    if (stream != null) stream.Dispose();
  }
}
}
