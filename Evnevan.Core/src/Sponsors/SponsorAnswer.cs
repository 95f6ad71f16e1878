/*
 * Immutable record, compared by value, holding a sponsor's text, link, image reference and
 * optional end time.
 */
namespace Evnevan.Core.Sponsors;

public sealed record SponsorAnswer(
string Id,
string Advertiser,
string Title,
string Body,
string CtaLabel,
Uri Url,
string ImagePath,
string ImageVersion,
DateTimeOffset? EndsAt = null);
