namespace Evnevan.Core.Sponsors;

/// <summary>
/// The fields of the answer that reach the screen.
/// </summary>
public sealed record SponsorView(
    string Id,
    string Advertiser,
    string Title,
    string Body,
    string CtaLabel,
    string ImageUrl);
