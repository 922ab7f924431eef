/*
 * What a received item is, as ItemNames.Classify reads it from the item's name.
 */
namespace SbgArchipelago.Core
{
    internal enum ItemKind
    {
        Unknown,
        Angle,
        FreeAim,
        PowerCap,
        Overcharge,
        BoxLock,
        PlayerSpeed,
        Wind,
        Dive,
        Jump,
        Course,
        HoleAccess,
        BoxItem,
        Trap,
        Buff,
        Filler,
    }
}
