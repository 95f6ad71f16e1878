/*
 * Two immutable records with value equality; the status record carries flags, a reason string and
 * a read-only list of link records.
 */
using System.Collections.Generic;

namespace Evnevan.Desktop;

public sealed record PlayLink(string Scheme, string Opens, bool WindowsChoice, bool Taken);

public sealed record PlayLinksStatus(
    bool On,
    bool Installed,
    bool Eligible,
    string Reason,
    bool Active,
    IReadOnlyList<PlayLink> Links
);
