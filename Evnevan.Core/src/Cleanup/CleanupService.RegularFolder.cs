namespace Evnevan.Core.Cleanup;

public sealed partial class CleanupService
{
    // A folder that is there and is not a link. One that cannot be looked at is not one.
    private static bool RegularFolder(string path)
    {
        try
        {
            DirectoryInfo folder = new(path);
            return folder.Exists && !IsLink(folder);
        }
        catch (Exception error) when (Expected(error) || error is ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
