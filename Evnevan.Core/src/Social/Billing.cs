namespace Evnevan.Core.Social;

/// <summary>The answer from a billing request: who's signed in, their Pro status, and the plans.</summary>
public sealed record BillingAnswer(bool SignedIn, ProStatus Pro, IReadOnlyList<BillingPlan> Plans, bool CanManage);

/// <summary>The billing status: whether billing is available, who's signed in, their Pro status, and the plans.</summary>
public sealed record BillingStatus(
    bool Available, bool SignedIn, ProStatus Pro, IReadOnlyList<BillingPlan> Plans, bool CanManage);
