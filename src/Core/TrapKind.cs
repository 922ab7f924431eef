/*
 * Every trap and buff effect. The buffs come last, from Mulligan on: TrapKinds.IsBuff relies on
 * that order.
 */
namespace SbgArchipelago.Core
{
    internal enum TrapKind
    {
        IceBlock,
        PenaltyStroke,
        BallReset,
        Butterfingers,
        MineField,
        HighWind,
        Flashbang,
        WalkingOnly,
        Pickpocket,
        AngleLock,
        InverseControls,
        InvertedMouse,
        FlippedMeter,
        Mulligan,
        SpeedBoost,
        MagnetShield,
        PowerSurge,
        GiantBurger,
    }
}
