/*
 * Holds one package's name, byte sizes, MD5 hex digest and target directory.
 */
namespace Evnevan.Core.ManagedPlayer;

/// <summary>
/// Record equality compares all five values, so identical entries are equal.
/// </summary>
public sealed record PackageRecord(string Name, long CompressedBytes, long ExpandedBytes, string Md5Hex, string TargetDirectory);
