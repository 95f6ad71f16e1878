namespace Evnevan.Core.Servers;

/// <summary>A private-server request that cannot be done; the message is safe to show.</summary>
public sealed class ServersException : InvalidOperationException
{
    public ServersException(string message) : base(message)
    {
    }
}
