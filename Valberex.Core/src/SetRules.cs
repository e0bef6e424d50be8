namespace Valberex.Core
{
    public static class SetRules
    {
        public const int GuardianSet = 1;

        public const int TwoPieces = 2;
        public const int FourPieces = 4;

        /// <summary>
        /// The stat bundle of wearing <paramref name="setId"/> with <paramref name="piecesWorn"/>
        /// pieces at item level <paramref name="level"/>. Grants kick in at 2 and 4 pieces; with
        /// fewer, nothing — there is deliberately no 1-piece bonus.
        /// </summary>
        public static (int amount, int hp, int damage) Bonus(int setId, int piecesWorn, int level)
        {
            // Only the guardian set has a bonus. Any other set id gives nothing.
            if (setId != GuardianSet || piecesWorn < TwoPieces) return (0, 0, 0);
            int damage = level * 6;
            // Two or three pieces grant damage only. Four or more add amount and hp. Example:
            // level 10 with 4 pieces gives (10, 20, 60).
            return piecesWorn >= FourPieces ? (level, level * 2, damage) : (0, 0, damage);
        }
    }
}
