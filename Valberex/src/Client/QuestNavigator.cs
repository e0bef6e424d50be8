/*
 * Walks the local character toward a single destination kept in static fields, and draws a guide
 * line along its route. GoToQuest and GoTo choose a point, and Start stores it, switches off
 * auto-hunting and stops combat. The caller then runs Tick every frame. Tick cancels the walk on
 * death or combat, checks for arrival, redraws the line, and about once a second calls MoveTo. The
 * target is either the goal itself or, across zones, the first gate of a breadth-first chain of
 * portals. Cancel clears the destination and hides the line.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;
using Valberex.Shared;

namespace Valberex.Client
{
    /// <summary>
    /// Kendi karakterini haritada, gideceği yere kadar yürütür.
    ///
    /// Hedef, oyuncunun bulunduğu bölgeden yürünerek ulaşılabilen bir bölgedeyse doğrudan oraya yürünür.
    /// Değilse bölgeler arası kapılardan hedefe varan zincir aranır ve ilk kapıya yürünür; kapıdan geçince
    /// aynı işlem yeni bölgeden tekrarlanır.
    ///
    /// Kılavuz çizgisi de buradan çiziliyor: NavMesh yolu, zemine oturan bir çizgiye dönüşür.
    /// </summary>
    public static class QuestNavigator
    {
        /// <summary>
        /// Null means no walk is in progress; IsActive and Tick both read it.
        /// </summary>
        private static Vector3? _destination;

        /// <summary>
        /// The NPC to talk to on arrival; while it is set, the arrival radius is 3 instead of
        /// Arrive.
        /// </summary>
        private static Npc _npc;
        private static string _label;
        /// <summary>
        /// The Time.time before which Tick issues no new MoveTo.
        /// </summary>
        private static float _nextRepath;

        public static bool IsActive => _destination.HasValue;

        public static void GoToQuest(PlayerController player, QuestDefinition quest, QuestState state)
        {
            // Teslim edilecekse o NPC'nin yanına, konuşulacak biri varsa en yakın o NPC'ye, gezilecek bir yer
            // varsa o noktaya, aksi halde canavarın avlanma alanına yürünür.
            if (state == QuestState.Completed)
            {
                // The first NPC in Npc.All whose definition lists this quest; if there is none,
                // nothing happens and no message is shown.
                Npc npc = Npc.All.FirstOrDefault(n => n.Definition != null && n.Definition.Quests.Contains(quest));
                if (npc != null) Start(player, npc.transform.position, npc, Loc.T(npc.Definition.DisplayName));
                return;
            }

            // Item1 of the tuple from ClientStep is taken as the current step.
            QuestStep step = player.GetComponent<PlayerQuests>().ClientStep(quest).Item1;

            switch (step.Kind)
            {
                case QuestStepKind.Talk:
                    // Among all NPCs with the step's target id, the one horizontally closest to
                    // the player is chosen.
                    Npc talker = Npc.All.Where(n => n.Definition != null && n.Definition.Id == step.Target)
                                                  .OrderBy(n => Geometry.HorizontalDistance(n.transform.position,
                                                                                            player.transform.position)).FirstOrDefault();
                    if (talker != null) Start(player, talker.transform.position, talker, Loc.T(talker.Definition.DisplayName));
                    else PlayerStats.ShowLocalMessage("Bu kişi bu bölgede yok.");
                    break;

                case QuestStepKind.GoTo:
                    Start(player, step.Place, null, PlayerQuests.StepText(step));
                    break;

                default:
                    // Every step kind other than Talk and GoTo is treated as a hunt, and the walk
                    // heads for the nearest point of the best area for that monster.
                    HuntingAreas.Area area = HuntingAreas.BestFor(step.Target, player.transform.position);
                    if (area == null) { PlayerStats.ShowLocalMessage("Bu canavar bu bölgede yok."); return; }
                    Start(player, area.Rules.NearestPoint(player.transform.position), null, Loc.T(area.Monster.DisplayName));
                    break;
            }
        }

        /// <summary>
        /// Dünyada verilen bir noktaya kadar yürüme.
        /// </summary>
        public static void GoTo(PlayerController player, Vector3 point, string label) => Start(player, point, null, label);

        /// <summary>
        /// The label and the line object are kept; the line is only disabled, and only if it was
        /// ever created.
        /// </summary>
        public static void Cancel()
        {
            _destination = null;
            _npc = null;
            if (_line != null) _line.enabled = false;
        }

        /// <summary>
        /// Resetting _nextRepath to 0 makes the next Tick call MoveTo at once instead of waiting
        /// out the previous interval.
        /// </summary>
        private static void Start(PlayerController player, Vector3 point, Npc npc, string label)
        {
            _destination = point;
            _npc = npc;
            _label = label;
            _nextRepath = 0f;

            AutoHunt auto = player.GetComponent<AutoHunt>();
            if (auto != null && auto.Enabled) auto.SetEnabled(false); // yürürken kendiliğinden saldırmasın

            player.Combat.RequestStop();
            PlayerStats.ShowLocalMessage(Loc.Fmt("Yola çıktın: {0}", label));
        }

        /// <summary>
        /// Order per frame: cancel checks, arrival (same zone group only), line refresh, then the
        /// throttled move order.
        /// </summary>
        public static void Tick(PlayerController player, PlayerMotor motor)
        {
            if (!_destination.HasValue) return;

            // Öldüysek ya da bir hedefle dövüşüyorsak yürüme biter.
            if (!player.Health.IsAlive || player.Combat.ClientTarget != null) { Cancel(); return; }

            Vector3 here = player.transform.position;
            Vector3 goal = _destination.Value;

            // With either end outside every zone there is no gate to look for: the walk goes
            // straight to the goal, and arrival is checked as within one zone.
            Zone hereZone = Zone.At(here), goalZone = Zone.At(goal);
            // For example, if the player's zone touches the goal's zone, even through a chain of
            // touching zones, the walk goes straight to the goal with no gate lookup.
            bool sameZone = hereZone == null || goalZone == null || Walkable(hereZone).Contains(goalZone);
            if (sameZone)
            {
                // Arrival is tested only inside one zone group, so a goal beyond a gate is never
                // reached early by distance alone.
                float arrive = _npc != null ? 3f : Arrive;
                if (Geometry.HorizontalDistance(here, goal) <= arrive)
                {
                    motor.Stop();
                    if (_npc != null) player.TalkTo(_npc);
                    else PlayerStats.ShowLocalMessage(Loc.Fmt("Vardın: {0}", _label));
                    Cancel();
                    return;
                }
            }

            // The line is redrawn before the repath throttle, so it follows its own 0.2 s refresh
            // rather than the 1 s one.
            DrawPath(motor, here);

            if (Time.time < _nextRepath) return;
            _nextRepath = Time.time + RepathInterval;

            // A null result means no reachable gate chain exists, so the walk ends with a message.
            Vector3? to = sameZone ? goal : GateToward(here, goal, player);
            if (!to.HasValue)
            {
                PlayerStats.ShowLocalMessage("Oraya buradan yol yok.");
                Cancel(); return;
            }
            motor.MoveTo(to.Value, false);
        }

        /// <summary>
        /// A fixed 256-slot buffer, reused on every draw; PathCorners returns how many slots it
        /// filled.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[256];
        private static readonly List<Vector3> LinePoints = new List<Vector3>(MaxLinePoints);

        private static LineRenderer _line;
        private static float _nextLine;

        private static void DrawPath(PlayerMotor motor, Vector3 here)
        {
            // Nothing is drawn in batch mode; otherwise the line is rebuilt at most five times a
            // second.
            if (Application.isBatchMode || Time.time < _nextLine) return;
            _nextLine = Time.time + LineRefresh;

            Material material = SkillCatalog.Instance != null ? SkillCatalog.Instance.VfxMaterial : null;
            // Without the VFX material the line is neither created nor updated.
            if (material == null) return;

            if (_line == null)
            {
                // Rotating −90° about X turns the transform's forward axis upward, so with
                // TransformZ alignment the line lies flat and faces the sky.
                GameObject go = new GameObject("Guide Path") { transform = { rotation = Quaternion.Euler(-90f, 0f, 0f) } };
                _line = go.AddComponent<LineRenderer>();
                _line.sharedMaterial = material;
                _line.useWorldSpace = true;
                _line.alignment = LineAlignment.TransformZ;
                _line.textureMode = LineTextureMode.Tile;
                _line.textureScale = new Vector2(0.6f, 1f);
                _line.widthMultiplier = 0.8f;
                _line.numCapVertices = 2;
                _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _line.receiveShadows = false;
                Color c = new Color(0.25f, 0.75f, 1f, 0.75f);
                _line.startColor = c;
                // The line keeps its colour but fades from 0.75 to 0.35 alpha toward the goal.
                _line.endColor = new Color(c.r, c.g, c.b, 0.35f);
            }

            int count = motor.PathCorners(Corners);
            // Fewer than two corners means there is no usable path, so the line is hidden.
            if (count < 2) { _line.enabled = false; return; }
            // The first corner is replaced with the character's current position, so the line
            // starts at its feet.
            Corners[0] = here;

            // Köşelerin ARASI düz boşluk olsaydı çizgi arada yerin gerisinde kalırdı; her segment boyunca nokta.
            LinePoints.Clear();
            // Stopping at MaxLinePoints − 1 leaves room for the final corner added after the loop.
            // For example, a 6-unit segment gets ceil(6/2.5) = 3 points, at t = 0, 1/3 and 2/3;
            // the end point comes from the next segment or the final add.
            for (int i = 1; i < count && LinePoints.Count < MaxLinePoints - 1; i++)
            {
                Vector3 from = Corners[i - 1];
                Vector3 to = Corners[i];
                int steps = Mathf.Max(1, Mathf.CeilToInt(Geometry.HorizontalDistance(from, to) / LinePointStep));
                for (int s = 0; s < steps && LinePoints.Count < MaxLinePoints - 1; s++)
                    LinePoints.Add(OnGround(Vector3.Lerp(from, to, s / (float)steps)));
            }
            LinePoints.Add(OnGround(Corners[count - 1]));

            _line.positionCount = LinePoints.Count;
            _line.SetPositions(LinePoints.ToArray());
            _line.enabled = true;
        }

        private static Vector3 OnGround(Vector3 p)
        {
            // Each point snaps to the NavMesh within 4 units if it can, and keeps its own height
            // otherwise; it is then lifted 0.3 units above that.
            return (NavMesh.SamplePosition(p, out NavMeshHit hit, 4f, NavMesh.AllAreas) ? hit.position : p) + Vector3.up * 0.3f;
        }

        // ---- En kısa yol üzerindeyken ----
        private const float RepathInterval = 1f;
        private const float LinePointStep = 2.5f;
        private const int MaxLinePoints = 320;
        private const float LineRefresh = 0.2f;
        /// <summary>Hedefe bu kadar yakınsa geldik sayılır.</summary>
        private const float Arrive = 5f;

        /// <summary>
        /// Breadth-first search over all zones, where two zones are linked when their rectangles
        /// touch. A null zone yields an empty set.
        /// </summary>
        private static HashSet<Zone> Walkable(Zone zone)
        {
            HashSet<Zone> seen = new HashSet<Zone>();
            if (zone == null) return seen;

            Queue<Zone> queue = new Queue<Zone>();
            queue.Enqueue(zone);
            seen.Add(zone);
            while (queue.Count > 0)
            {
                Zone from = queue.Dequeue();
                foreach (Zone other in Zone.All)
                {
                    if (!Touch(from, other) || !seen.Add(other)) continue;
                    queue.Enqueue(other);
                }
            }
            return seen;
        }

        /// <summary>
        /// HalfExtents.y is the half-size along world Z, and each axis has 1 unit of slack. For
        /// example, with centres 21 apart on X and half-widths of 10 each, 21 ≤ 10 + 10 + 1, so the
        /// zones touch.
        /// </summary>
        private static bool Touch(Zone a, Zone b)
        {
            Vector3 d = b.transform.position - a.transform.position;
            return Mathf.Abs(d.x) <= a.HalfExtents.x + b.HalfExtents.x + 1f
                && Mathf.Abs(d.z) <= a.HalfExtents.y + b.HalfExtents.y + 1f;
        }

        /// <summary>
        /// goal oyuncunun bölgesinden yürünerek ulaşılamıyorsa: kapı zinciri üzerinden goal'a ulaşılabiliyorsa
        /// ilk geçilecek kapının yeri, ulaşılamıyorsa null döner. Bölgelerden biri bilinmiyorsa goal'ın kendisi döner.
        /// </summary>
        private static Vector3? GateToward(Vector3 here, Vector3 goal, PlayerController player)
        {
            Zone from = Zone.At(here);
            Zone to = Zone.At(goal);
            // An unknown zone at either end returns the goal itself, which matches Tick's
            // treatment of it as the same zone.
            if (from == null || to == null) return goal;

            // A missing PlayerStats counts as level 1, and a missing PlayerIdentity as
            // Nation.None.
            int level = player.TryGetComponent(out PlayerStats stats) ? stats.Level : 1;
            Nation nation = !player.TryGetComponent(out PlayerIdentity identity) ? Nation.None : identity.Nation;

            // Yalnız hedefin yönüne giden kapıya bakılmaz, ulaşılabilen her bölgeden taranır: her yeni bölge
            // kümesine, ona ilk götüren kapı hatırlanır.
            HashSet<Zone> firstStretch = Walkable(from);
            // Maps every zone reached through portals to the first gate, in the player's own
            // group, that starts the chain to it.
            Dictionary<Zone, Portal> gateFor = new Dictionary<Zone, Portal>();

            Queue<HashSet<Zone>> regions = new Queue<HashSet<Zone>>();
            regions.Enqueue(firstStretch);
            HashSet<Zone> known = new HashSet<Zone>(firstStretch);

            while (regions.Count > 0)
            {
                HashSet<Zone> region = regions.Dequeue();
                // Groups are expanded in order of portal hops, and within a group the portals
                // nearest the player are tried first.
                foreach (Portal portal in Portal.All.OrderBy(p => Geometry.HorizontalDistance(p.transform.position, here)))
                {
                    // A portal is used only if the player's level allows it and it stands inside
                    // the group being expanded.
                    if (portal.MinLevel > level || !region.Contains(Zone.At(portal.transform.position))) continue;

                    Zone destination = Zone.At(portal.DestinationFor(nation));
                    // Destinations in already-known zones are skipped, so each group is entered
                    // once and the search ends.
                    if (destination == null || known.Contains(destination)) continue;

                    HashSet<Zone> beyond = Walkable(destination);
                    known.UnionWith(beyond);

                    // Any member of a later group gives the same first gate, because gateFor was
                    // filled for the whole group at once.
                    Portal first = region == firstStretch ? portal : gateFor[region.First()];
                    foreach (Zone zone in beyond) gateFor[zone] = first;

                    // The result is the position of the first gate to walk to, not of the gate
                    // that finally enters the goal's group.
                    if (beyond.Contains(to)) return first.transform.position;
                    regions.Enqueue(beyond);
                }
            }

            // Hedefe varacak hiçbir kapı yok.
            return null;
        }
    }
}
