namespace Valberex.Network
{
    /// <summary>
    /// What one realm is doing about the border war. Travels in <see cref="WorldSnapshot"/>, because the
    /// border itself is computed wherever the funded realm already is: each side's battleground admits
    /// its own people from its own wallet, and both ends read the same state. Loss is simply a lower
    /// score at the deadline: the other realm annexes.
    /// </summary>
    public struct BorderWarState
    {
        /// <summary>Phase: 0 peace, 1 raising (both commit), 2 committed (draining), 3 fighting.</summary>
        public byte Phase;
        /// <summary>UTC ticks of the next transition, or of when the fight ends.</summary>
        public long AtTicks;
        /// <summary>
        /// Scores of the two sides; at the deadline the side with the lower score loses.
        /// </summary>
        public int ScoreA;
        public int ScoreB;
        /// <summary>
        /// Registration counts for each side.
        /// </summary>
        public int RegisteredA;
        public int RegisteredB;
        /// <summary>Whether this process's own realm is party to the current war.</summary>
        public bool Registered;
        /// <summary>The fight is happening right now.</summary>
        public bool Fighting;
    }
}
