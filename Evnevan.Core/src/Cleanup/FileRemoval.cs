namespace Evnevan.Core.Cleanup;

/// <summary>What one removal pass did: files removed, the bytes they freed, and files left in place.</summary>
public readonly record struct FileRemoval(int Removed, long Bytes, int Skipped)
{
    public static FileRemoval operator +(FileRemoval a, FileRemoval b) =>
        new(a.Removed + b.Removed, a.Bytes + b.Bytes, a.Skipped + b.Skipped);
}
