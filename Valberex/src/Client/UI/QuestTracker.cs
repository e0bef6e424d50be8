using System.Linq;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client.UI
{
    /// <summary>
    /// Live "what is my active quest, how far along is it" tally. It only formats
    /// what <see cref="PlayerQuests"/> holds and rebuilds on change.
    /// </summary>
    internal sealed class QuestTracker
    {
        /// <summary>
        /// Holds only the heading and one title plus status line per shown quest; emptied on every
        /// rebuild.
        /// </summary>
        private readonly VisualElement _panel;
        /// <summary>
        /// Starts null, so the first Refresh always rebuilds, even when no quest is shown and the
        /// signature is empty.
        /// </summary>
        private string _signature;

        public QuestTracker(VisualElement root)
        {
            _panel = UiKit.Add(root, new VisualElement(), "v-tracker");
            // The tracker must not swallow clicks aimed at the world or at widgets underneath it.
            _panel.pickingMode = PickingMode.Ignore;
        }

        /// <summary>
        /// Safe to call every frame: a null player or a missing PlayerQuests gives an empty list,
        /// and unchanged text returns early.
        /// </summary>
        public void Refresh(PlayerController player)
        {
            var quests = player != null ? player.GetComponent<PlayerQuests>() : null;

            // Active quests and completed ones awaiting their reward are shown.
            var shown = (quests == null
                    ? Enumerable.Empty<(QuestDefinition Definition, QuestState State, int Progress)>()
                    : quests.ClientQuests
                        .Where(q => q.Value.Item1 == QuestState.Active
                                 || q.Value.Item1 == QuestState.Completed)
                        .Select(q => (Definition: NpcCatalog.Instance.Quest(q.Key),
                            State: q.Value.Item1, Progress: q.Value.Item2))
                        .Where(q => q.Definition != null)
                        .OrderBy(q => q.Definition.Id))
                .ToList();

            // Rebuild only when the text would change.
            string signature = string.Join(",",
                shown.Select(q => $"{q.Definition.Id}:{q.State}:{q.Progress}"));
            // For example "3:Active:2,7:Complete:5" stays the same until a kill count or state
            // changes, so identical frames skip the Clear and rebuild.
            if (signature == _signature) return;
            _signature = signature;

            _panel.Clear();
            if (signature.Length == 0) return;   // invisible with no quest: no empty box on-screen

            UiKit.Add(_panel, new Label("GÖREVLER"), "v-title", "v-tracker__heading");
            foreach (var quest in shown)
            {
                UiKit.Add(_panel, new Label(quest.Definition.Title), "v-tracker__title");
                UiKit.Add(_panel, new Label(quest.State == QuestState.Completed
                        ? "Tamamlandı — ödül için geri dön"
                        : $"{quest.Definition.TargetName}: {quest.Progress}/{quest.Definition.Required}"),
                    quest.State == QuestState.Completed ? "v-tracker__done" : "v-tracker__line");
            }
            // Applied after the rebuild so the freshly added labels also let clicks pass through.
            UiKit.IgnorePicking(_panel);
        }
    }
}
