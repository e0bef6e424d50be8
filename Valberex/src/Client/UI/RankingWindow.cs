/*
 * Shows a hidden window with three tabs that list characters by level, characters by national
 * points, and clans. Opening the window starts an AccountApi fetch once the refresh time has
 * passed, then renders whatever data is currently held. When the fetch finishes, it renders again.
 * The next fetch time is moved ahead before the request is sent, so reopening within a minute
 * reuses the held data even if the last request failed. Tab clicks only change _tab and re-render
 * from the held data.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;
using Valberex.Data;
using Valberex.Services;
using Valberex.Shared;

namespace Valberex.Client.UI
{
    /// <summary>Sıralama penceresi: Seviye / Ulus Puanı / Klan listeleri.
    /// Açılınca en fazla dakikada bir sunucudan alınır; kapalıyken sunucu
    /// hiç sorulmaz.</summary>
    internal sealed class RankingWindow
    {
        private const float RefreshSeconds = 60f;

        private readonly VisualElement _window;
        private readonly VisualElement _list;
        private readonly Button[] _tabs = new Button[3];
        /// <summary>
        /// Holds the result of the last successful fetch; a failed fetch leaves it unchanged, and
        /// it stays null until the first success.
        /// </summary>
        private RankingsDto _data;
        /// <summary>
        /// 0 is the level tab, 1 is the national points tab and 2 is the clans tab, matching the
        /// order of the names in the constructor.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Starts at 0, so the first time the window opens it always fetches.
        /// </summary>
        private float _nextFetch;
        private bool _fetching;

        public bool IsOpen => UiKit.IsShown(_window);

        public RankingWindow(VisualElement root)
        {
            _window = UiKit.Add(root, new VisualElement(), "v-panel", "v-window", "v-window--ranking");
            VisualElement header = UiKit.Add(_window, new VisualElement(), "v-window__header");
            UiKit.Add(header, new Label(Loc.T("SIRALAMA")), "v-title", "v-window__title");
            UiKit.Add(header, new Button(() => SetOpen(false)) { text = "X" }, "v-window__close");

            string[] names = { "Seviye", "Ulus Puanı", "Klanlar" };
            VisualElement tabs = UiKit.Add(_window, new VisualElement(), "v-row", "v-skill__tabs");
            for (int i = 0; i < _tabs.Length; i++)
            {
                // Copies the loop index so that each click handler keeps its own tab number
                // instead of all of them sharing the final value of i.
                int tab = i;
                _tabs[i] = UiKit.Add(tabs, new Button(() => { _tab = tab; Render(); })
                    { text = Loc.T(names[i]) }, "v-button", "v-skill__tab");
            }

            _list = UiKit.Add(_window, new ScrollView(ScrollViewMode.Vertical), "v-ranking__list");

            _window.pickingMode = PickingMode.Position;
            UiKit.Show(_window, false);
        }

        public void Toggle() => SetOpen(!IsOpen);

        public void SetOpen(bool open)
        {
            UiKit.Show(_window, open);
            if (!open) return;
            _window.BringToFront();
            // The async Fetch runs up to its await right away and sets _fetching first, so the
            // Render that follows shows the loading text when there is no data yet.
            if (UnityEngine.Time.unscaledTime >= _nextFetch) Fetch();
            Render();
        }

        private async void Fetch()
        {
            // Guards against overlapping requests when the window is closed and reopened while a
            // fetch is still running.
            if (_fetching) return;
            _fetching = true;
            // Because this is set before awaiting, a failed request also waits the full minute
            // before the next try.
            _nextFetch = UnityEngine.Time.unscaledTime + RefreshSeconds;
            var api = new AccountApi(ServerConfig.Instance.AccountServiceUrl);
            ApiResult<RankingsDto> result = await api.GetRankingsAsync();
            _fetching = false;
            // The data is replaced only on success. The Render below runs even when the window has
            // been closed in the meantime.
            if (result.Ok) _data = result.Value;
            Render();
        }

        private void Render()
        {
            for (int i = 0; i < _tabs.Length; i++)
                _tabs[i].EnableInClassList("v-button--primary", i == _tab);
            _list.Clear();

            // With no data, the text tells a request in progress apart from a failed or empty
            // result.
            if (_data == null)
            {
                UiKit.Add(_list,
                    new Label(Loc.T(_fetching ? "Yükleniyor..." : "Sıralama alınamadı.")), "v-muted");
                return;
            }
            if (_tab == 2)
            {
                for (int i = 0; i < _data.Clans.Count; i++)
                {
                    RankedClanDto c = _data.Clans[i];
                    Row(i, c.Name, Loc.F("Seviye {0}  ·  {1} puan  ·  {2} üye",
                        ClanRules.Level(c.Points), c.Points, c.Members), c.Nation);
                }
                if (_data.Clans.Count == 0)
                    UiKit.Add(_list, new Label(Loc.T("Henüz klan yok.")), "v-muted");
                return;
            }
            // Any tab other than 0 reaches this line only as tab 1, because tab 2 returns above.
            List<RankedCharacterDto> list = _tab == 0 ? _data.ByLevel : _data.ByNationalPoints;
            for (int i = 0; i < list.Count; i++)
            {
                RankedCharacterDto r = list[i];
                // Clan names are shown in angle brackets only when the character belongs to a
                // clan.
                string clan = string.IsNullOrEmpty(r.ClanName) ? "" : $"  <{r.ClanName}>";
                string value = _tab == 0
                    ? Loc.F("Lv.{0}  ·  {1}", r.Level, UiKit.ClassName(r.Class))
                    : Loc.F("{0} ulus puanı  ·  Lv.{1}", r.NationalPoints, r.Level);
                Row(i, r.Name + clan, value, r.Nation);
            }
            if (list.Count == 0)
                UiKit.Add(_list, new Label(Loc.T("Henüz kimse yok.")), "v-muted");
        }

        private void Row(int index, string name, string value, Nation nation)
        {
            // Any nation other than AllianceB gets the A style.
            VisualElement row = UiKit.Add(_list, new VisualElement(), "v-ranking__row",
                nation == Nation.AllianceB ? "v-alliance-b" : "v-alliance-a");
            // The place number is the list position plus one, so the list is shown in the order
            // the server sent it.
            UiKit.Add(row, new Label($"{index + 1}."), "v-ranking__place");
            UiKit.Add(row, new Label(name), "v-ranking__name");
            UiKit.Add(row, new Label(value), "v-muted", "v-ranking__value");
        }
    }
}
