/*
 * Shows a friends window whose list is rebuilt from the local player's friend entries whenever it
 * changes. The caller is expected to call Refresh repeatedly. While the window is open, Refresh
 * asks the server for a fresh list at most once every RefreshSeconds. Adding by typed name, adding
 * the currently selected player and removing a friend each go through the local player's
 * PlayerFriends component, so the list only changes once the client-side friend entries update.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;
using Valberex.Shared;

namespace Valberex.Client.UI
{
    /// <summary>Friends list: add by name or by selected player, coloured by online state.</summary>
    sealed class FriendsWindow
    {
        const float RefreshSeconds = 10f;

        readonly VisualElement _window;
        readonly VisualElement _list;
        readonly TextField _name;
        /// <summary>
        /// Text form of the last list that was drawn; it starts as null, so the first Refresh
        /// always builds the rows, even for an empty list.
        /// </summary>
        string _signature;
        /// <summary>
        /// Unscaled time at which the next list request is due; resetting it to zero on open makes
        /// the next Refresh request at once.
        /// </summary>
        float _nextRequest;
        readonly Action<string> _whisper;

        public bool IsOpen => UiKit.IsShown(_window);

        public FriendsWindow(VisualElement root, Action<string> whisper)
        {
            // The window starts hidden, and its picking mode is set to Position so it takes
            // pointer input when shown.
            _window = root.Add(new VisualElement(), "v-panel", "v-window", "v-window--friends");
            var header = _window.Add(new VisualElement(), "v-window__header");
            header.Add(new Label(Loc.T("ARKADAŞLAR")), "v-title", "v-window__title");
            header.Add(new Button(() => SetOpen(false)) { text = "X" }, "v-window__close");

            _list = _window.Add(new ScrollView(ScrollViewMode.Vertical), "v-friends__list");

            var add = _window.Add(new VisualElement(), "v-row", "v-friends__add");
            _name = add.Add(new TextField { maxLength = NameRules.MaxNameLength }, "v-field", "v-friends__field");
            _name.textEdition.placeholder = Loc.T("Karakter adı");
            add.Add(new Button(AddTyped) { text = Loc.T("Ekle") }, "v-button");
            _window.Add(new Button(AddSelected) { text = Loc.T("Seçili Oyuncuyu Ekle") }, "v-button");
            _window.pickingMode = PickingMode.Position;
            UiKit.Show(_window, false);
            _whisper = whisper;
        }

        public void Toggle() => SetOpen(!IsOpen);

        public void SetOpen(bool open)
        {
            UiKit.Show(_window, open);
            if (!open) return;
            _window.BringToFront();
            _nextRequest = 0f;
        }

        public void Refresh(PlayerController player)
        {
            // A closed window neither polls the server nor redraws.
            if (!IsOpen || player == null) return;
            var friends = player.GetComponent<PlayerFriends>();
            // Uses unscaled time, so the 10-second poll keeps running while the game time scale is
            // changed or paused.
            if (Time.unscaledTime >= _nextRequest)
            {
                _nextRequest = Time.unscaledTime + RefreshSeconds;
                friends.ServerRequestList();
            }

            // Each entry becomes name, online flag and level, for example
            // "Ada:True:12,Bo:False:3"; the class is left out, so a class change alone does not
            // redraw.
            string signature = string.Join(",", friends.ClientFriends.Select(f => $"{f.Name}:{f.IsOnline}:{f.Level}"));
            if (signature == _signature) return;
            _signature = signature;

            // The rows are rebuilt from scratch because a change anywhere in the list alters the
            // signature.
            _list.Clear();
            if (friends.ClientFriends.Count == 0)
                _list.Add(new Label(Loc.T("Arkadaş listen boş. Adını yazıp ekleyebilir ya da bir oyuncuyu seçip ekleyebilirsin.")),
                          "v-muted", "v-clan__hint");

            // Each friend entry is deconstructed into name, online state, level and class.
            foreach ((string name, bool online, int level, CharacterClass cls) in friends.ClientFriends)
            {
                var row = _list.Add(new VisualElement(), "v-clan__row");
                row.Add(new VisualElement(), "v-clan__dot", online ? "v-clan__dot--on" : "v-clan__dot--off");
                row.Add(new Label(online ? $"{name}  Lv.{level}  ·  {UiKit.ClassName(cls)}" : $"{name}  ({Loc.T("çevrimdışı")})"),
                        "v-clan__name");
                // The name is captured by both button handlers of this row.
                string who = name;
                // Only online friends get a whisper button; it passes the name to the callback
                // given to the constructor.
                if (online) row.Add(new Button(() => _whisper(who)) { text = Loc.T("Fısılda") }, "v-button", "v-clan__kick");
                row.Add(new Button(() => PlayerController.Local?.GetComponent<PlayerFriends>().ServerRemove(who)) { text = Loc.T("Çıkar") },
                        "v-button", "v-clan__kick");
            }
        }

        void AddTyped()
        {
            // A null field is treated as empty, and input that is only whitespace sends nothing.
            string name = _name.value?.Trim() ?? "";
            if (name.Length == 0) return;
            PlayerController.Local?.GetComponent<PlayerFriends>().ServerAdd(name);
            _name.value = "";
        }

        static void AddSelected()
        {
            var player = PlayerController.Local;
            // The target must be the currently selected object of the local player and carry a
            // PlayerIdentity; otherwise a local message is shown and nothing is sent.
            var target = player != null && player.Selector.Current != null
                ? player.Selector.Current.GetComponent<PlayerIdentity>()
                : null;
            if (target == null) { PlayerStats.ShowLocalMessage(Loc.T("Önce eklemek istediğin oyuncuyu seç.")); return; }
            player.GetComponent<PlayerFriends>().ServerAdd(target.DisplayName);
        }
    }
}
