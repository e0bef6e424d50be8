using System;
using System.Collections.Generic;

namespace Valberex.Core
{
    /// <summary>
    /// Bot düzeni. Ad havuzu, korumalı seviye
    /// artışı, eşlik çemberi, savaş geri çekilme ve av seçimi kuralları
    /// sunucu güncellenmeden denenebiliyor.
    /// </summary>
    public static class BotRules
    {
        public const string NamePrefix = "[BOT] ";
        public const int DefaultCount = 30;
        public const int MaxCount = 40;
        public const int EscortsPerPlayer = 2;
        public const int WarBots = 6;
        public const int PreyBelow = 4;
        public const int PreyAbove = 2;
        public const float RestBelow = 0.35f;
        public const float RestUntil = 0.9f;
        public const float EscortAreaMin = 40f;
        public const float EscortAreaMax = 120f;
        public const float EscortAreaRadius = 45f;
        public const float PlayerSpace = 25f;
        public const float EscortMoveOn = 220f; // alan ile oyuncu arası bunu geçerse yeni alan seçilir
        public const float WarRetreatBelow = 0.3f;

        static readonly string[] Names =
        {
            "Arda", "Defne", "Kerem", "Elif", "Bora", "Zeynep", "Tuna", "Ece", "Alp", "Nehir",
            "Kaan", "Yaren", "Emir", "Ada", "Doruk", "Selin", "Mert", "Lara", "Efe", "Duru",
            "Baran", "İpek", "Atlas", "Mira", "Çınar", "Asya", "Deniz", "Nil", "Ozan", "Su",
            "Toprak", "Ela", "Rüzgar", "Azra", "Aras", "Beren", "Yağız", "Melis", "Umut", "Ceren",
        };

        /// <summary>Oyuncunun seviyesinden bir alt ya da bir üst.</summary>
        public static int EscortLevel(int playerLevel, int index) =>
            Math.Max(1, Math.Min(LevelRules.MaxLevel, playerLevel + (index % 2 == 0 ? -1 : 1)));

        /// <summary>
        /// Names in used must carry the prefix; bare names would never match.
        /// </summary>
        public static string PickName(ICollection<string> used, Random rng)
        {
            var free = new List<string>();
            foreach (var name in Names)
                if (!used.Contains(NamePrefix + name)) free.Add(NamePrefix + name);
            // havuz tükenince ada sayı eklenir
            if (free.Count > 0) return free[rng.Next(free.Count)];
            // Suffixes start at 2 so the unsuffixed name reads as the first; the loop ends because
            // each pass tries a higher number.
            var duplicate = 2;
            while (true)
            {
                // A random base name is drawn per attempt, so suffixes are not tried in order per
                // name.
                var name = NamePrefix + Names[rng.Next(Names.Length)] + duplicate;
                if (!used.Contains(name)) return name;
                duplicate++;
            }
        }

        public static bool InEscortRing(float distanceToPlayer) =>
            distanceToPlayer >= EscortAreaMin && distanceToPlayer <= EscortAreaMax;

        /// <summary>Oyuncu eşlik alanından fazla uzaklaştı mı.</summary>
        public static bool NeedsNewArea(float patchToPlayer) => patchToPlayer > EscortMoveOn;

        public static bool WarRetreat(float healthShare) => healthShare < WarRetreatBelow;
        /// <summary>
        /// Readiness uses RestUntil (0.9), not the retreat threshold, giving a gap between 0.3 and
        /// 0.9 where the state holds.
        /// </summary>
        public static bool WarReady(float healthShare) => healthShare >= RestUntil;

        /// <summary>Bir adım ilerler; uca varınca yön tersine döner.</summary>
        public static (int Step, int Dir) SquadStep(int step, int dir, int steps)
        {
            // Ping-pong walk: with steps 3 the sequence is 0,1,2,1,0,1. With steps 1 it stays at 0.
            var next = step + dir;
            if (next < 0 || next >= steps)
            {
                dir = -dir;
                next = Math.Max(0, Math.Min(steps - 1, step + dir));
            }
            return (next, dir);
        }

        /// <summary>Bot kendi seviyesine çok uzak canavara koşmaz: [botlevel-4, botlevel+2].</summary>
        public static bool IsPrey(int botLevel, int monsterLevel) =>
            monsterLevel >= botLevel - PreyBelow && monsterLevel <= botLevel + PreyAbove;
    }
}
