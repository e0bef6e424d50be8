using System;

namespace Valberex.Network
{
    /// <summary>Raised on every observer when the character swings a basic attack.</summary>
    public interface IAttackEvents
    {
        event Action AttackPerformed;
    }
}
