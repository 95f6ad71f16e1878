using System;

namespace Evnevan.Core.Sponsors;

/// <summary>The profile or universe could not be reached just now.</summary>
public sealed class SponsorUnavailableException : Exception
{
    /// <summary>
    /// Only a message is carried, with no inner exception behind it.
    /// </summary>
    public SponsorUnavailableException(string message) : base(message) { }
}
