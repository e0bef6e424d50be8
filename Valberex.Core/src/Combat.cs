/*
 * Byte-backed codes for the outcome of an attack check, an aggression setting and the outcome of a
 * cast attempt.
 */
namespace Valberex.Core
{
    public enum AttackCheck : byte { Ok = 0, Self = 1, SameAlliance = 2, SafeZone = 3, Dead = 4 }
    public enum AggressionType : byte { Passive = 0, Aggressive = 1 }
    public enum CastResult : byte { Ok = 0, TooLowLevel = 1, NotEnoughMana = 2, OnCooldown = 3, NoTarget = 4, OutOfRange = 5 }
}
