/*
 * Message-only exception deriving from InvalidOperationException, so handlers catching that base
 * type also catch it.
 */
using System;

namespace Evnevan.Core.Guides;

public sealed class GuidesException : InvalidOperationException {
    public GuidesException(string message) : base(message) {}
}
