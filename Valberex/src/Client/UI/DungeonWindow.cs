/*
 * Builds the dungeon panel and two floating labels under a UI root, and keeps them in step with
 * the local player's dungeon state. The constructor creates the window, a status label for the
 * current dungeon or war, and a war result label, then subscribes Render to PlayerDungeon.Changed.
 * Tick must be called every frame: it updates the two floating labels and, while the window is
 * open, rebuilds the list at most once per second of unscaled time. Render clears the list and
 * rebuilds a border war card, an optional leave card and one card per dungeon kind, wiring each
 * button straight to a server call on the player.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;
using Valberex.Shared;

namespace Valberex.Client.UI
{
    /// <summary>Zindan penceresi: zindan türleri, kalan girişler, grup arama ve Sınır Savaşı durumu.</summary>
    internal sealed class DungeonWindow
    {
        /// <summary>
        /// Sets the order of the dungeon cards in Render; a kind that is not listed here gets no
        /// card.
        /// </summary>
        private static readonly DungeonKind[] Kinds = { DungeonKind.Daily, DungeonKind.Weekly, DungeonKind.Monthly };

        private readonly VisualElement _window;
        private readonly VisualElement _list;
        private readonly Label _status;
        private readonly Label _result;
        /// <summary>
        /// Unscaled time at which Tick next rebuilds the open list; every Render, whatever
        /// triggered it, pushes this one second ahead.
        /// </summary>
        private float _nextRender;

        public bool IsOpen => _window.IsShown();

        public DungeonWindow(VisualElement root)
        {
            _window = root.Add(new VisualElement(), "v-panel", "v-window", "v-window--dungeon");
            var header = _window.Add(new VisualElement(), "v-window__header");
            header.Add(new Label(Loc.T("ZİNDAN")), "v-title", "v-window__title");
            header.Add(new Button(() => SetOpen(false)) { text = "X" }, "v-window__close");
            _list = _window.Add(new ScrollView(ScrollViewMode.Vertical), "v-dungeon__list");
            _window.pickingMode = PickingMode.Position;
            _window.Show(false);

            // The status and result labels hang off the root, not the window, so they stay visible
            // while the window is closed; ignoring picking keeps them from catching clicks meant
            // for what lies beneath.
            _status = root.Add(new Label(), "v-dungeon__status");
            _status.pickingMode = PickingMode.Ignore;
            _status.Show(false);

            // Savaş sonucu büyük yazıyla gösterilir.
            _result = root.Add(new Label(), "v-bdw-result");
            _result.pickingMode = PickingMode.Ignore;
            _result.Show(false);

            // Render returns at once while the window is closed, so state changes cost nothing
            // until it opens.
            PlayerDungeon.Changed += Render;
        }

        public void Toggle() => SetOpen(!IsOpen);

        public void SetOpen(bool open)
        {
            _window.Show(open);
            if (!open) return;

            _window.BringToFront();
            // Opening renders at once instead of waiting for Tick's one-second timer.
            Render();
        }

        /// <summary>Durum ve sonuç yazılarını günceller; pencere açıkken listeyi saniyede bir yeniler.</summary>
        public void Tick()
        {
            var me = PlayerDungeon.Local;
            // The in-dungeon line wins: while the player is inside a dungeon copy, this label
            // shows no border war score even if a war is running.
            bool copy = me != null && me.ClientInCopy;
            bool warVisible = me != null && me.ClientBorderWar.Fighting && (BorderWarPhase)me.ClientBorderWar.Phase == BorderWarPhase.Running;

            _status.Show(copy || warVisible);
            // ClientEndsAt is compared with Time.time, so it is in game-time seconds, unlike the
            // war's UTC ticks.
            if (copy) _status.text = Loc.F("{0} · {1} · Lv {2} · Oda {3}/{4} · {5}", KindName(me.ClientKind), Loc.T(me.ClientThemeName), me.ClientLevel, me.ClientRoomsCleared, me.ClientRooms, Clock(me.ClientEndsAt - Time.time));
            else if (warVisible)
            {
                var war = me.ClientBorderWar;
                // While the war is running, AtTicks is its end, so the clock counts down the time
                // left.
                _status.text = Loc.F("Sınır Savaşı · {0} {1} - {2} {3} · {4}", NationInfo.Name(Nation.AllianceA), war.ScoreA, war.ScoreB, NationInfo.Name(Nation.AllianceB), Clock(SecondsUntil(war.AtTicks)));
            }

            // The result banner stays up for as long as the phase stays Finished and the player is
            // still marked as fighting.
            bool resultVisible = me != null && me.ClientBorderWar.Fighting && (BorderWarPhase)me.ClientBorderWar.Phase == BorderWarPhase.Finished;
            _result.Show(resultVisible);
            if (resultVisible) _result.text = ResultText(me);

            // Rebuilds the open list once a second so the countdown texts advance even when no
            // Changed event fires.
            if (IsOpen && Time.unscaledTime >= _nextRender) Render();
        }

        private static string ResultText(PlayerDungeon me)
        {
            var war = me.ClientBorderWar;
            // Winner is 0 for a draw, 1 for AllianceA and 2 for AllianceB; score A belongs to AllianceA.
            int winner = BorderWarRules.Winner(war.ScoreA, war.ScoreB);
            string score = Loc.F("{0} {1} - {2} {3}", NationInfo.Name(Nation.AllianceA), war.ScoreA, war.ScoreB, NationInfo.Name(Nation.AllianceB));
            if (winner == 0) return Loc.T("BERABERE") + "\n" + score;

            // Example: scores 12 to 9 give winner 1. A player of AllianceB is matched against 2,
            // so won is false and the defeat text names AllianceA. Any nation other than AllianceA
            // is matched against 2.
            var mine = me.GetComponent<PlayerIdentity>().Nation;
            bool won = winner == (mine == Nation.AllianceA ? 1 : 2);
            string name = NationInfo.Name(winner == 1 ? Nation.AllianceA : Nation.AllianceB);
            return (won ? Loc.F("ZAFER! {0} kazandı", name) : Loc.F("YENİLGİ · {0} kazandı", name)) + "\n" + score;
        }

        /// <summary>
        /// Any kind other than Weekly or Monthly gets the daily label.
        /// </summary>
        public static string KindName(DungeonKind kind) => kind switch
        {
            DungeonKind.Weekly => Loc.T("Haftalık zindan"),
            DungeonKind.Monthly => Loc.T("Aylık zindan"),
            _ => Loc.T("Günlük zindan")
        };

        private static string Describe(DungeonKind kind) => kind switch
        {
            DungeonKind.Weekly => Loc.T("8-9 oda, ara boss ve özel saldırılı son boss. İyi eşya şansı en az %50."),
            DungeonKind.Monthly => Loc.T("10-12 oda, iki ara boss ve ağır mekanikli son boss. Sandıktan en az bir iyi eşya."),
            _ => Loc.T("6 oda ve bir boss. Boss sandığında iyi eşya şansı %30.")
        };

        private void Render()
        {
            if (!IsOpen) return;

            _nextRender = Time.unscaledTime + 1f;
            // The whole list is rebuilt from scratch, dropping the previous elements and their
            // button callbacks.
            _list.Clear();
            var me = PlayerDungeon.Local;
            // With no local player the list stays empty.
            if (me == null) return;

            var ledger = me.ClientLedger;
            // One UTC timestamp serves every entry count and reset countdown in this pass, so they
            // agree with each other.
            var now = DateTime.UtcNow;

            RenderBorderWar(me, now);
            // While the player is inside a copy, a leave card comes right after the border war
            // card.
            if (me.ClientInCopy)
            {
                var leave = _list.Add(new VisualElement(), "v-dungeon__card");
                leave.Add(new Label(Loc.F("{0} · {1}", KindName(me.ClientKind), Loc.T(me.ClientThemeName))), "v-title");
                leave.Add(new Button(() => me.ServerLeave()) { text = Loc.T("Zindandan ayrıl") }, "v-button");
            }

            foreach (var kind in Kinds)
            {
                var card = _list.Add(new VisualElement(), "v-dungeon__card");
                card.Add(new Label(KindName(kind)), "v-title");
                card.Add(new Label(Describe(kind)), "v-muted", "v-dungeon__text");

                int left = ledger.EntriesLeft(kind, now);
                card.Add(new Label(Loc.F("Kalan giriş: {0}/{1}  ·  Yenilenme: {2} sonra", left, DungeonRules.EntriesPerPeriod, Clock((float)(DungeonPeriod.NextReset(kind, now) - now).TotalSeconds))), "v-dungeon__text");

                bool queued = me.ClientQueued == kind;
                // Inside a copy the cards still show the description and remaining entries, but
                // they get no queue buttons.
                if (me.ClientInCopy) continue;

                // A queued kind gets a cancel button; the others get a queue button whose label
                // says when no entries are left. Example: with 0 left and not queued, the button
                // reads no entries and is disabled. A queued kind stays enabled even at 0 so it
                // can still be cancelled.
                var button = queued
                    ? new Button(() => me.ServerCancelQueue()) { text = Loc.T("Vazgeç") }
                    : new Button(() => me.ServerQueue(kind)) { text = left > 0 ? Loc.T("Ara") : Loc.T("Hak kalmadı") };
                card.Add(button, "v-button", queued ? "v-button--danger" : "v-button--primary");
                button.SetEnabled(queued || left > 0);
                if (queued) card.Add(new Label(Loc.T("Grup aranıyor... (en geç 1 dakika)")), "v-muted");
            }

            _list.Add(new Label(Loc.T("Her girişte odalar, canavarlar ve tema değişir: Taş Mezar %50, Kum Mağarası %20, Kök Mağara %15, Buz Mağarası %10 (daha zor, daha iyi ödül), Lav Mağarası %5 (en zor, en iyi ödül).")), "v-muted", "v-dungeon__text");
            _list.Add(new Label(Loc.T("Tek başına ara ya da parti lideriysen bütün parti için ara. Eşya çıkmayan her girişte şansın artar.")), "v-muted", "v-dungeon__text");
        }

        /// <summary>Sınır Savaşı kartı: kayıt, süren savaş ya da sonraki başlangıç.</summary>
        private void RenderBorderWar(PlayerDungeon me, DateTime now)
        {
            var war = me.ClientBorderWar;
            // The phase arrives as a number and is cast to the enum; any value other than
            // Registration or Running, Finished included, falls to the default branch.
            var phase = (BorderWarPhase)war.Phase;

            var card = _list.Add(new VisualElement(), "v-dungeon__card");
            card.Add(new Label(Loc.T("Sınır Savaşı (4'e 4)")), "v-title");
            // NextStart is turned into local time only for the HH:mm text; the countdowns below
            // stay in UTC.
            string start = BorderWarRules.NextStart(now).ToLocalTime().ToString("HH:mm");
            card.Add(new Label(Loc.F("Her gün {0} · Lv {1}+ · {2} dakika. Ulus başına ilk 4 kayıtlı girer, eksikleri bot tamamlar. Öldürme 1, karşı anıtı yıkmak 10 puan.", start, BorderWarRules.MinLevel, BorderWarRules.DurationMinutes)), "v-muted", "v-dungeon__text");

            string asimus = NationInfo.Name(Nation.AllianceA);
            string kamanitu = NationInfo.Name(Nation.AllianceB);

            switch (phase)
            {
                case BorderWarPhase.Registration:
                    // During registration, AtTicks is the start time, so this counts down to the
                    // war beginning.
                    card.Add(new Label(Loc.F("Kayıt açık, {0} sonra başlıyor. Kayıtlı: {1} {2}, {3} {4}", Clock(SecondsUntil(war.AtTicks)), asimus, war.RegisteredA, kamanitu, war.RegisteredB)), "v-dungeon__text");
                    // Both buttons send the same toggle call; only the label and the style follow
                    // the current registration.
                    card.Add(war.Registered ? new Button(() => me.ServerToggleBorderWar()) { text = Loc.T("Kaydı sil") }
                        : new Button(() => me.ServerToggleBorderWar()) { text = Loc.T("Kaydol") },
                        "v-button", war.Registered ? "v-button--danger" : "v-button--primary");
                    break;
                case BorderWarPhase.Running:
                    card.Add(new Label(Loc.F("Sürüyor: {0} {1} - {2} {3} · {4} kaldı", asimus, war.ScoreA, war.ScoreB, kamanitu, Clock(SecondsUntil(war.AtTicks)))), "v-dungeon__text");
                    break;
                default:
                    // This branch counts down to the next start computed locally, not to AtTicks.
                    card.Add(new Label(Loc.F("Sonraki: {0} sonra. Kayıt başlamadan 10 dakika önce açılır.", Clock((float)(BorderWarRules.NextStart(now) - now).TotalSeconds))), "v-dungeon__text");
                    break;
            }
        }

        /// <summary>
        /// Negative once the moment has passed; Clock clamps that to zero.
        /// </summary>
        private static float SecondsUntil(long utcTicks) => (float)(new DateTime(utcTicks, DateTimeKind.Utc) - DateTime.UtcNow).TotalSeconds;

        private static string Clock(float seconds)
        {
            // Negative input is clamped to zero. Examples: 90061 s gives 1 day 1 h, 3725 s gives 1
            // h 02 min, and 125 s gives 2:05.
            var span = TimeSpan.FromSeconds(Mathf.Max(0f, seconds));
            if (span.TotalDays >= 1d) return Loc.F("{0} gün {1} sa", (int)span.TotalDays, span.Hours);
            if (span.TotalHours >= 1d) return Loc.F("{0} sa {1:00} dk", (int)span.TotalHours, span.Minutes);
            return $"{(int)span.TotalMinutes}:{span.Seconds:00}";
        }
    }
}
