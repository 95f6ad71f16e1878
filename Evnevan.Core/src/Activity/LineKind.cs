namespace Evnevan.Core.Activity;

/// <summary>What one Roblox Player log line tells about the game.</summary>
public enum LineKind
{
    /// <summary>Nothing the tracker follows.</summary>
    None,
    /// <summary>The client starts joining a server: job and place.</summary>
    Join,
    /// <summary>The join's load-time report: place, universe and user.</summary>
    JoinLoadTime,
    /// <summary>Any other line of the network channel.</summary>
    Network,
    /// <summary>The address of the server being joined.</summary>
    Server,
    /// <summary>The server accepted the connection.</summary>
    Connected,
    /// <summary>The connection to the server was lost.</summary>
    Disconnected,
    /// <summary>The person left the game.</summary>
    Left,
    /// <summary>A teleport to another server begins.</summary>
    Teleport,
    /// <summary>The game is being torn down.</summary>
    TearingDown,
    /// <summary>A stage every join passes through; its name is in the text.</summary>
    PlayStage,
    /// <summary>The start of the client settings dump; the first JSON chunk is in the text.</summary>
    ClientSettings,
    /// <summary>A fast flag the client refused; its name is in the text.</summary>
    DeniedFlag,
}
