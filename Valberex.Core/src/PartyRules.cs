namespace Valberex.Core
{
    public static class PartyRules
    {
        /// <summary>
        /// Players of the same nation can always group; players of different nations only while
        /// neither of them stands in a PvP zone.
        /// </summary>
        public static bool CanJoin(int nationA, int nationB, bool aInPvpZone, bool bInPvpZone)
        {
            // The rule is symmetric, so whether A joins B or B joins A gives the same answer.
            return nationA == nationB || (!aInPvpZone && !bInPvpZone);
        }

        /// <summary>
        /// A party that holds a member of another nation must be left inside a PvP zone.
        /// </summary>
        public static bool MustLeave(bool partyHasOtherNation, bool inPvpZone)
        {
            return partyHasOtherNation && inPvpZone;
        }
    }
}
