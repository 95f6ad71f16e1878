/*
 * Immutable value pairing a plan name with an optional amount and a currency.
 */
namespace Evnevan.Core.Social;

/// <summary>
/// Amount may be null, and equality compares all three values.
/// </summary>
public sealed record BillingPlan(string Plan, long? Amount, string Currency);
