/*
 * Runs the quest window for one NPC at a time. Open binds the NPC and picks its first quest,
 * Refresh is polled with the local player to redraw the list and details, and OnAction sends an
 * accept or turn-in for the selected quest. A cached signature of level, selection and each
 * quest's state and progress lets Refresh skip all work while nothing shown has changed. Closing
 * clears the bound NPC, which makes IsOpen false and turns Refresh into a no-op.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client.UI
{
    /// <summary>The NPC quest window: greeting, every task with its status,
    /// and the selected task's details with an accept/turn-in action.</summary>
    internal sealed class QuestDialog
    {
        private readonly VisualElement _window;
        private readonly Label _title;
        private readonly Label _greeting;
        private readonly VisualElement _list;
        private readonly Label _questTitle;
        private readonly Label _description;
        private readonly Label _objective;
        private readonly Label _rewards;
        private readonly Button _action;
        private readonly Label _status;

        private Npc _npc;
        /// <summary>
        /// The quest whose details are shown. A list row click replaces it and clears the signature
        /// so the next Refresh redraws.
        /// </summary>
        private QuestDefinition _selected;
        /// <summary>
        /// Last drawn snapshot; Open and row clicks set it to null to force a full redraw.
        /// </summary>
        private string _signature;

        public bool IsOpen => _npc != null;

        public QuestDialog(VisualElement root)
        {
            _window = UiKit.Add(root, new VisualElement(), "v-panel", "v-window", "v-window--quest");
            VisualElement header = UiKit.Add(_window, new VisualElement(), "v-window__header");
            _title = UiKit.Add(header, new Label(), "v-title", "v-window__title");
            UiKit.Add(header, new Button(Close) { text = "X" }, "v-window__close");
            _greeting = UiKit.Add(_window, new Label(), "v-muted", "v-npc__greeting");

            _list = UiKit.Add(_window, new VisualElement(), "v-quest__list");
            UiKit.Add(_window, new VisualElement(), "v-divider");

            _questTitle = UiKit.Add(_window, new Label(), "v-title", "v-quest__title");
            _description = UiKit.Add(_window, new Label(), "v-quest__description");
            _objective = UiKit.Add(_window, new Label(), "v-quest__objective");
            _rewards = UiKit.Add(_window, new Label(), "v-quest__rewards");
            _status = UiKit.Add(_window, new Label(), "v-muted");
            _action = UiKit.Add(_window, new Button(OnAction), "v-button", "v-button--primary");

            _window.pickingMode = PickingMode.Position;
            UiKit.Show(_window, false);
        }

        public void Open(Npc npc)
        {
            _npc = npc;
            _title.text = UiKit.Upper(npc.Definition.DisplayName);
            _greeting.text = npc.Definition.Greeting;
            // Null entries in the NPC's quest list are skipped here and throughout. An NPC with no
            // quests leaves nothing selected.
            _selected = npc.Definition.Quests.FirstOrDefault(q => q != null);
            _signature = null;
            UiKit.Show(_window, true);
            _window.BringToFront();
        }

        public void Close()
        {
            // Clearing the NPC is what marks the window closed; the list and details stay as they
            // are until the next Open.
            _npc = null;
            UiKit.Show(_window, false);
        }

        public void Refresh(PlayerController player)
        {
            if (_npc == null) return;
            // Walking more than 6 units from the NPC, or losing the player, closes the window.
            if (player == null
                || Vector3.Distance(player.transform.position, _npc.transform.position) > 6f)
            {
                Close();
                return;
            }

            PlayerQuests quests = player.GetComponent<PlayerQuests>();
            int level = player.GetComponent<PlayerStats>().Level;
            List<QuestDefinition> tasks =
                _npc.Definition.Quests.Where(q => q != null).ToList();

            // Rebuild only when something the window shows changes.
            string signature = level + "|" + (_selected != null ? _selected.Id : 0) + "|"
                + string.Join(",", tasks.Select(q => q.Id + ":" + quests.ClientState(q.Id)
                    + ":" + Progress(quests, q.Id)));
            // For example, at level 5 with only quest 3, selected and active with 2 kills, the
            // signature is 5|3|3:Active:2. While that string is unchanged, both the list and the
            // details are left as they are.
            if (signature == _signature) return;
            _signature = signature;
            _list.Clear();
            foreach (QuestDefinition task in tasks)
            {
                QuestState s = quests.ClientState(task.Id);
                // The default arm covers None: a player under the quest's MinLevel sees that
                // level, otherwise new.
                string tag = s switch
                {
                    QuestState.Active => "  (devam ediyor)",
                    QuestState.Completed => "  (TESLİM ET)",
                    QuestState.TurnedIn => "  (bitti)",
                    _ => level < task.MinLevel ? $"  (Lv.{task.MinLevel})" : "  (yeni)",
                };
                // The click handler captures this task and leaves the actual redraw to the next
                // Refresh.
                QuestDefinition captured = task;
                Button row = UiKit.Add(_list,
                    new Button(() => { _selected = captured; _signature = null; })
                    { text = task.Title + tag }, "v-quest__row");
                if (task == _selected) row.AddToClassList("v-quest__row--selected");
            }

            // With nothing selected the details are cleared, so no earlier NPC's quest stays shown.
            if (_selected == null)
            {
                _questTitle.text = _description.text = _objective.text = _rewards.text = _status.text = "";
                UiKit.Show(_action, false);
                return;
            }
            QuestState state = quests.ClientState(_selected.Id);
            _questTitle.text = _selected.Title;
            _description.text = _selected.Description;
            _objective.text = $"Hedef: {_selected.TargetName} öldür  ("
                + $"{Progress(quests, _selected.Id)}/{_selected.Required})";
            string item = _selected.RewardItem != null
                ? ", " + _selected.RewardItem.DisplayName
                    + (_selected.RewardCount > 1 ? $" x{_selected.RewardCount}" : "")
                : "";
            _rewards.text = $"Ödül: {UiKit.Thousands(_selected.RewardExp)} EXP, "
                + $"{UiKit.Thousands(_selected.RewardGold)} altın" + item;

            // One button serves both actions. It is shown only when the quest is unstarted and the
            // level is met, or completed and ready to hand in, and its label follows the turn-in
            // case.
            bool canAccept = state == QuestState.None && level >= _selected.MinLevel;
            bool canTurnIn = state == QuestState.Completed;
            UiKit.Show(_action, canAccept || canTurnIn);
            _action.text = canTurnIn ? "Teslim Et" : "Kabul Et";
            _status.text = state switch
            {
                QuestState.Active => "Görev devam ediyor.",
                QuestState.TurnedIn => "Bu görevi tamamladın.",
                QuestState.None when level < _selected.MinLevel => $"Seviye {_selected.MinLevel} gerekli.",
                _ => "",
            };
        }

        private static int Progress(PlayerQuests quests, int id)
        {
            // Progress is the count stored with the quest's client entry, and 0 when the quest has
            // no entry yet.
            return quests.ClientQuests.TryGetValue(id, out System.ValueTuple<QuestState, int> e)
                ? e.Item2 : 0;
        }

        private void OnAction()
        {
            PlayerController player = PlayerController.Local;
            if (player == null || _npc == null || _selected == null) return;
            PlayerQuests quests = player.GetComponent<PlayerQuests>();
            // The state is read again at click time, so a quest that completed since the last
            // redraw is turned in rather than accepted.
            if (quests.ClientState(_selected.Id) == QuestState.Completed)
                quests.ServerTurnIn(_npc.Definition.Id, _selected.Id);
            else
                quests.ServerAccept(_npc.Definition.Id, _selected.Id);
        }
    }
}
