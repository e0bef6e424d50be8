/*
 * Draws IMGUI labels on each OnGUI pass over three sets of world objects: online players with an
 * optional clan line, then portals, then NPCs with a name, a title and a quest mark. All labels
 * share one mutable GUIStyle whose text colour is set before each draw, so any new label must set
 * its own colour first. Positions come from the main camera. Points behind the camera or over HUD
 * elements are skipped, and portals and NPCs are also culled past a depth of 60.
 */
using System.Linq;
using UnityEngine;
using Valberex.Data;
using Valberex.Network;
using Valberex.Shared;

namespace Valberex.Client.UI
{
    /// <summary>
    /// World-space labels drawn over IMGUI: online players, their clan and
    /// quest state, NPC names with quest markers, and portal destinations.
    /// Player colours hint at alliance; NPCs are gold, portals soft blue.
    /// </summary>
    public sealed class Nameplates : MonoBehaviour
    {
        private static readonly Color AllianceAColor = new(0.45f, 0.7f, 1f);
        private static readonly Color AllianceBColor = new(1f, 0.45f, 0.4f);
        private static readonly Color NpcColor = new(1f, 0.85f, 0.45f);
        private static readonly Color TitleColor = new(0.85f, 0.8f, 0.7f);
        private const float HeadHeight = 1f;
        private const float NpcHeadHeight = 2.4f;

        private GUIStyle _style;
        private GUIStyle _marker;

        private void OnGUI()
        {
            Camera cam = Camera.main;
            // Without a main camera nothing is drawn this frame.
            if (cam == null) return;
            // Built lazily because GUI.skin is only available inside OnGUI. Rich text is off so
            // the angle brackets around clan names and titles are drawn literally.
            if (_style == null)
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    richText = false
                };

            foreach (PlayerIdentity player in PlayerIdentity.All)
            {
                if (string.IsNullOrEmpty(player.DisplayName)) continue;
                Vector3 p = cam.WorldToScreenPoint(player.transform.position + Vector3.up * HeadHeight);
                // A negative z means the point is behind the camera, where the projection would
                // mirror it onto the screen.
                if (p.z < 0f || HudView.IsScreenPointOverUi(p)) continue;
                _style.normal.textColor = player.Nation == Nation.AllianceB
                    ? AllianceBColor
                    : AllianceAColor;
                // Screen points have their origin at the bottom left while GUI rects start at the
                // top, hence Screen.height - p.y. The 160-wide rect is shifted left by 80 so the
                // name is centred over the head.
                GUI.Label(new Rect(p.x - 80, Screen.height - p.y - 10, 160, 20), player.DisplayName, _style);

                PlayerClan clan = player.GetComponent<PlayerClan>();
                if (clan != null && !string.IsNullOrEmpty(clan.ClanName))
                {
                    Color gold = new(1f, 0.82f, 0.45f);
                    Color previous = _style.normal.textColor;
                    _style.normal.textColor = gold;
                    // The clan line sits 18 pixels above the name, and the name colour is restored
                    // afterwards.
                    GUI.Label(new Rect(p.x - 80, Screen.height - p.y - 28, 160, 20),
                        "<" + clan.ClanName + ">", _style);
                    _style.normal.textColor = previous;
                }
            }

            DrawPortals(cam);

            // Copied from the text style on first use, so it keeps the centring and bold font at a
            // larger size.
            _marker ??= new GUIStyle(_style) { fontSize = 30 };
            PlayerController local = PlayerController.Local;
            foreach (Npc npc in Npc.All)
            {
                if (npc.Definition == null) continue;
                Vector3 p = cam.WorldToScreenPoint(npc.transform.position + Vector3.up * NpcHeadHeight);
                if (p.z < 0f || p.z > 60f || HudView.IsScreenPointOverUi(p)) continue;
                float y = Screen.height - p.y;
                _style.normal.textColor = NpcColor;
                GUI.Label(new Rect(p.x - 90, y - 10, 180, 20), npc.Definition.DisplayName, _style);
                _style.normal.textColor = TitleColor;
                GUI.Label(new Rect(p.x - 90, y + 6, 180, 20), "<" + npc.Definition.Title + ">", _style);

                // Quest marks need the local player's quest state, so none are drawn before that
                // player exists.
                string mark = local != null ? QuestMarker(npc.Definition, local) : null;
                if (mark != null)
                {
                    _marker.normal.textColor = mark == "?"
                        ? new Color(0.5f, 1f, 0.5f)
                        : new Color(1f, 0.85f, 0.2f);
                    GUI.Label(new Rect(p.x - 20, y - 46, 40, 36), mark, _marker);
                }
            }
        }

        /// <summary>Floats each scene portal's destination above it so the
        /// player knows where it leads; hidden beyond 60 units.
        /// </summary>
        private void DrawPortals(Camera cam)
        {
            _style.normal.textColor = new Color(0.75f, 0.95f, 1f);
            foreach (Portal portal in Portal.All)
            {
                Vector3 p = cam.WorldToScreenPoint(portal.transform.position + Vector3.up * 4.2f);
                if (p.z < 0f || p.z > 60f || HudView.IsScreenPointOverUi(p)) continue;
                GUI.Label(new Rect(p.x - 100, Screen.height - p.y - 10, 200, 20),
                    "→ " + portal.Label, _style);
            }
        }

        /// <summary>"!" when the player can accept one of this NPC's quests,
        /// "?" when there is a turn-in waiting.</summary>
        private static string QuestMarker(NpcDefinition npc, PlayerController player)
        {
            if (npc.Role != NpcRole.QuestGiver) return null;
            PlayerQuests quests = player.GetComponent<PlayerQuests>();
            int level = player.GetComponent<PlayerStats>().Level;
            // A waiting turn-in takes priority over a new quest. For example, an NPC with one
            // Completed quest and one unstarted, level-eligible quest shows ?.
            if (npc.Quests.Any(q => q != null
                && quests.ClientState(q.Id) == Valberex.Core.QuestState.Completed))
                return "?";
            if (npc.Quests.Any(q => q != null
                && quests.ClientState(q.Id) == Valberex.Core.QuestState.None
                && level >= q.MinLevel))
                return "!";
            return null;
        }
    }
}
