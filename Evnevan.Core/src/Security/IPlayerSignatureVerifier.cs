namespace Evnevan.Core.Security;

/// <summary>Checks that an executable is the Roblox Player its publisher signed.</summary>
public interface IPlayerSignatureVerifier
{
    /// <summary>Throws <see cref="System.IO.InvalidDataException" /> when the file is not trusted.</summary>
    void VerifyRobloxPlayer(string exePath);
}
