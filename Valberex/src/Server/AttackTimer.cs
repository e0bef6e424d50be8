namespace Valberex.Server
{
    /// <summary>
    /// Paces swings: at most one per interval. The first swing is ready at once.
    /// </summary>
    public sealed class AttackTimer
    {
        private readonly double _interval;
        private double _next;

        public AttackTimer(float interval) => _interval = interval;

        /// <summary>True, and the next swing moves one interval on, when a swing is due.</summary>
        public bool TryConsume(double now)
        {
            if (now < _next) return false;
            _next = now + _interval;
            return true;
        }
    }
}
