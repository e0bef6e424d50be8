/*
 * Builds and drives the personal market window, which has two pages inside one panel. The setup
 * page lets the local player pick bag items, price them and open or close their own stall. The
 * browse page lists another player's stall and offers a buy button for each entry. The _seller
 * field selects the mode: null means setup, and non-null means browsing that stall. Browse data
 * arrives through the static PlayerStall.ClientBrowsingChanged event, which the constructor
 * subscribes to and Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client.UI
{
    /// <summary>
    /// The personal market window. Own players see the setup page (pick bag items and prices, open or
    /// close the stall). Walking up to an open stall opens the same window in browse mode.
    /// </summary>
    internal sealed class StallWindow
    {
        public bool IsOpen => UiKit.IsShown(_window);

        readonly VisualElement _window;
        readonly Label _title;
        readonly VisualElement _setup;
        readonly TextField _stallTitle;
        readonly VisualElement _bagList;
        /// <summary>
        /// One entry for each rendered bag row, in row order: the bag slot key, its pick toggle and
        /// its price field. OpenStall reads the picks and prices back from this list.
        /// </summary>
        readonly List<(int slot, Toggle pick, TextField price)> _rows = new();
        readonly Button _open;
        readonly Label _openInfo;
        readonly Button _close;
        readonly VisualElement _browse;
        readonly Label _browseInfo;
        readonly VisualElement _browseList;
        /// <summary>
        /// The stall being browsed, or null while the window shows the local player's own setup
        /// page.
        /// </summary>
        PlayerStall _seller;
        /// <summary>
        /// Joined description of the bag contents at the last rebuild. BuildBag skips rebuilding
        /// while it is unchanged, so the player's ticks and typed prices are not wiped.
        /// </summary>
        string _bagSignature;

        public StallWindow(VisualElement root)
        {
            _window = UiKit.Add(root, new VisualElement(), "v-panel", "v-window", "v-window--stall");
            var header = UiKit.Add(_window, new VisualElement(), "v-window__header");
            _title = UiKit.Add(header, new Label(Loc.T("PAZAR")), "v-title", "v-window__title");
            UiKit.Add(header, new Button(() => SetOpen(false)) { text = "X" }, "v-window__close");

            _setup = UiKit.Add(_window, new VisualElement());
            UiKit.Add(_setup, new Label(Loc.F(
                    "Satacaklarını işaretle (en fazla {0}), fiyat yaz. Pazar sadece güvenli bölgede kurulur; açıkken yerinden ayrılamazsın.",
                    PlayerStall.MaxEntries)), "v-muted", "v-clan__hint");
            _stallTitle = UiKit.Add(_setup, new TextField(Loc.T("Pazar adı")) { maxLength = PlayerStall.TitleMax }, "v-field");
            _bagList = UiKit.Add(_setup, new ScrollView(ScrollViewMode.Vertical), "v-stall__list");
            _open = UiKit.Add(_setup, new Button(OpenStall) { text = Loc.T("Pazarı Aç") }, "v-button", "v-button--primary");
            _openInfo = UiKit.Add(_setup, new Label(), "v-skill__points");
            _close = UiKit.Add(_setup, new Button(() => PlayerController.Local?.GetComponent<PlayerStall>().ServerClose())
                { text = Loc.T("Pazarı Kapat") }, "v-button", "v-button--danger");

            _browse = UiKit.Add(_window, new VisualElement());
            _browseInfo = UiKit.Add(_browse, new Label(), "v-skill__points");
            _browseList = UiKit.Add(_browse, new ScrollView(ScrollViewMode.Vertical), "v-stall__list");

            // PlayerStall.ClientBrowsingChanged is static, so this subscription keeps the window
            // referenced until Dispose removes it.
            PlayerStall.ClientBrowsingChanged += RenderBrowse;
            _window.pickingMode = PickingMode.Position;
            UiKit.Show(_window, false);
        }

        public void Dispose() => PlayerStall.ClientBrowsingChanged -= RenderBrowse;

        /// <summary>
        /// Closes the window if it is already open on the own page. Otherwise, whether the window
        /// is closed or browsing, it switches to the own page.
        /// </summary>
        public void ToggleOwn()
        {
            if (IsOpen && _seller == null) SetOpen(false);
            else
            {
                _seller = null;
                // Clearing the signature forces the next BuildBag to rebuild the list from
                // scratch.
                _bagSignature = null;
                SetOpen(true);
            }
        }

        /// <summary>
        /// The list is emptied and a loading text is shown until RenderBrowse receives this
        /// seller's data after RequestBrowse.
        /// </summary>
        public void Browse(PlayerStall seller)
        {
            _seller = seller;
            _browseList.Clear();
            _browseInfo.text = Loc.T("Yükleniyor...");
            SetOpen(true);
            seller.RequestBrowse();
        }

        public void SetOpen(bool open)
        {
            UiKit.Show(_window, open);
            if (open) _window.BringToFront();
            else _seller = null;
        }

        /// <summary>
        /// Shows the page that matches the mode, then updates it. In browse mode it only checks
        /// distance: moving more than 10 units away from the seller closes the window. In own mode
        /// the title field, bag list and open button are hidden while the stall is open.
        /// </summary>
        public void Refresh(PlayerController player)
        {
            if (!IsOpen || player == null) return;

            bool browsing = _seller != null;
            UiKit.Show(_setup, !browsing);
            UiKit.Show(_browse, browsing);
            if (browsing)
            {
                if (_seller == null || Vector3.Distance(_seller.transform.position, player.transform.position) > 10f)
                    SetOpen(false);
                return;
            }

            var stall = player.GetComponent<PlayerStall>();
            _title.text = Loc.T("PAZARIN");
            bool isOpen = stall.IsOpen;
            UiKit.Show(_open, !isOpen);
            UiKit.Show(_close, isOpen);
            UiKit.Show(_stallTitle, !isOpen);
            UiKit.Show(_bagList, !isOpen);
            _openInfo.text = isOpen ? Loc.F("Pazarın açık: {0}", stall.Title) : "";
            UiKit.Show(_openInfo, isOpen);
            if (!isOpen) BuildBag(player.GetComponent<PlayerInventory>());
        }

        /// <summary>
        /// Lists the non-empty bag slots ordered by slot key. For example, a stack of 5 of item 101
        /// at slot 3 and a +2 item 220 at slot 7 give the signature "3:101:5:0,7:220:1:2".
        /// </summary>
        void BuildBag(PlayerInventory inventory)
        {
            var items = inventory.ClientSlots.Where(s => Inventory.IsBagSlot(s.Key) && !s.Value.IsEmpty)
                .OrderBy(s => s.Key).ToList();
            string signature = string.Join(",", items.Select(s => $"{s.Key}:{s.Value.ItemId}:{s.Value.Count}:{s.Value.Plus}"));
            if (signature == _bagSignature) return;
            _bagSignature = signature;
            _bagList.Clear();
            _rows.Clear();
            foreach (var s in items)
            {
                var def = ItemCatalog.Instance.Get(s.Value.ItemId);
                // Items unknown to the catalog get no row, so _rows can have fewer entries than
                // there are occupied slots.
                if (def == null) continue;
                var row = UiKit.Add(_bagList, new VisualElement(), "v-stall__row");
                var pick = UiKit.Add(row, new Toggle(), "v-stall__toggle");
                new ItemSlotView(row, SlotArea.Inventory, -1, null, "v-stall__icon").Set(s.Value);
                UiKit.Add(row, new Label(ItemLabel(def, s.Value.Count, s.Value.Plus)), "v-stall__name");
                // The suggested price is twice the item's sell value, for example 150 for a sell
                // value of 75. The player can edit it, up to 10 characters.
                var price = UiKit.Add(row, new TextField { maxLength = 10, value = (def.SellValue * 2).ToString() }, "v-field", "v-stall__price");
                _rows.Add((s.Key, pick, price));
            }

            if (_rows.Count == 0)
                UiKit.Add(_bagList, new Label(Loc.T("Çantan boş.")), "v-muted");
        }

        /// <summary>
        /// Adds the plus level and the count only when they matter. Plus 3 with count 5 gives "Name
        /// +3 x5", and plus 0 with count 1 gives just the name.
        /// </summary>
        static string ItemLabel(ItemDefinition item, int count, int plus) =>
            Loc.T(item.DisplayName) + (plus > 0 ? $" +{plus}" : "") + (count > 1 ? $" x{count}" : "");

        /// <summary>
        /// Checks the picks locally before sending: at least one item, no more than
        /// PlayerStall.MaxEntries, and every price a whole number of at least 1, so "0", "-5" or
        /// "abc" stop the request with a message.
        /// </summary>
        void OpenStall()
        {
            var picked = _rows.Where(r => r.pick.value).ToList();
            if (picked.Count == 0) { PlayerStats.ShowLocalMessage(Loc.T("Satmak için en az bir eşya işaretle.")); return; }
            if (picked.Count > PlayerStall.MaxEntries)
            {
                PlayerStats.ShowLocalMessage(Loc.F("En fazla {0} eşya koyabilirsin.", PlayerStall.MaxEntries));
                return;
            }

            var prices = new long[picked.Count];
            for (int i = 0; i < picked.Count; i++)
                if (!long.TryParse(picked[i].price.value, out prices[i]) || prices[i] < 1)
                {
                    PlayerStats.ShowLocalMessage(Loc.T("Fiyatlar 1 altın ya da daha fazla olmalı."));
                    return;
                }

            // Slots and prices are sent as parallel arrays in the same order. A null title is sent
            // as an empty string.
            PlayerController.Local?.GetComponent<PlayerStall>().ServerOpen(
                _stallTitle.value ?? "", picked.Select(r => r.slot).ToArray(), prices);
        }

        /// <summary>
        /// Runs on every browsing update but ignores data for any stall other than the one this
        /// window is showing. An empty message means the stall has closed.
        /// </summary>
        void RenderBrowse()
        {
            var (stall, message, entries) = PlayerStall.ClientBrowsing;
            if (_seller == null || stall != _seller) return;
            _title.text = UiKit.Upper(stall.GetComponent<PlayerIdentity>().DisplayName);
            _browseList.Clear();
            if (string.IsNullOrEmpty(message))
            {
                _browseInfo.text = Loc.T("Bu pazar kapandı.");
                return;
            }

            _browseInfo.text = message;
            for (int i = 0; i < entries.Length; i++)
            {
                var entry = entries[i];
                var def = ItemCatalog.Instance.Get(entry.ItemId);
                if (def == null) continue;
                var row = UiKit.Add(_browseList, new VisualElement(), "v-stall__row");
                new ItemSlotView(row, SlotArea.Inventory, -1, null, "v-stall__icon")
                    .Set(new ItemStack(entry.ItemId, entry.Count, entry.Plus, 0, 0));
                UiKit.Add(row, new Label(ItemLabel(def, entry.Count, entry.Plus)), "v-stall__name");
                // Copies are taken for each entry so that each buy button sends its own index,
                // item id and price. The seller is read again at click time, so a click after the
                // window has closed sends nothing.
                int index = i; int id = entry.ItemId; long price = entry.Price;
                UiKit.Add(row, new Button(() => _seller?.ServerBuy(index, id, price)) { text = Loc.F("Al ({0})", price) },
                    "v-button", "v-button--primary");
            }
        }
    }
}
