// Stand-in for Archipelago.MultiClient.Net's DeathLink bounce feature, written from what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Archipelago.MultiClient.Net.BounceFeatures.DeathLink
{
    public sealed class DeathLink
    {
        public DeathLink(string sourcePlayer, string cause = null) : this(sourcePlayer, cause, DateTime.UtcNow) { }

        internal DeathLink(string sourcePlayer, string cause, DateTime timestamp)
        {
            Source = sourcePlayer;
            Cause = cause;
            Timestamp = timestamp;
        }

        public string Source { get; }
        public string Cause { get; }
        internal DateTime Timestamp { get; }

        /// <summary>The protocol's "time": seconds since the Unix epoch.</summary>
        internal double UnixTime => (Timestamp - DateTime.UnixEpoch).TotalSeconds;
    }

    public static class DeathLinkProvider
    {
        public static DeathLinkService CreateDeathLinkService(ArchipelagoSession session) => new(session);
    }

    public sealed class DeathLinkService
    {
        private const string TAG = "DeathLink";
        private readonly ArchipelagoSession session;
        // (time, source) of our own bounces, so they are not played back at us.
        private readonly HashSet<(double, string)> sent = new();

        internal DeathLinkService(ArchipelagoSession session)
        {
            this.session = session;
            session.Bounced += OnBounced;
        }

        /// <summary>Raised on the receive thread for a DeathLink bounce that this service did not send.</summary>
        public event Action<DeathLink> OnDeathLinkReceived;

        /// <summary>Adds the DeathLink tag to the connection, so the server passes bounces on to us.</summary>
        public void EnableDeathLink()
        {
            lock (session.Tags) { if (!session.Tags.Contains(TAG)) session.Tags.Add(TAG); }
            session.Send(new JObject { ["cmd"] = "ConnectUpdate", ["tags"] = new JArray(session.Tags.ToArray()) });
        }

        public void SendDeathLink(DeathLink deathLink)
        {
            var time = deathLink.UnixTime;
            lock (sent) sent.Add((time, deathLink.Source));
            session.Send(new JObject
            {
                ["cmd"] = "Bounce",
                ["tags"] = new JArray(TAG),
                ["data"] = new JObject { ["time"] = time, ["source"] = deathLink.Source, ["cause"] = deathLink.Cause },
            });
        }

        private void OnBounced(JObject bounced)
        {
            if (!(bounced["tags"] as JArray ?? new JArray()).Any(tag => (string)tag == TAG)) return;
            var data = bounced["data"] as JObject ?? new JObject();
            var time = (double?)data["time"] ?? 0;
            var source = (string)data["source"];
            lock (sent) { if (sent.Contains((time, source))) return; }
            OnDeathLinkReceived?.Invoke(new DeathLink(source, (string)data["cause"], DateTime.UnixEpoch.AddSeconds(time)));
        }
    }
}
