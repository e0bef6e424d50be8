/*
 * Declares the small enums and the graphics settings struct that the core code shares. Each enum's
 * values count up from zero in the order they are declared.
 */
namespace Valberex.Core
{
    public enum TargetPreference : byte { Any, Players, Monsters }

    public enum QuestStepKind : byte { Kill, Collect, Talk, GoTo }

    /// <summary>
    /// This is a mutable struct with public fields, so assigning it copies every setting, and
    /// changing the copy leaves the source unchanged.
    /// </summary>
    public struct GraphicsPreset
    {
        public int Quality;
        public bool Shadows;
        public int FrameLimit, RenderScale, ViewDistance;
        public bool IdleSaver;
    }

    public enum LootGear : byte { None, Normal, Magic, Rare }
    public enum BorderWarPhase : byte { Idle, Registration, Running, Finished }
    public enum BossAttackKind : byte { Circle, MeteorRain, Nova, SafeZone }
    /// <summary>
    /// Unlike the byte-backed enums above, DungeonKind and DungeonTheme use int as their underlying
    /// type.
    /// </summary>
    public enum DungeonKind : int { Daily, Weekly, Monthly }
    public enum DungeonTheme : int { Mezar, Kum, Kok, Buz, Lav }
}
