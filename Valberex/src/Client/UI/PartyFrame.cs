/*
 * Keeps a party panel in step with the local player's party. Refresh hides the panel when there is
 * no party, and otherwise rebuilds one row per other member only when the leader or the member
 * list changes. Every call then fills each row's name, level, leader tag and health bar from the
 * member's resolved network object. The Leave button sends a leave request through the local party
 * component.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Network;

namespace Valberex.Client.UI
{
    internal sealed class PartyFrame
    {
        private readonly VisualElement _panel;
        private readonly VisualElement _rows;
        /// <summary>
        /// Leader id plus the other member ids in order; for example, leader 7 with members 12 and
        /// 15 gives 7:12,15. A null value forces the next Refresh to rebuild the rows.
        /// </summary>
        private string _signature;
        private readonly List<(Label Name, VisualElement Fill, int Id)> _members = new();

        public PartyFrame(VisualElement root)
        {
            _panel = UiKit.Add(root, new VisualElement(), "v-panel", "v-party");

            VisualElement header = UiKit.Add(_panel, new VisualElement(), "v-party__header");
            UiKit.Add(header, new Label("PARTİ"), "v-title", "v-party__title");
            UiKit.Add(header, new Button(Leave) { text = "Ayrıl" }, "v-button", "v-party__leave").pickingMode = PickingMode.Position;

            _rows = UiKit.Add(_panel, new VisualElement());
            UiKit.Show(_panel, false);
        }

        public void Refresh(PlayerController player)
        {
            PlayerParty party = player != null ? player.GetComponent<PlayerParty>() : null;
            if (party == null || party.ClientMemberIds.Count == 0)
            {
                UiKit.Show(_panel, false);
                // Cleared so that rejoining later rebuilds the rows even if the membership matches
                // the old one.
                _signature = null;
                return;
            }

            UiKit.Show(_panel, true);
            // The local player's own id is dropped, so the panel lists only the other members.
            List<int> others = party.ClientMemberIds.Where(id => id != party.ObjectId).ToList();
            string signature = party.ClientLeaderId + ":" + string.Join(",", others);
            if (signature != _signature)
            {
                _signature = signature;
                _rows.Clear();
                _members.Clear();
                foreach (int id in others)
                {
                    VisualElement row = UiKit.Add<VisualElement>(_rows, new VisualElement(), "v-party__row");
                    Label name = UiKit.Add(row, new Label(), "v-party__name");
                    VisualElement bar = UiKit.Add(UiKit.Add(row, new VisualElement(), "v-party__bar"),
                        new VisualElement(), "v-party__fill");
                    UiKit.IgnorePicking(row);
                    _members.Add((name, bar, id));
                }
            }

            foreach ((Label name, VisualElement fill, int id) in _members)
            {
                FishNet.Object.NetworkObject networkObject = party.ClientResolve(id);
                // A member that cannot be resolved on this client is shown as away with an empty
                // bar.
                if (networkObject == null)
                {
                    name.text = "(uzakta)";
                    fill.style.width = Length.Percent(0f);
                    continue;
                }
                PlayerIdentity identity = networkObject.GetComponent<PlayerIdentity>();
                PlayerStats stats = networkObject.GetComponent<PlayerStats>();
                Health health = networkObject.GetComponent<Health>();
                string tag = id == party.ClientLeaderId ? "  (Lider)" : "";
                name.text = string.Format("{0}  Lv.{1}{2}", identity.DisplayName, stats.Level, tag);
                // Multiplying by 100f first keeps the division in floating point, so 30 of 120
                // gives 25 percent. A zero Max shows an empty bar instead of dividing by zero.
                fill.style.width = Length.Percent(health.Max > 0 ? 100f * health.Current / health.Max : 0f);
            }
        }

        private static void Leave()
        {
            PlayerController local = PlayerController.Local;
            if (local != null) local.GetComponent<PlayerParty>().ServerLeave();
        }
    }
}
