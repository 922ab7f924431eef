/*
 * Tracks two deadlines, one for accepting an incoming death link and one for sending, plus the
 * time of the last send. Callers pass their own clock, in seconds, to both methods. Accepting a
 * receive also delays the next send, and a receive within three seconds of a send is dropped as an
 * echo.
 */
namespace SbgArchipelago.Core
{
    /// <summary>
    /// Rate-limits death links and suppresses echoes of this slot's own sends.
    /// </summary>
    internal sealed class DeathLinkPolicy
    {
        private const float ECHO_WINDOW_SECONDS = 3f;

        private readonly float cooldownSeconds;
        private readonly float suppressSendAfterReceiveSeconds;
        private float nextAcceptedReceiveTime;
        private float nextAllowedSendTime;
        /// <summary>
        /// Negative infinity lets the echo check pass before any send has happened.
        /// </summary>
        private float lastSendTime = float.NegativeInfinity;

        internal DeathLinkPolicy(float cooldownSeconds, float suppressSendAfterReceiveSeconds)
        {
            this.cooldownSeconds = cooldownSeconds;
            this.suppressSendAfterReceiveSeconds = suppressSendAfterReceiveSeconds;
        }

        internal bool TryAcceptReceived(float now)
        {
            if (now - lastSendTime < ECHO_WINDOW_SECONDS) return false;
            if (now < nextAcceptedReceiveTime) return false;

            nextAcceptedReceiveTime = now + cooldownSeconds;
            var suppressionEnd = now + suppressSendAfterReceiveSeconds;
            // The send deadline only ever moves later here, so a longer send cooldown that is
            // already running is kept.
            if (suppressionEnd > nextAllowedSendTime) nextAllowedSendTime = suppressionEnd;
            return true;
        }

        internal bool TryAcceptSend(float now)
        {
            if (now < nextAllowedSendTime) return false;

            // Example with a 10-second cooldown: a send at 106 blocks sends until 116, and a
            // receive at 108 is dropped as an echo.
            nextAllowedSendTime = now + cooldownSeconds;
            lastSendTime = now;
            return true;
        }
    }
}
