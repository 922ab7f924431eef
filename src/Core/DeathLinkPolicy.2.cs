namespace SbgArchipelago.Core;

/// <summary>
/// Rate limiting for DeathLink, isolated from the game and the Archipelago SDK.
///
/// A DeathLink chain can otherwise loop forever (A dies, links B, B dies, links A...).
/// </summary>
internal sealed class DeathLinkPolicy
{
    private readonly float cooldownSeconds;
    private readonly float suppressSendAfterReceiveSeconds;
    private float nextAcceptedReceiveTime;
    private float nextAllowedSendTime;

    /// <summary>
    /// <paramref name="cooldownSeconds"/>: minimum spacing between receives and between sends.
    /// <paramref name="suppressSendAfterReceiveSeconds"/>: after a linked death, ALL sends are locked
    /// out this long, so the death your own link caused cannot come back around as a new DeathLink.
    /// </summary>
    internal DeathLinkPolicy(float cooldownSeconds, float suppressSendAfterReceiveSeconds)
    {
        this.cooldownSeconds = cooldownSeconds;
        this.suppressSendAfterReceiveSeconds = suppressSendAfterReceiveSeconds;
    }

    /// <summary>
    /// False for our own echo (Archipelago loops DeathLinks back to their sender)
    /// and for deaths arriving inside the cooldown.
    /// </summary>
    internal bool TryAcceptReceived(float now, string source, string ownName)
    {
        // An echo of our own name is rejected without touching either timer. The name compare is
        // case-sensitive.
        if (source == ownName || now < nextAcceptedReceiveTime)
            return false;

        // With a cooldown of 5 and a suppression of 10, a receive at 100 blocks receives until 105
        // and sends until 110.
        nextAcceptedReceiveTime = now + cooldownSeconds;

        // Suppress outgoing deaths for a while after one lands, so the elimination this link
        // provokes does not bounce straight back as a new DeathLink.
        float suppressUntil = now + suppressSendAfterReceiveSeconds;
        // The send lockout is only ever extended. A longer send cooldown already running is kept.
        if (suppressUntil > nextAllowedSendTime)
            nextAllowedSendTime = suppressUntil;

        return true;
    }

    /// <summary>False while in the send cooldown.</summary>
    internal bool TryAcceptSend(float now)
    {
        if (now < nextAllowedSendTime)
            return false;

        // A send pushes back only later sends; it never delays receives.
        nextAllowedSendTime = now + cooldownSeconds;
        return true;
    }
}
