using System.Text.Json.Serialization;

namespace Evnevan.Core.Social;

/// <summary>
/// Evnevan Pro as the service reports it: whether it is active, on which plan, and until when
/// it is paid; the service alone decides it.
/// </summary>
public sealed record ProStatus(
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("plan")] string? Plan,
    [property: JsonPropertyName("until")] string? Until)
{
    /// <summary>Not paid.</summary>
    public static readonly ProStatus None = new(false, null, null);
}
