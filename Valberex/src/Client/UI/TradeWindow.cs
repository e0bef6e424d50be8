/*
 * Mirrors a trade held by the local player's PlayerTrade component. Refresh is polled with the
 * local player: it shows or hides the window as ClientOpen changes, and copies offers, gold and
 * the lock/confirm flags into the widgets. Player actions (offering, withdrawing, entering gold,
 * locking, confirming, cancelling) go through With to the matching Server call and change nothing
 * locally; the next Refresh shows the outcome. Locking sends the typed gold amount first. The
 * confirm button is enabled only once both sides are locked and the player has not confirmed yet.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Network;

namespace Valberex.Client.UI
{
    /// <summary>The trade window. Offers, gold and the lock/confirm state all live on the server.</summary>
    internal sealed class TradeWindow
    {
        // -dev-autoaccept is a test switch: it follows the partner's lock and confirm by itself.
        private static readonly bool AutoFollow = Array.IndexOf(Environment.GetCommandLineArgs(), "-dev-autoaccept") >= 0;

        private readonly VisualElement _window;
        private readonly Label _title;
        private readonly TextField _gold;
        private readonly Label _theirGold;
        private readonly Label _myStatus;
        private readonly Label _theirStatus;
        private readonly Button _lock;
        private readonly Button _confirm;
        /// <summary>
        /// Both sides have exactly MaxOffers slots, and offers shorter than that show as empty
        /// slots.
        /// </summary>
        private readonly ItemSlotView[] _mine = new ItemSlotView[PlayerTrade.MaxOffers];
        private readonly ItemSlotView[] _theirs = new ItemSlotView[PlayerTrade.MaxOffers];
        /// <summary>
        /// -1 differs from any non-negative gold amount, so the first open Refresh always writes
        /// the server value into the field.
        /// </summary>
        private long _shownGold = -1;
        /// <summary>
        /// This is the earliest Time.time at which auto-follow may act again; it starts at 0, so
        /// the first check passes.
        /// </summary>
        private float _nextAuto;

        public bool IsOpen { get; private set; }

        public TradeWindow(VisualElement root, DragDrop drag)
        {
            _window = root.Add(new VisualElement(), "v-panel", "v-window", "v-window--trade");

            VisualElement header = _window.Add(new VisualElement(), "v-window__header");
            _title = header.Add(new Label("TAKAS"), "v-title", "v-window__title");
            header.Add(new Button(Cancel) { text = "X" }, "v-window__close");

            VisualElement columns = _window.Add(new VisualElement(), "v-trade__columns");
            VisualElement left = columns.Add(new VisualElement(), "v-trade__side");
            VisualElement right = columns.Add(new VisualElement(), "v-trade__side");
            left.Add(new Label("Senin teklifin"), "v-muted");
            right.Add(new Label("Karşı taraf"), "v-muted");

            VisualElement myGrid = left.Add(new VisualElement(), "v-trade__grid");
            VisualElement theirGrid = right.Add(new VisualElement(), "v-trade__grid");
            for (int i = 0; i < PlayerTrade.MaxOffers; i++)
            {
                _mine[i] = new ItemSlotView(myGrid, SlotArea.Trade, i);
                _theirs[i] = new ItemSlotView(theirGrid, SlotArea.TradePartner, i);
                drag.RegisterHover(_theirs[i]);   // see what you are being offered

                // Your own offer can be dragged back out.
                drag.Register(_mine[i]);
            }

            // Twelve characters keep any typed number well within long's range.
            _gold = left.Add(new TextField("Altın") { value = "0", maxLength = 12 }, "v-field", "v-trade__gold");
            // Gold is sent when the field loses focus or when Enter is pressed.
            _gold.RegisterCallback<FocusOutEvent>(_ => SendGold());
            _gold.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { SendGold(); } });
            _theirGold = right.Add(new Label(), "v-trade__theirgold");

            _myStatus = left.Add(new Label(), "v-trade__status");
            _theirStatus = right.Add(new Label(), "v-trade__status");

            VisualElement buttons = _window.Add(new VisualElement(), "v-row", "v-trade__buttons");
            _lock = buttons.Add(new Button(Lock) { text = "Kilitle" }, "v-button");
            _confirm = buttons.Add(new Button(Confirm) { text = "Takası Onayla" }, "v-button", "v-button--primary");
            buttons.Add(new Button(Cancel) { text = "İptal" }, "v-button", "v-button--danger");

            _window.pickingMode = PickingMode.Position;
            UiKit.Show(_window, false);
        }

        public void Refresh(PlayerController player)
        {
            // A missing player or a missing PlayerTrade counts as no open trade.
            PlayerTrade trade = player != null && player.TryGetComponent(out PlayerTrade t) ? t : null;
            bool open = trade != null && trade.ClientOpen;
            // Showing and hiding happen only on a change, so the gold field is reset once per
            // opening, not on every poll.
            if (open != IsOpen)
            {
                IsOpen = open;
                UiKit.Show(_window, open);
                // Resetting _shownGold together with the field makes the next comparison rewrite
                // the field from the server value.
                if (open) { HudView.OpenInventory(); _window.BringToFront(); _gold.SetValueWithoutNotify("0"); _shownGold = -1; }
            }

            if (!open) { return; }

            _title.text = "TAKAS — " + trade.ClientPartner;
            for (int i = 0; i < PlayerTrade.MaxOffers; i++)
            {
                _mine[i].Set(i < trade.ClientMine.Length ? trade.ClientMine[i] : ItemStack.Empty);
                _theirs[i].Set(i < trade.ClientTheirs.Length ? trade.ClientTheirs[i] : ItemStack.Empty);
            }

            // Do not fight the player over the gold field mid-typing.
            if (trade.ClientMyGold != _shownGold && _gold.focusController?.focusedElement != _gold)
            {
                // The tracked value updates only when the field is written, so an amount that
                // arrives during typing is applied after focus leaves.
                _shownGold = trade.ClientMyGold;
                _gold.SetValueWithoutNotify(_shownGold.ToString());
            }
            _theirGold.text = "Altın: " + UiKit.Thousands(trade.ClientTheirGold);

            // Confirmed takes precedence over locked; with neither flag set, the side is shown as
            // still editing.
            _myStatus.text = trade.ClientMyConfirmed ? "Onayladın" : trade.ClientMyLocked ? "Kilitledin" : "Düzenleniyor";
            _theirStatus.text = trade.ClientTheirConfirmed ? "Onayladı" : trade.ClientTheirLocked ? "Kilitledi" : "Düzenliyor";
            _myStatus.EnableInClassList("v-trade__status--ok", trade.ClientMyLocked);
            _theirStatus.EnableInClassList("v-trade__status--ok", trade.ClientTheirLocked);

            // The lock button can only be pressed once; nothing here unlocks it.
            _lock.SetEnabled(!trade.ClientMyLocked);
            _confirm.SetEnabled(trade.ClientMyLocked && trade.ClientTheirLocked && !trade.ClientMyConfirmed);

            // Auto-follow acts at most every 0.5 seconds and does one thing per tick: it locks
            // after the partner locks, and confirms once both are locked and the partner has
            // confirmed.
            if (AutoFollow && Time.time >= _nextAuto)
            {
                _nextAuto = Time.time + 0.5f;
                if (trade.ClientTheirLocked && !trade.ClientMyLocked) { Lock(); }
                else if (trade.ClientMyLocked && trade.ClientTheirLocked && trade.ClientTheirConfirmed && !trade.ClientMyConfirmed) { Confirm(); }
            }
        }

        public void Offer(ItemSlotView view)
        {
            // Only bag slots that hold an item can be offered, and the server receives the bag
            // index.
            if (view.Item == null || !Inventory.IsBagSlot(view.Tag.Index)) { return; }
            With(t => t.ServerOffer(view.Tag.Index));
        }

        public void Withdraw(int index) => With(t => t.ServerRemoveOffer(index));

        private void SendGold()
        {
            // A failed parse leaves 0, and negatives are clamped, so "abc" sends 0 and "-50"
            // becomes 0.
            long.TryParse(_gold.value?.Trim(), out long gold);
            gold = Math.Max(0, gold);
            // The request is skipped when the amount already matches what the server reports.
            With(t => { if (gold != t.ClientMyGold) { t.ServerSetGold(gold); } });
        }

        /// <summary>
        /// Gold is sent before the lock request, so a typed but uncommitted amount goes out ahead
        /// of the lock.
        /// </summary>
        private void Lock() { SendGold(); With(t => t.ServerLock()); }
        private static void Confirm() => With(t => t.ServerConfirm());
        public static void Cancel() => With(t => t.ServerCancel());

        private static void With(Action<PlayerTrade> action)
        {
            PlayerController local = PlayerController.Local;
            // Without a local player or PlayerTrade component, the action is not run.
            if (local != null && local.TryGetComponent(out PlayerTrade trade)) { action(trade); }
        }
    }
}
