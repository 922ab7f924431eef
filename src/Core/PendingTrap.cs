/*
 * One received trap waiting in the TrapQueue, with the number of times it could not be applied.
 */
namespace SbgArchipelago.Core
{
    internal struct PendingTrap
    {
        internal TrapKind Kind { get; set; }
        internal string Sender { get; set; }
        internal int Attempts { get; set; }
    }
}
