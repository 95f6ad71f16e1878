/*
 * Sealed exception that takes only a message and adds no fields or inner exception.
 */
namespace Evnevan.Core.Sponsors;

public sealed class SponsorRefusedException : Exception
{
    public SponsorRefusedException(string message) : base(message)
    {
    }
}
