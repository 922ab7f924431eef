// Stand-in for Archipelago.MultiClient.Net's log messages (PrintJSON), written from what the mod calls.
using Archipelago.MultiClient.Net.Models;

namespace Archipelago.MultiClient.Net.MessageLog.Messages
{
    public class LogMessage
    {
        private readonly string text;
        internal LogMessage(string text) { this.text = text; }

        /// <summary>The message as a player reads it, ids already turned into names.</summary>
        public override string ToString() => text;
    }

    public class ItemSendLogMessage : LogMessage
    {
        internal ItemSendLogMessage(string text, (PlayerInfo Sender, PlayerInfo Receiver, ItemInfo Item) send, int activeSlot) : base(text)
        {
            Sender = send.Sender;
            Receiver = send.Receiver;
            Item = send.Item;
            IsSenderTheActivePlayer = send.Sender?.Slot == activeSlot;
            IsReceiverTheActivePlayer = send.Receiver?.Slot == activeSlot;
        }

        internal PlayerInfo Sender { get; }
        public PlayerInfo Receiver { get; }
        public ItemInfo Item { get; }
        public bool IsSenderTheActivePlayer { get; }
        public bool IsReceiverTheActivePlayer { get; }
    }

    public sealed class HintItemSendLogMessage : ItemSendLogMessage
    {
        internal HintItemSendLogMessage(string text, (PlayerInfo Sender, PlayerInfo Receiver, ItemInfo Item) send, int activeSlot)
            : base(text, send, activeSlot) { }

        /// <summary>The hint names this player as the finder or the receiver.</summary>
        public bool IsRelatedToActivePlayer => IsSenderTheActivePlayer || IsReceiverTheActivePlayer;
    }

    public sealed class CommandResultLogMessage : LogMessage
    {
        internal CommandResultLogMessage(string text) : base(text) { }
    }
}
