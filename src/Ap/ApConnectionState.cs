/*
 * Where the client's connection to the server stands.
 */
namespace SbgArchipelago.Ap;

internal enum ApConnectionState
{
    Disconnected,
    Connecting,
    Connected,
}
