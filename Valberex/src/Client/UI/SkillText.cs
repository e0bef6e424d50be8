/*
 * Produces display text for skills and buffs. BuffName maps a BuffKind to a label. Describe builds
 * a list of lines from a SkillDefinition: one main sentence chosen by SkillKind, followed by
 * debuff, poison, slow and stun lines that are added whatever the kind is. The lines are joined
 * with newlines. Fractions such as multipliers and buff amounts are shown as whole percentages
 * through Pct.
 */
using System.Collections.Generic;
using UnityEngine;
using Valberex.Data;

namespace Valberex.Client.UI
{
    /// <summary>Güçlendirme türlerinin ekran adı ve becerilerin okunur
    /// açıklaması.</summary>
    internal static class SkillText
    {
        /// <summary>
        /// Any BuffKind not listed here falls back to "?", which also goes through Loc.T.
        /// </summary>
        public static string BuffName(BuffKind kind) => Loc.T(kind switch
        {
            BuffKind.Damage => "Saldırı",
            BuffKind.Defense => "Savunma",
            BuffKind.MaxHealth => "Maks. can",
            BuffKind.Speed => "Hareket hızı",
            BuffKind.AttackSpeed => "Saldırı hızı",
            BuffKind.MaxMana => "Maks. mana",
            _ => "?",
        });
        /// <summary>
        /// Worked example: 1.35 becomes 135, and 0.254 rounds to 25.
        /// </summary>
        private static int Pct(float fraction) => Mathf.RoundToInt(fraction * 100f);

        /// <summary>Bir becerinin ne yaptığı. Sayılar becerinin tanımından
        /// gelir, burada uydurulmaz.</summary>
        public static string Describe(SkillDefinition s)
        {
            var lines = new List<string>();
            int
                dmg = Pct(s.DamageMultiplier);
            switch (s.Kind)
            {
                case SkillKind.Strike:
                    // More than one hit switches to the repeated-hit wording; 0 or 1 uses the
                    // single-hit sentence.
                    lines.Add(s.Hits > 1
                        ? Loc.F("Hedefe {0} kez %{1} hasar.", s.Hits, dmg)
                        : Loc.F("Hedefe %{0} hasar.", dmg));
                    if (s.Dash) lines.Add(Loc.T("Önce hedefin yanına atılırsın."));
                    break;
                case SkillKind.Projectile:
                    lines.Add(s.Hits > 1
                        ? Loc.F("Uzaktan {0} kez %{1} hasar.", s.Hits, dmg)
                        : Loc.F("Uzaktan %{0} hasar.", dmg));
                    break;
                case SkillKind.Area:
                    // A positive Range means the area is centred on the target; otherwise it is
                    // centred on the caster.
                    lines.Add(s.Range > 0f
                        ? Loc.F("Hedef ve çevresindeki {0:0.#} m'ye %{1} hasar.", s.Radius, dmg)
                        : Loc.F("Çevrendeki {0:0.#} m'ye %{1} hasar.", s.Radius, dmg));
                    if (s.Hits > 1) lines.Add(Loc.F("{0} dalga hâlinde vurur.", s.Hits));
                    // The delay line appears only for single-wave areas; multi-wave skills
                    // describe only their wave count.
                    if (s.Delay > 0f && s.Hits <= 1) lines.Add(Loc.F("{0:0.#} sn sonra düşer.", s.Delay));
                    break;
                case SkillKind.Heal:
                    // Party takes priority: a party heal with a Range still uses the party
                    // wording.
                    lines.Add(s.Party
                        ? Loc.F("Yakındaki parti üyelerinin canının %{0}'ını yeniler.", Pct(s.HealFraction))
                        : s.Range > 0f
                            ? Loc.F("Seçili dostunun (yoksa kendinin) canının %{0}'ını yeniler.", Pct(s.HealFraction))
                            : Loc.F("Canının %{0}'ını yeniler.", Pct(s.HealFraction)));
                    break;
                case SkillKind.Buff:
                    lines.Add(Loc.F("{0} +%{1}, {2:0} sn.", BuffName(s.Buff), Pct(s.BuffAmount), s.BuffSeconds));
                    if (s.Party) lines.Add(Loc.T("Yakındaki bütün parti üyelerine."));
                    break;
                case SkillKind.Passive:
                    lines.Add(Loc.F("Kalıcı: {0} +%{1}.", BuffName(s.Buff), Pct(s.BuffAmount)));
                    break;
                case SkillKind.Debuff:
                    // The damage line appears only when the multiplier is positive, and the radius
                    // line only when there is a radius.
                    if (s.DamageMultiplier > 0f) lines.Add(Loc.F("%{0} hasar.", dmg));
                    if (s.Radius > 0f) lines.Add(Loc.F("{0:0.#} m içindeki bütün düşmanlara.", s.Radius));
                    break;
                case SkillKind.Stealth:
                    lines.Add(Loc.F("{0:0} sn gölgelere karışırsın: canavarlar seni görmez, düşman oyuncular seçemez. Saldırınca ya da vurulunca biter.",
                        s.BuffSeconds));
                    break;
            }
            // Defense and damage reductions are listed only when a debuff duration is set; a
            // reduction without a duration is not shown.
            if (s.DebuffSeconds > 0f)
            {
                if (s.DefenseDown > 0f)
                    lines.Add(Loc.F("Savunmasını %{0} düşürür ({1:0} sn).", Pct(s.DefenseDown), s.DebuffSeconds));
                if (s.DamageDown > 0f)
                    lines.Add(Loc.F("Saldırısını %{0} düşürür ({1:0} sn).", Pct(s.DamageDown), s.DebuffSeconds));
            }
            if (s.PoisonSeconds > 0f)
                lines.Add(Loc.F("{0:0} sn boyunca her saniye zehir hasarı.", s.PoisonSeconds));
            if (s.SlowSeconds > 0f)
                lines.Add(Loc.F("{0:0} sn yavaşlatır (%{1}).", s.SlowSeconds, Pct(1f - s.SlowFactor)));
            if (s.StunSeconds > 0f)
                lines.Add(Loc.F("{0:0.#} sn sersemletir.", s.StunSeconds));
            // A skill whose kind and fields add no lines yields an empty string.
            return string.Join("\n", lines);
        }
    }
}
