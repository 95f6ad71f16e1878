using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Evnevan.Core.Activity;

/// <summary>
/// One public IPv4 endpoint of a game server.
/// </summary>
/// <remarks>
/// Instances built through <see cref="From"/> only ever hold a public address and a
/// port in 1..65535.
/// </remarks>
public sealed record GameServer(System.Net.IPAddress Address, int Port)
{
    /// <summary>Reads a dotted address and a port, or null when either is malformed or the address is not public.</summary>
    public static GameServer? From(string ip, string port)
    {
        // NumberStyles.None rejects signs and surrounding spaces. Port 0 is refused.
        if (!int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number is < 1 or > 65_535) return null;

        var fields = ip.Split('.');
        if (fields.Length is not 4) return null;

        // Each octet: one to three digits, no leading zero, at most 255.
        var bytes = new byte[4];
        for (var i = 0; i < 4; i++)
        {
            if (fields[i].Length is > 3 or 0 || (fields[i].Length > 1 && fields[i][0] is '0')) return null;
            if (!int.TryParse(fields[i], NumberStyles.None, CultureInfo.InvariantCulture, out var octet) || octet > 255) return null;
            bytes[i] = (byte)octet;
        }
        return IsPublic(bytes) ? new GameServer(new System.Net.IPAddress(bytes), number) : null;
    }

    /// <summary>
    /// The address as a 32-bit number, most significant byte first.
    /// </summary>
    public uint Number
    {
        get
        {
            var b = Address.GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }
    }

    /// <summary>
    /// Whether the address is a public one: Not this host, not a private network,
    /// not link-local, not multicast or reserved, not a documentation range.
    /// </summary>
    public static bool IsPublic(ReadOnlySpan<byte> b) => b.Length == 4
        && b[0] is not (0 or 10 or 127) and < 224
        && !(b[0] is 100 && b[1] is >= 64 and <= 127)       // shared address space
        && !(b[0] is 169 && b[1] is 254)                    // link-local
        && !(b[0] is 172 && b[1] is >= 16 and <= 31)        // private
        && !(b[0] is 192 && b[1] is 0 && (b[2] is 0 or 2))  // IETF protocol, TEST-NET-1
        && !(b[0] is 192 && b[1] is 88 && b[2] is 99)       // 6to4 relay anycast
        && !(b[0] is 192 && b[1] is 168)                    // private
        && !(b[0] is 198 && b[1] is 18 or 19)               // benchmarking
        && !(b[0] is 198 && b[1] is 51 && b[2] is 100)      // TEST-NET-2
        && !(b[0] is 203 && b[1] is 0 && b[2] is 113);      // TEST-NET-3

    /// <summary>"1.2.3.4:56789", always in the dotted order.</summary>
    public override string ToString() => $"{Address}:{Port.ToString(CultureInfo.InvariantCulture)}";
}

/// <summary>Where a server is located.</summary>
public sealed record ServerPlace(string City, string Region, string Country, string CountryCode)
{
    /// <summary>The city and country code, e.g. "Ashburn, US".</summary>
    public string Short => City + ", " + CountryCode;
}

/// <summary>
/// The table of server address prefixes and their places, bundled into the build
/// as the embedded resource <c>RobloxServerPlaces.json</c>.
/// </summary>
public static class RobloxServerPlaces
{
    public const string ResourceName = "Evnevan.Core.Activity.RobloxServerPlaces.json";

    /// <summary>
    /// The table is read on the first use of Find or Count. Lazy caches a load failure, so every
    /// later use rethrows it.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<(uint Network, uint Mask, ServerPlace Place)>> Table
        = new(Load);

    /// <summary>
    /// Where a server is, or null for a server the table holds no entry for. Among
    /// prefixes that contain it, the narrowest decides.
    /// </summary>
    public static ServerPlace? Find(GameServer? server)
    {
        if (server is null) return null;
        var number = server.Number;
        ServerPlace? place = null;
        uint mask = 0;
        foreach (var (network, entryMask, entryPlace) in Table.Value)
            if ((number & entryMask) == network && (place is null || entryMask > mask))
            {
                mask = entryMask;
                place = entryPlace;
            }
        return place;
    }

    /// <summary>The number of prefixes loaded.</summary>
    public static int Count => Table.Value.Count;

    /// <summary>
    /// Reads the table's two parts: the named places, and the prefixes that refer to them.
    /// </summary>
    internal static IReadOnlyList<(uint Network, uint Mask, ServerPlace Place)> Parse(JsonElement root)
    {
        var names = new Dictionary<string, ServerPlace>(StringComparer.Ordinal);
        foreach (var entry in root.GetProperty("places").EnumerateObject())
        {
            var place = entry.Value;
            // A place name given twice makes Add throw, which fails the whole load.
            names.Add(entry.Name, new ServerPlace(
                Required(place, "city"), Required(place, "region"), Required(place, "country"),
                Required(place, "countryCode")));
        }

        var spans = new List<(uint, uint, ServerPlace)>();
        foreach (var prefix in root.GetProperty("prefixes").EnumerateArray())
        {
            var text = Required(prefix, "prefix");

            // The endpoint's address, with anything after it a length. From checks the octets' own ranges.
            var slash = text.IndexOf('/');
            // The port "1" only satisfies From. Because From refuses non-public addresses, a
            // prefix for a private range fails the load. A missing slash, or nothing before it,
            // also fails.
            var address = slash > 0 ? GameServer.From(text[..slash], "1") : null;
            if (address is null || !int.TryParse(text[(slash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var length)
                || length < 8 || length > 32)
                throw new InvalidDataException($"Bad prefix {text}.");

            // A length of 8..32 keeps the shift count in 0..24. C# masks shift counts to five
            // bits, so a length of 0 would shift by nothing and give a full mask. For example, /20
            // gives 0xFFFFF000.
            var mask = uint.MaxValue << (32 - length);
            if ((address.Number & mask) != address.Number)
                throw new InvalidDataException($"Prefix {text} has host bits.");
            // The places part is read first so that each prefix can resolve its place. An unknown
            // name fails the whole load.
            if (!names.TryGetValue(Required(prefix, "place"), out var place)) throw new InvalidDataException($"Prefix {text} names no known place.");
            spans.Add((address.Number, mask, place));
        }
        return spans;
    }

    private static string Required(JsonElement element, string name)
    {
        // An empty string counts as missing.
        if (element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String
            && value.GetString() is { Length: > 0 } text) return text;
        throw new InvalidDataException($"Missing {name}.");
    }

    private static IReadOnlyList<(uint, uint, ServerPlace)> Load()
    {
        // The name must match the embedded resource's manifest name exactly, or the load fails
        // here.
        using var stream = typeof(RobloxServerPlaces).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("The server places table is missing from the build.");
        using var document = JsonDocument.Parse(stream);
        return Parse(document.RootElement);
    }
}
