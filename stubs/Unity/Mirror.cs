// Stand-in for Mirror's NetworkBehaviour, NetworkServer, NetworkTime and NetworkConnectionToClient,
// written from what the mod calls. One process is both server and client, as in a hosted game.
using UnityEngine;

namespace Mirror
{
    public class NetworkBehaviour : MonoBehaviour
    {
        // Set by the game for the local player's objects.
        public bool isLocalPlayer { get; set; }

        // Every object lives on the server whenever the server runs.
        public bool isServer => NetworkServer.active;

        public NetworkConnectionToClient connectionToClient { get; set; }
    }

    public class NetworkConnectionToClient
    {
        public NetworkConnectionToClient(int connectionId) { this.connectionId = connectionId; }

        public int connectionId { get; }
    }

    public static class NetworkServer
    {
        public static bool active { get; set; }
    }

    public static class NetworkTime
    {
        public static double predictedTime => Time.unscaledTimeAsDouble;
    }
}
