using System.Text.Json;
using System.Text.RegularExpressions;
using Evnevan.Core.Games;
using Evnevan.Core.Social;

namespace Evnevan.Core.Sponsors;

/// <summary>
/// The sponsor slot: the current sponsor from the Evnevan service, its picture saved under the
/// public folder, and its link opened only for that sponsor's own id.
/// </summary>
public sealed partial class SponsorService : IDisposable
{
    /// <summary>How long an answer stands before the service is asked again.</summary>
    public static readonly TimeSpan DefaultKeep = TimeSpan.FromMinutes(30);

    private readonly SponsorApi? api;
    private readonly string folder;
    private readonly string cacheBaseUrl;
    private readonly Action<Uri>? open;
    private readonly GamesClock clock;
    private readonly TimeSpan keep;
    private readonly object gate = new();
    private (SponsorAnswer? Answer, SponsorView? View, DateTimeOffset At)? current;

    public SponsorService(SponsorApi? api, string publicRoot, string cacheBaseUrl, Action<Uri>? open,
        GamesClock? clock = null, TimeSpan? keep = null)
    {
        this.api = api;
        folder = Path.Combine(Path.GetFullPath(publicRoot), "sponsor");
        this.cacheBaseUrl = cacheBaseUrl;
        this.open = open;
        this.clock = clock ?? GamesClock.Real;
        this.keep = keep ?? DefaultKeep;
    }

    /// <summary>The sponsor to show now, or null for none (no service, an empty slot, or an ended run).</summary>
    public async Task<SponsorView?> GetAsync(CancellationToken cancellation)
    {
        if (api is null) return null;
        var now = clock.UtcNow;
        lock (gate)
        {
            if (current is { } kept && now - kept.At < keep && now >= kept.At)
                return Running(kept.Answer, now) ? kept.View : null;
        }
        var answer = Read(await api.AnswerAsync(cancellation));
        SponsorView? view = null;
        if (answer is not null)
        {
            var (bytes, format) = await api.ImageAsync(answer.ImagePath, cancellation);
            var file = "sponsor-" + answer.Id + "-" + answer.ImageVersion + format switch
            {
                ImageFormat.Png => ".png",
                ImageFormat.Jpeg => ".jpg",
                _ => ".webp",
            };
            var path = Path.Combine(folder, file);
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(folder);
                var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    await File.WriteAllBytesAsync(temporary, bytes, cancellation);
                    File.Move(temporary, path, overwrite: true);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            view = new SponsorView(answer.Id, answer.Advertiser, answer.Title, answer.Body, answer.CtaLabel, cacheBaseUrl + "sponsor/" + file);
        }
        lock (gate) current = (answer, view, now);
        return Running(answer, now) ? view : null;
    }

    /// <summary>Opens the current sponsor's link, when <paramref name="id"/> is that sponsor's and it still runs.</summary>
    public bool Open(string id)
    {
        SponsorAnswer? answer;
        lock (gate) answer = current?.Answer;
        if (open is null || answer is null || answer.Id != id || !Running(answer, clock.UtcNow)) return false;
        open(answer.Url);
        return true;
    }

    public void Dispose() => api?.Dispose();

    private static bool Running(SponsorAnswer? answer, DateTimeOffset now) =>
        answer is not null && (answer.EndsAt is not { } end || now < end);

    /// <summary>The service's answer, null for an empty slot; refused unless every field is as it should be.</summary>
    private static SponsorAnswer? Read(byte[] bytes)
    {
        SponsorAnswer? answer;
        try { answer = JsonSerializer.Deserialize<SponsorAnswer>(bytes, SocialJson.Options); }
        catch (JsonException) { throw Refused(); }
        if (answer is null) return null;
        if (answer.Id is null || !Name().IsMatch(answer.Id) || !SocialJson.IsLine(answer.Advertiser, 80)
            || !SocialJson.IsLine(answer.Title, 120) || !SocialJson.IsLine(answer.Body, 500) || !SocialJson.IsLine(answer.CtaLabel, 40)
            || answer.Url is not { IsAbsoluteUri: true } url || url.Scheme != Uri.UriSchemeHttps || !SponsorRules.IsAsWritten(url)
            || answer.ImagePath is null || !ImagePath().IsMatch(answer.ImagePath)
            || answer.ImageVersion is null || !Name().IsMatch(answer.ImageVersion))
            throw Refused();
        return answer;
    }

    private static SponsorRefusedException Refused() => new("The sponsor answer is not one Evnevan shows.");

    [GeneratedRegex(@"^[A-Za-z0-9_-]{1,64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Name();

    [GeneratedRegex(@"^/v1/sponsor/[A-Za-z0-9_-]{1,64}/[A-Za-z0-9][A-Za-z0-9_.-]{0,99}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ImagePath();
}
