namespace Evnevan.Core.Cleanup;

/// <summary>How many files an item holds and how many bytes they take.</summary>
public readonly record struct FileTally(int Files, long Bytes);
