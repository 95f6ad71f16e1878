/*
 * Contract for reading and switching the active installation id.
 */
namespace Evnevan.Core.ManagedPlayer;

/// <summary>
///     Auswahl der aktiven <c>Player-&lt;id&gt;</c>-Installation.
/// </summary>
public interface IManagedPlayerSelection
{
    string CurrentInstallationId();

    bool TrySelectPromoted(string expectedId, string installedId);

    bool TrySelect(string installationId, System.Func<bool> stillInstalled);

    void WithSelection(System.Action<string> work);

    /// <summary>
    /// Default returns a fresh empty set, not null, though the signature allows null.
    /// </summary>
    public System.Collections.Generic.IReadOnlySet<string>? ModifiedFiles(string installationId)
    {
        return new System.Collections.Generic.HashSet<string>();
    }

    /// <summary>
    /// Default treats every id as installed.
    /// </summary>
    public bool IsInstalled(string installationId)
    {
        return true;
    }
}
