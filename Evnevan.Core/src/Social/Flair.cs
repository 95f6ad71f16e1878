/*
 * Value-compared record of five nullable strings; Scene defaults to null when omitted.
 */
namespace Evnevan.Core.Social;

public sealed record Flair(string? PackId, string? Name, string? Accent, string? Base, string? Scene = null);
