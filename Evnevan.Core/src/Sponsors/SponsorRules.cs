namespace Evnevan.Core.Sponsors;

/// <summary>What a sponsor's answer must be for it to be shown or opened.</summary>
public static class SponsorRules
{
    /// <summary>
    /// Whether the address reads exactly as its canonical form: nothing in it is changed by
    /// parsing (case, escapes, a default port, dots), so what is opened is what was checked.
    /// </summary>
    public static bool IsAsWritten(Uri uri) =>
        uri is { IsAbsoluteUri: true } && uri.OriginalString == uri.AbsoluteUri;
}
