using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Garmeza.Gui.Media;

public static class EdgeRoute
{
  // How long a remembered address outlives its observation.
  public static readonly TimeSpan Remember = TimeSpan.FromMinutes(30);
  public static readonly TimeSpan ProbeTime = TimeSpan.FromSeconds(3);

  public static Func<string, IPAddress[]>? ResolveForTest { get; }
  public static IReadOnlyCollection<IPAddress>? BlockedForTest { get; }
  public static bool HangForTest { get; }
  public static IReadOnlyList<(IPAddress first, IPAddress last)>? RangesForTest { get; }
  public static IReadOnlyList<IPAddress>? GlobalForTest { get; }
  public static Func<DateTime>? NowForTest { get; }
  public static List<IPAddress>? ProbedForTest { get; }

  private static DateTime Now => NowForTest?.Invoke() ?? DateTime.UtcNow;

  // Whether a host is served through Cloudflare's edge. For any other host
  // everything here is a no-op.
  public enum Kind { None, Cloudflare }

  // https://www.cloudflare.com/ips-v4 and ips-v6.
  private static readonly (uint network, int bits)[] CloudflareV4 =
  [
    (Ip(173, 245, 48, 0), 20), (Ip(103, 21, 244, 0), 22), (Ip(103, 22, 200, 0), 22),
    (Ip(103, 31, 4, 0), 22), (Ip(141, 101, 64, 0), 18), (Ip(108, 162, 192, 0), 18),
    (Ip(190, 93, 240, 0), 20), (Ip(188, 114, 96, 0), 20), (Ip(197, 234, 240, 0), 22),
    (Ip(198, 41, 128, 0), 17), (Ip(162, 158, 0, 0), 15), (Ip(104, 16, 0, 0), 13),
    (Ip(104, 24, 0, 0), 14), (Ip(172, 64, 0, 0), 13), (Ip(131, 0, 72, 0), 22),
  ];
  private static readonly (IPAddress network, int bits)[] CloudflareV6 =
  [
    (IPAddress.Parse("2400:cb00::"), 32), (IPAddress.Parse("2606:4700::"), 32),
    (IPAddress.Parse("2803:f800::"), 32), (IPAddress.Parse("2405:b500::"), 32),
    (IPAddress.Parse("2405:8100::"), 32), (IPAddress.Parse("2a06:98c0::"), 29),
    (IPAddress.Parse("2c0f:f248::"), 32),
  ];
  private static readonly uint[] CloudflarePair = [Ip(104, 21, 7, 165), Ip(172, 67, 130, 87)];

  private static readonly object Gate = new();
  private static readonly Dictionary<string, (IPAddress address, DateTime seen)> Remembered =
    new(StringComparer.OrdinalIgnoreCase);
  private static readonly Dictionary<string, List<IPAddress>> Dialed =
    new(StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// The address is packed big-endian, the first octet highest, so the numeric order matches the
  /// address order used by the range tests.
  /// </summary>
  private static uint Ip(uint a, uint b, uint c, uint d) => a << 24 | b << 16 | c << 8 | d;
  private static uint V4(IPAddress address)
  {
    var b = address.GetAddressBytes();
    return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
  }
  private static IPAddress Address(uint v4) =>
    new(new[] { (byte)(v4 >> 24), (byte)(v4 >> 16), (byte)(v4 >> 8), (byte)v4 });

  public static Kind KindOf(string host) =>
    host.ToLowerInvariant() switch
    {
      "licensing.edge.example" or "edge.example" => Kind.Cloudflare,
      _ => Kind.None
    };

  // Whether an address belongs to the family's ranges — the allowlist that
  // keeps a poisoned resolver from steering the connection at a victim.
  public static bool InRanges(Kind kind, IPAddress address)
  {
    if (kind == Kind.None) return false;
    // IPv4-mapped IPv6 addresses are checked against the IPv4 ranges.
    if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
    if (RangesForTest != null)
      return address.AddressFamily == AddressFamily.InterNetwork
             && RangesForTest.Any(r => V4(address) >= V4(r.first) && V4(address) <= V4(r.last));
    if (address.AddressFamily == AddressFamily.InterNetwork)
    {
      var v4 = V4(address);
      return CloudflareV4.Any(r => (v4 & Mask(r.bits)) == (r.network & Mask(r.bits)));
    }
    return address.AddressFamily == AddressFamily.InterNetworkV6 && CloudflareV6.Any(r => InV6(address, r));
  }
  /// <summary>
  /// Zero bits is handled apart because a C# uint shift by 32 wraps to a shift by 0 and would give
  /// all ones. Mask(20) is 0xFFFFF000.
  /// </summary>
  private static uint Mask(int bits) => bits == 0 ? 0 : uint.MaxValue << (32 - bits);
  private static bool InV6(IPAddress address, (IPAddress network, int bits) range)
  {
    var a = address.GetAddressBytes();
    var n = range.network.GetAddressBytes();
    for (var i = 0; i < 16; i++)
    {
      var bits = range.bits - i * 8;
      if (bits <= 0) break;
      // For a /29 the first three bytes compare in full and the fourth byte uses mask 0xF8. Later
      // bytes are never compared.
      var mask = (byte)(bits >= 8 ? 0xFF : 0xFF << (8 - bits));
      if ((a[i] & mask) != (n[i] & mask)) return false;
    }
    return true;
  }

  // The failure that reroutes: a connect that timed out, a handshake that
  // never finished, or TLS dying before the server spoke.
  public static bool BlockShaped(Exception failure)
  {
    // The timeout or TLS failure usually arrives wrapped, for example inside an
    // HttpRequestException, so the whole inner chain is searched.
    for (Exception? ex = failure; ex != null; ex = ex.InnerException)
    {
      switch (ex)
      {
        case SocketException { SocketErrorCode: SocketError.TimedOut }:
        case TimeoutException: // a parked handshake is the same signal
        case AuthenticationException: // TLS died before the server spoke
          return true;
      }
    }
    return false;
  }

  // Addresses in the same /24 as the given one, nearest first, alternating
  // above and below it. Addresses in `skip` are left out.
  public static List<IPAddress> Neighbors(IPAddress address, int count, ICollection<IPAddress>? skip = null)
  {
    var found = new List<IPAddress>();
    var asIp = V4(address);
    // Only the last octet varies. For example, from .10 the order is .11, .9, .12, .8 and so on.
    var last = (int)(asIp & 0xFF);
    for (var step = 1; step < 255 && found.Count < count; step++)
    {
      foreach (var candidate in new[] { last + step, last - step })
      {
        // Host numbers 0 and 255 are never produced, so near an edge only one side yields. For
        // example, from .1 the walk gives .2, .3, .4.
        if (candidate < 1 || candidate > 254 || found.Count >= count) continue;
        var neighbor = Address((asIp & 0xFFFFFF00) | (uint)candidate);
        if (skip?.Contains(neighbor) == true) continue;
        found.Add(neighbor);
      }
    }
    return found;
  }

  // Everything to probe, most likely first: the known pair, then the pair's
  // neighbours, then the neighbours of every resolved IPv4 address. Anything
  // that already failed is left out.
  public static List<IPAddress> Candidates(Kind kind, IReadOnlyList<IPAddress> resolved, IReadOnlyCollection<IPAddress> failed)
  {
    var found = new List<IPAddress>();
    if (kind == Kind.None) return found;
    var excluded = new HashSet<IPAddress>(failed);
    void Add(IPAddress address) { if (excluded.Add(address)) found.Add(address); }
    // Interleaves the lists: the first entry of each list, then the second of each, then the
    // third. Each list holds at most three, so one list cannot crowd out the others.
    void Round(List<List<IPAddress>> lists)
    {
      for (var pass = 0; pass < 3; pass++)
      {
        foreach (var list in lists)
        {
          if (pass < list.Count) Add(list[pass]);
        }
      }
    }

    var pair = GlobalForTest ?? CloudflarePair.Select(Address).ToArray();
    foreach (var address in pair) Add(address);

    var siblings = resolved.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
    // Neighbours must not repeat a failed, resolved or pair address, so those are all excluded
    // before any /24 is walked.
    var notNeighbors = new HashSet<IPAddress>(excluded.Concat(siblings).Concat(pair));

    if (GlobalForTest == null)
      Round(pair.Select(a => Neighbors(a, 3, notNeighbors)).ToList());
    Round(siblings.Select(a => Neighbors(a, 3, notNeighbors)).ToList());
    return found;
  }

  // A handler whose connections go through ConnectAsync: the remembered
  // address first, otherwise each resolved address in turn.
  //
  // `connectTimeout` bounds each connect.
  public static SocketsHttpHandler Handler(TimeSpan? connectTimeout = null)
  {
    var handler = new SocketsHttpHandler { ConnectCallback = ConnectAsync };
    if (connectTimeout is { } budget) handler.ConnectTimeout = budget;
    return handler;
  }

  // After a failed connect to an edge host: probe other edge addresses and
  // remember the first one that answers, so the next connect dials it.
  // Nothing is rerouted through a proxy, or when the resolver or the dialed
  // addresses point outside the edge's ranges.
  public static async Task<bool> RerouteAsync(Uri uri, CancellationToken cancel)
  {
    var kind = KindOf(uri.Host);
    // Only HTTPS is rerouted, except when resolution is overridden for tests.
    if (kind == Kind.None || Proxied(uri) || uri.Scheme != Uri.UriSchemeHttps && ResolveForTest == null)
      return false;
    IPAddress[] resolved;
    try
    {
      resolved = await ResolveAsync(uri.Host, cancel).ConfigureAwait(false);
    }
    catch (Exception) when (!cancel.IsCancellationRequested) { return false; }
    List<IPAddress> dialed;
    lock (Gate)
      dialed = Dialed.TryGetValue(uri.Host, out var tried) ? new List<IPAddress>(tried) : new List<IPAddress>();
    // Reroute only when there is both a resolution and a record of what was dialed, every resolved
    // address lies in the edge ranges, and every dialed address was either resolved or lies in
    // those ranges. An empty record, such as a host never connected through this handler, means no
    // reroute.
    if (resolved.Length == 0 || dialed.Count == 0 || !resolved.All(a => InRanges(kind, a))
        || !dialed.All(a => resolved.Contains(a) || InRanges(kind, a)))
      return false;

    var candidates = Candidates(kind, resolved, dialed);
    var health = uri.Host.Equals("licensing.edge.example", StringComparison.OrdinalIgnoreCase);
    var answers = await Task.WhenAll(candidates.Select(a => ProbeAsync(uri, a, health, cancel))).ConfigureAwait(false);
    // All probes run at once, but the winner is the earliest in candidate order that answered, not
    // the fastest, so the known pair beats its neighbours whenever both answer.
    var winner = candidates.Where((_, i) => answers[i]).FirstOrDefault();
    if (winner == null) return false;
    // A later winner replaces any earlier one and restarts the thirty minutes.
    lock (Gate) Remembered[uri.Host] = (winner, Now);
    return true;
  }

  // Sends the request `make` builds; when it fails the way a block does, the edge is rerouted
  // and a fresh request goes once more. A request can only be sent once, hence the maker.
  public static async Task<HttpResponseMessage> SendAsync(HttpClient client, Func<HttpRequestMessage> make,
    HttpCompletionOption completion, CancellationToken cancel)
  {
    var request = make();
    try
    {
      return await client.SendAsync(request, completion, cancel).ConfigureAwait(false);
    }
    catch (Exception failure) when (!cancel.IsCancellationRequested && BlockShaped(failure))
    {
      if (request.RequestUri is not { } uri || !await RerouteAsync(uri, cancel).ConfigureAwait(false)) throw;
    }
    return await client.SendAsync(make(), completion, cancel).ConfigureAwait(false);
  }

  public static IPAddress? Recall(string host)
  {
    lock (Gate)
    {
      // An entry counts only while younger than Remember and not stamped in the future, so a clock
      // stepped backwards drops it instead of keeping it alive longer than thirty minutes.
      return Remembered.TryGetValue(host, out var hit) && Now - hit.seen < Remember && Now >= hit.seen
        ? hit.address
        : null;
    }
  }

  private static void Forget(string host, IPAddress address)
  {
    lock (Gate)
    {
      if (Remembered.TryGetValue(host, out var hit) && hit.address.Equals(address))
        Remembered.Remove(host);
    }
  }

  // Whether requests to the host go through a proxy, in which case no
  // address is rerouted. A proxy setting that cannot be read counts as one.
  private static bool Proxied(Uri uri)
  {
    try
    {
      var proxy = HttpClient.DefaultProxy;
      // The proxy returning the URI itself means a direct connection, so only a different target
      // counts as proxied.
      return !proxy.IsBypassed(uri) && proxy.GetProxy(uri) is { } target && target != uri;
    }
    catch { return true; }
  }

  private static async Task<IPAddress[]> ResolveAsync(string host, CancellationToken cancel) =>
    ResolveForTest?.Invoke(host)
    ?? await Dns.GetHostAddressesAsync(host, cancel).ConfigureAwait(false);

  private static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancel)
  {
    var endpoint = context.DnsEndPoint;

    if (KindOf(endpoint.Host) == Kind.None)
    {
      var plain = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
      try
      {
        await plain.ConnectAsync(endpoint, cancel).ConfigureAwait(false);
        return new NetworkStream(plain, ownsSocket: true);
      }
      catch { plain.Dispose(); throw; }
    }

    // The remembered address goes first, alone; when it fails it is
    // forgotten and the failure goes to the caller.
    if (Recall(endpoint.Host) is { } pinned)
    {
      try { return await DialAsync(pinned, endpoint.Port, cancel).ConfigureAwait(false); }
      catch (Exception)
      {
        Forget(endpoint.Host, pinned);
        // The record of dialed addresses becomes just the pinned address. A later reroute then
        // excludes it from the candidates and sees a non-empty record.
        Note(endpoint.Host, [pinned]);
        throw;
      }
    }

    var resolved = await ResolveAsync(endpoint.Host, cancel).ConfigureAwait(false);
    // With an overridden resolver only the first address is dialed, so "dialed" is exactly one
    // address.
    if (ResolveForTest != null) resolved = resolved.Take(1).ToArray();
    var tried = new List<IPAddress>();
    Exception? last = null;
    try
    {
      foreach (var address in resolved)
      {
        // Recorded before the dial, not after, so an attempt that never
        // returns still counts as dialed.
        tried.Add(address);
        try { return await DialAsync(address, endpoint.Port, cancel).ConfigureAwait(false); }
        catch (SocketException failure) { last = failure; }
      }
    }
    finally
    {
      // Unconditionally: a reroute needs "what .NET dialed", and after a
      // failed sequence that is exactly what this must still say.
      Note(endpoint.Host, tried);
    }
    // An empty resolution reaches here with no dial attempted and reports HostNotFound. Otherwise
    // the last socket failure is rethrown.
    throw last ?? new SocketException((int)SocketError.HostNotFound);
  }

  private static void Note(string host, List<IPAddress> tried)
  {
    lock (Gate)
    {
      Dialed[host] = tried;
    }
  }

  private static async ValueTask<Stream> DialAsync(IPAddress address, int port, CancellationToken cancel)
  {
    if (BlockedForTest?.Contains(address) == true)
    {
      // The blocked path shows as a connect that never settles rather
      // than one refused: hanging here exercises the per-address
      // ConnectTimeout end to end.
      if (HangForTest) await Task.Delay(Timeout.Infinite, cancel).ConfigureAwait(false);
      // This is reported as a timeout so that BlockShaped treats it like a real blocked route.
      throw new SocketException((int)SocketError.TimedOut);
    }
    var family = address.AddressFamily;
    var socket = new Socket(family, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
    try
    {
      await socket.ConnectAsync(new IPEndPoint(address, port), cancel).ConfigureAwait(false);
      return new NetworkStream(socket, ownsSocket: true);
    }
    catch { socket.Dispose(); throw; }
  }

  // HTTP rather than TCP: a filter can accept a connection to the address
  // and still refuse the name. Each probe waits at most ProbeTime.
  private static async Task<bool> ProbeAsync(Uri uri, IPAddress address, bool health, CancellationToken cancel)
  {
    if (BlockedForTest?.Contains(address) == true) return false;
    // Probes run concurrently and the list is not thread-safe, so adds go under Gate.
    lock (Gate) ProbedForTest?.Add(address);
    using var host = new SocketsHttpHandler
    {
      UseProxy = false, AllowAutoRedirect = false,
      ConnectTimeout = ProbeTime,
      ConnectCallback = (context, token) => DialAsync(address, context.DnsEndPoint.Port, token)
    };
    using var client = new HttpClient(host) { Timeout = ProbeTime };
    try
    {
      // The URI keeps the host name, so SNI and the Host header name the
      // real host while the connection goes to the probed address.
      using var request = health
        ? new HttpRequestMessage(HttpMethod.Get, new Uri(uri, "/health"))
        : new HttpRequestMessage(HttpMethod.Head, uri);
      using var answer = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
      var status = (int)answer.StatusCode;
      // Without a health endpoint, any 2xx counts. Redirects are not followed, so a 3xx fails.
      if (!health) return status is >= 200 and < 300;
      var body = await answer.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
      // The health endpoint must return exactly this body after trimming. A 200 with any other
      // content, such as a filter's page, counts as a failure.
      return status == 200 && body.Trim() == """{"ok":true}""";
    }
    catch (Exception) { return false; } // dead or walled off
  }
}
