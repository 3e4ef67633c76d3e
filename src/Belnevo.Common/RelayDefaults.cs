namespace Belnevo.Common;

/// <summary>
/// Default public relay address. Host and viewer use the same default relay;
/// the host registers with its ID and device secret, while a viewer that knows only the ID
/// can connect from anywhere without port forwarding.
/// </summary>
public static class RelayDefaults
{
    public const string Host = "relay.example";
    public const int Port = 41000;
    /// <summary>
    /// The port is written out separately here and must stay equal to Port.
    /// </summary>
    public const string Address = Host + ":41000";
}
