/*
 * Keeps each player's authoritative quest log on the server. It restores the log from saved
 * QuestDto records and turns it back into records that omit None entries. Monster kills advance
 * progress through the static MonsterBrain.ServerKilled event, which is subscribed only between
 * server start and stop. Accepting and turning in a quest both need a quest-giver NPC in reach
 * that offers the quest. After every change the whole log goes to the owner as three parallel
 * arrays, which the owner rebuilds into a dictionary before raising ClientChanged. The owner also
 * asks for this snapshot when its client starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using UnityEngine;
using Valberex.Core;
using Valberex.Data;
using Valberex.Shared;

namespace Valberex.Network
{
    /// <summary>
    /// Oyuncunun görev defteri. Sunucu öldürmelerle ilerlemeyi sayar; kabul ve teslim görevi
    /// veren kişinin yanında yapılır. Defterin tamamı sahibine tek pakette gönderilir.
    /// </summary>
    [RequireComponent(typeof(PlayerStats), typeof(PlayerInventory))]
    public sealed class PlayerQuests : NetworkBehaviour
    {
        private PlayerStats _stats;
        private PlayerInventory _inventory;

        /// <summary>
        /// This is the server-side source of truth. The client dictionary below is only a copy of
        /// it.
        /// </summary>
        private readonly QuestLog _server = new QuestLog();

        // Sahibin tarafındaki istemci defteri (salt okunur görünüm + UI)
        private readonly Dictionary<int, (QuestState State, int Progress)> _client =
            new Dictionary<int, (QuestState, int)>();

        public IReadOnlyDictionary<int, (QuestState State, int Progress)> ClientQuests => _client;
        public event Action ClientChanged;

        /// <summary>
        /// Null quest entries in the catalog are skipped before their specs are read.
        /// </summary>
        private static IEnumerable<QuestSpec> Specs =>
            NpcCatalog.Instance.Quests.Where(q => q != null).Select(q => q.Spec);

        public override void Awake()
        {
            base.Awake();
            _stats = GetComponent<PlayerStats>();
            _inventory = GetComponent<PlayerInventory>();
        }

        /// <summary>Kayıtlı görevleri geri yükler; bilinmeyen ya da geçersiz kayıtlar atlanır.</summary>
        public void ServerPrepare(IEnumerable<QuestDto> quests)
        {
            foreach (var d in quests)
            {
                // Saved quests that are no longer in the catalog, or whose state and progress fail
                // validation, are dropped silently.
                if (NpcCatalog.Instance.Quest(d.QuestId) == null) continue;
                if (!NameRules.IsValidQuest(d.QuestId, d.State, d.Progress)) continue;
                _server.Restore(d.QuestId, (QuestState)d.State, d.Progress);
            }
        }

        /// <summary>
        /// Entries in state None are left out of saves, although SendSnapshot still sends them to
        /// the client.
        /// </summary>
        public List<QuestDto> ServerSnapshot() => _server.Entries
            .Where(e => e.Value.state != QuestState.None)
            .Select(e => new QuestDto { QuestId = e.Key, State = (int)e.Value.state, Progress = e.Value.progress })
            .ToList();

        public override void OnStartServer()
        {
            base.OnStartServer();
            // The event is static, so the matching unsubscribe in OnStopServer keeps a despawned
            // player from still receiving kills and staying referenced.
            global::Valberex.Server.MonsterBrain.ServerKilled += OnMonsterKilled;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            global::Valberex.Server.MonsterBrain.ServerKilled -= OnMonsterKilled;
        }

        /// <summary>Sunucu: öldürenler arasında bu oyuncu varsa görev ilerlemesini işler.</summary>
        private void OnMonsterKilled(int monsterType, IReadOnlyCollection<PlayerStats> killers)
        {
            // Only players in the killer set advance, so sharing a kill counts for each of them.
            if (!killers.Contains(_stats)) return;
            var advanced = _server.OnKill(monsterType, Specs);
            if (advanced.Count == 0) return;
            foreach (var qid in advanced)
            {
                var def = NpcCatalog.Instance.Quest(qid);
                // For each advanced quest the owner gets either a completion notice or a count
                // such as "3/10".
                bool done = _server.StateOf(qid) == QuestState.Completed;
                _stats.ServerMessage(done
                    ? $"{def.Title}: tamamlandı! Ödül için geri dön."
                    : $"{def.Title}: {_server.ProgressOf(qid)}/{def.Required}");
            }
            SendSnapshot();
        }

        [ServerRpc]
        public void ServerAccept(int npcId, int questId)
        {
            if (!PlayerGuard.Allow(this)) return;
            var def = GiverQuest(npcId, questId);
            if (def == null) return;
            // When TryAccept refuses, only a level shortfall is explained to the player. Other
            // refusals return without a message.
            if (!_server.TryAccept(def.Spec, _stats.Level))
            {
                if (_stats.Level < def.MinLevel)
                    _stats.ServerMessage($"Bu görev için seviye {def.MinLevel} gerekli.");
                return;
            }
            _stats.ServerMessage("Yeni görev: " + def.Title);
            SendSnapshot();
        }

        [ServerRpc]
        public void ServerTurnIn(int npcId, int questId)
        {
            if (!PlayerGuard.Allow(this)) return;
            var def = GiverQuest(npcId, questId);
            if (def == null || _server.StateOf(questId) != QuestState.Completed) return;
            // Bag room is checked before TryTurnIn, so a completed quest is not used up while its
            // reward cannot fit.
            if (def.RewardItem != null && !_inventory.ServerCanAdd(def.RewardItem.Id, def.RewardCount))
            {
                _stats.ServerMessage("Ödül için çantanda yer aç.");
                return;
            }
            // The result is not checked. The reward item, gold and experience are then given in
            // that order.
            _server.TryTurnIn(def.Spec);
            _stats.ServerMessage("Görev tamamlandı: " + def.Title);
            if (def.RewardItem != null)
                _inventory.ServerTryAdd(def.RewardItem.Id, def.RewardCount);
            _stats.ServerAddGold(def.RewardGold);
            _stats.ServerAddExp(def.RewardExp);
            SendSnapshot();
        }

        private QuestDefinition GiverQuest(int npcId, int questId)
        {
            // With no quest giver of this id in reach, the player is told to come closer and both
            // RPCs stop.
            var npc = Npc.InReach(npcId, transform.position, NpcRole.QuestGiver);
            if (npc == null)
            {
                _stats.ServerMessage("Görevi veren kişiye yaklaşmalısın.");
                return null;
            }
            // Returns null, with no message, when the NPC does not offer this quest id.
            return npc.Definition.Quests.FirstOrDefault(q => q != null && q.Id == questId);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (IsOwner) ServerRequestSnapshot();
        }

        [ServerRpc]
        private void ServerRequestSnapshot()
        {
            if (!PlayerGuard.Allow(this)) return;
            SendSnapshot();
        }

        private void SendSnapshot()
        {
            // Skips sending when the object has no valid owner connection.
            if (!Owner.IsValid) return;
            // The entries are listed once, so the three arrays share one order and index i
            // describes the same quest in each.
            var all = _server.Entries.ToList();
            TargetSnapshot(Owner,
                all.Select(e => e.Key).ToArray(),
                all.Select(e => (byte)e.Value.state).ToArray(),
                all.Select(e => e.Value.progress).ToArray());
        }

        [TargetRpc]
        private void TargetSnapshot(FishNet.Connection.NetworkConnection connection,
            int[] ids, byte[] states, int[] progress)
        {
            // The client log is fully replaced, so quests missing from a snapshot disappear on the
            // client.
            _client.Clear();
            for (int i = 0; i < ids.Length; i++)
                _client[ids[i]] = ((QuestState)states[i], progress[i]);
            ClientChanged?.Invoke();
        }

        /// <summary>
        /// Quests the owner has no entry for read as None.
        /// </summary>
        public QuestState ClientState(int questId) =>
            _client.TryGetValue(questId, out var e) ? e.State : QuestState.None;

        /// <summary>
        /// Client: the quest's current step (a quest here is one kill step) and the count made on it.
        /// </summary>
        public (QuestStep, int) ClientStep(QuestDefinition quest)
        {
            // The step is rebuilt from the definition on each call. Progress is 0 when the client
            // log has no entry for the quest.
            var step = new QuestStep { Kind = QuestStepKind.Kill, Target = quest.TargetType, TargetName = quest.TargetName, Required = quest.Required };
            return (step, _client.TryGetValue(quest.Id, out var e) ? e.Progress : 0);
        }

        /// <summary>The line a step shows: its objective, else the name of what it is about.</summary>
        public static string StepText(QuestStep step) => Loc.T(string.IsNullOrEmpty(step.Objective) ? step.TargetName : step.Objective);
    }
}
