/*
 * Chooses a recovery for each WebView2 process failure by passing WindowLifecycle.OnPageFailure
 * the time since the last reload, renderer end and restart, plus the recent restarts. Next stores
 * the time of any reload or renderer end it picks, so later failures see it.
 */
namespace Evnevan.Desktop.Shell;

using System;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;

internal sealed class PageFailures
{
	private readonly long? restartedAt;
	private readonly IReadOnlyList<long> restarts;
	private readonly Func<long> clock;
	private long? reloadedAt;
	private long? rendererEndedAt;

	internal PageFailures(
		long? restartedAt = null, IReadOnlyList<long>? restarts = null, Func<long>? clock = null)
	{
		this.restartedAt = restartedAt;
		this.restarts = restarts ?? Array.Empty<long>();
		this.clock = clock ?? (() => Environment.TickCount64);
	}

	internal PageRecovery Next(CoreWebView2ProcessFailedKind kind, bool quitting)
	{
		var now = this.clock();
		// Null when that event never happened; with now 9000 and at 4000 the result is five
		// seconds.
		TimeSpan? Since(long? at) => at is { } time ? TimeSpan.FromMilliseconds(now - time) : null;
		var decision = WindowLifecycle.OnPageFailure(
			kind, quitting, Since(this.reloadedAt), Since(this.restartedAt),
			Since(this.rendererEndedAt), WindowLifecycle.RecentRestarts(this.restarts, now));
		if (decision == PageRecovery.Reload) this.reloadedAt = now;
		else if (decision == PageRecovery.EndRenderer) this.rendererEndedAt = now;
		return decision;
	}
}
