/*
 * Carries handshake data: the two-argument constructor fills player name and version, while
 * Success and Fail build replies that differ in which fields they set.
 */
namespace LiveryLink.Network;

public class HandshakeContent
{
    public HandshakeContent()
    {
    }

    public HandshakeContent(string playerName, Version version)
    {
        PlayerName = playerName;
        Version = version;
    }

    public Version Version { get; set; }
    public string? ServerName { get; set; }
    public string? PlayerName { get; set; }
    public string? TraceHeader { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public LiveryShare[] Liveries { get; set; } = Array.Empty<LiveryShare>();

    public static HandshakeContent Success(string serverName, Version serverVersion, string traceHeader)
    {
        return new HandshakeContent()
        {
            ServerName = serverName,
            Version = serverVersion,
            TraceHeader = traceHeader
        };
    }
    
    public static HandshakeContent Fail(Version minClientVersion)
    {
        // Sets only Version and leaves ServerName and TraceHeader null, unlike Success.
        return new HandshakeContent()
        {
            Version = minClientVersion
        };
    }
}
