/*
 * Tracks one selected target, either a Targetable or an Npc, and draws a spinning, pulsing ring
 * under it each frame. It also shows a green move-marker ring at a clicked point. The
 * nearest-target methods fill a reused candidate buffer and pass it to
 * TargetingRules.SelectNearest, whose result is mapped back to an object. Update first drops a
 * dead Targetable, then places the target ring, then animates the marker. Both rings are separate
 * root GameObjects, created on first use with their own generated mesh and tinted per renderer
 * through one MaterialPropertyBlock. The marker either follows a held point until released or
 * plays a short shrink-out once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client
{
    /// <summary>
    /// Hedef seçimi: en yakın hedef ya da NPC seçilir ve altında dönen bir halka gösterilir.
    /// Tıklanan noktada da kısa bir yeşil işaret halkası belirir.
    /// </summary>
    public sealed class TargetSelector : MonoBehaviour
    {
        /// <summary>
        /// Search radius, in world units, for Targetable candidates in SelectNearest.
        /// </summary>
        public const float SelectRange = 40f;
        /// <summary>
        /// Search radius for SelectNearestNpc; it currently has the same value as SelectRange.
        /// </summary>
        public const float NpcSelectRange = 40f;

        /// <summary>
        /// The default ~0 sets every bit, so the downward ground raycast hits all layers.
        /// </summary>
        [SerializeField] private LayerMask _groundMask = ~0;
        [SerializeField] private Material _ringMaterial;

        /// <summary>
        /// Static, so the last selector to run Awake with a material assigned sets it for every
        /// reader. It stays null if no selector has one.
        /// </summary>
        public static Material SharedRingMaterial { get; private set; }

        /// <summary>Which kind of target <see cref="SelectNearest"/> picks; shared by every selector.</summary>
        public static TargetPreference Preference { get; set; }

        /// <summary>
        /// Players and Monsters have their own labels; every other value, including the default,
        /// gets the "all" label.
        /// </summary>
        public static string PreferenceName(TargetPreference preference) => preference switch
        {
            TargetPreference.Players => Loc.T("Oyuncu"),
            TargetPreference.Monsters => Loc.T("Canavar"),
            _ => Loc.T("Hepsi"),
        };

        /// <summary>
        /// Select, SelectNpc and SelectNearest clear the other field whenever they set a non-null
        /// target. So these methods never leave both Current and CurrentNpc set.
        /// </summary>
        public Targetable Current { get; private set; }
        public Npc CurrentNpc { get; private set; }

        private const float MarkerSeconds = 0.55f;
        private const float RingRadius = 0.9f;
        private const float RingWidth = 0.12f;
        private const float RingLift = 0.04f;
        private const float RingSpinDegreesPerSecond = 40f;
        private const float RingPulse = 0.06f;
        /// <summary>
        /// Components above 1 make this an HDR color, brighter than the 0 to 1 range.
        /// </summary>
        private static readonly Color EnemyRingColor = new(2.4f, 0.35f, 0.25f);
        /// <summary>NPC hedefi aynı halka, sarı renkte.</summary>
        private static readonly Color NpcRingColor = new(2.2f, 1.7f, 0.3f);
        private static readonly Color MarkerColor = new(0.5f, 2.2f, 0.7f);
        /// <summary>
        /// Cached shader property ID for _BaseColor, the only property SetColor writes into the
        /// block.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        private Transform _ring;
        private Transform _marker;
        private bool _markerHeld;
        /// <summary>
        /// Where the marker should sit. While held, UpdateMarker eases toward it instead of
        /// jumping.
        /// </summary>
        private Vector3 _markerGoal;
        private MaterialPropertyBlock _block;
        /// <summary>
        /// Reused by both nearest-target methods and cleared at the start of each, so no new list
        /// is made per call.
        /// </summary>
        private readonly List<TargetCandidate> _buffer = new();
        private const int RingSegments = 48;
        /// <summary>
        /// A value of -1 means no shrink-out is running; otherwise it holds the Time.time the fade
        /// started.
        /// </summary>
        private float _markerStart = -1f;

        /// <summary>
        /// Select(null) clears only Current and leaves any NPC selection in place.
        /// </summary>
        public void Select(Targetable target)
        {
            Current = target;
            if (target != null) CurrentNpc = null;
        }

        /// <summary>Tıklanan NPC'yi seçer; oyuncu hedefi bırakılır.</summary>
        public void SelectNpc(Npc npc)
        {
            CurrentNpc = npc;
            if (npc != null) Current = null;
        }

        public void Clear()
        {
            Current = null;
            CurrentNpc = null;
        }

        /// <summary>En yakın NPC'yi seçer ve döner.</summary>
        public Npc SelectNearestNpc(Vector3 origin)
        {
            _buffer.Clear();
            IReadOnlyList<Npc> npcs = Npc.All;
            for (int i = 0; i < npcs.Count; i++)
                _buffer.Add(new TargetCandidate(i, npcs[i].transform.position, true));
            int pick = TargetingRules.SelectNearest(origin, _buffer, NpcSelectRange);
            Npc target = pick == -1 ? null : npcs[pick];
            // When no NPC is within range, the previous selection is kept unchanged. SelectNearest
            // does not do this.
            if (target != null) SelectNpc(target);
            return target;
        }

        /// <summary>İmleç noktasında kısa süre görünen bir yeşil halka.</summary>
        public void ShowMoveMarker(Vector3 point)
        {
            if (_marker == null) _marker = CreateRing("Move Marker", MarkerColor);
            _markerGoal = point + Vector3.up * RingLift;
            _marker.position = _markerGoal;
            // Clearing the hold and stamping the start time makes UpdateMarker play the 0.55 s
            // shrink-out from this moment.
            _markerHeld = false;
            _markerStart = Time.time;
            _marker.gameObject.SetActive(true);
        }

        /// <summary>Halka işaret noktasını izleyip dönerek kalır;
        /// <see cref="ReleaseMoveMarker"/> ile söner.</summary>
        public void HoldMoveMarker(Vector3 point)
        {
            if (_marker == null) _marker = CreateRing("Move Marker", MarkerColor);
            _markerGoal = point + Vector3.up * RingLift;
            // The marker snaps only when a hold begins. Later calls just move the goal, and
            // UpdateMarker glides toward it.
            if (!_markerHeld) _marker.position = _markerGoal;
            _markerHeld = true;
            // Cancels any running shrink-out so the held marker does not hide itself.
            _markerStart = -1f;
            _marker.gameObject.SetActive(true);
        }

        public void ReleaseMoveMarker()
        {
            // Does nothing unless a hold is active. Otherwise it starts the shrink-out from the
            // marker's current spot.
            if (!_markerHeld) return;
            _markerHeld = false;
            _markerStart = Time.time;
        }

        /// <summary>40 m içindeki en yakın hedefi seçer; kendisi ve aynı ulustan oyuncular hariç,
        /// <see cref="Preference"/> yalnız oyuncu ya da yalnız canavar isteyebilir.</summary>
        public void SelectNearest(Vector3 origin)
        {
            _buffer.Clear();
            PlayerIdentity me = GetComponent<PlayerIdentity>();
            foreach (Targetable target in Targetable.All)
            {
                // Skips self, same-nation players, and every player when this object has no
                // PlayerIdentity; then the preference may leave out players or monsters.
                bool player = target.TryGetComponent(out PlayerIdentity id);
                if (player && (id == me || me == null || id.Nation == me.Nation)) continue;
                // Example: with Preference set to Monsters, a player gives Monsters == Monsters
                // and is skipped. With Players, a monster is skipped. Any other value keeps both
                // kinds.
                if (Preference == (player ? TargetPreference.Monsters : TargetPreference.Players)) continue;
                // Dead targets still enter the buffer, marked not alive, and TargetingRules
                // decides what to do with them.
                _buffer.Add(new TargetCandidate(target.Id, target.transform.position, target.Health.IsAlive));
            }
            // TargetingRules returns a Targetable.Id here, not a buffer index, so FindById maps it
            // back to the object.
            Targetable nearest = FindById(TargetingRules.SelectNearest(origin, _buffer, SelectRange));
            Current = nearest;   // null olsa da: kimse kalmadığında hedef de sıfırlanmalı
            if (nearest != null) CurrentNpc = null;
        }

        private void Awake()
        {
            if (_ringMaterial != null) SharedRingMaterial = _ringMaterial;
        }

        private void Update()
        {
            // Drops a target that has died, so the ring below is not drawn under it.
            if (Current != null && !Current.Health.IsAlive) Current = null;
            if (CurrentNpc != null && !CurrentNpc) CurrentNpc = null;
            // Runs after the clearing above, so the ring follows the target as it is after this
            // frame's checks.
            UpdateRing();
            UpdateMarker();
        }

        private void OnDestroy()
        {
            // The rings are separate root objects, not children, so they must be destroyed by
            // hand, and with them the meshes built for them.
            if (_ring != null) { Destroy(_ring.GetComponent<MeshFilter>().sharedMesh); Destroy(_ring.gameObject); }
            if (_marker != null) { Destroy(_marker.GetComponent<MeshFilter>().sharedMesh); Destroy(_marker.gameObject); }
        }

        private void UpdateMarker()
        {
            if (_marker == null) return;
            if (_markerHeld)
            {
                // The factor 1 - exp(-18·dt) makes the easing frame-rate independent. At dt = 1/60
                // it closes about 26% of the remaining gap each frame.
                _marker.position = Vector3.Lerp(_marker.position, _markerGoal,
                                                1f - Mathf.Exp(-18f * Time.deltaTime));
                _marker.localScale = Vector3.one * 0.85f;
                _marker.rotation = Quaternion.Euler(0f, Time.time * 90f, 0f);
                return;
            }
            // Not held and no fade running: the marker is left as it is, which is hidden after a
            // finished fade.
            if (_markerStart < 0f) return;
            float t = (Time.time - _markerStart) / MarkerSeconds;
            if (t >= 1f)
            {
                _marker.gameObject.SetActive(false);
                _markerStart = -1f;
                return;
            }
            // t·t eases the shrink so it speeds up late. At t = 0.5 the scale is Lerp(1.1, 0.15,
            // 0.25) = 0.8625.
            _marker.localScale = Vector3.one * Mathf.Lerp(1.1f, 0.15f, t * t);
            _marker.rotation = Quaternion.Euler(0f, t * 120f, 0f);
        }

        private void UpdateRing()
        {
            // Current wins over CurrentNpc. The ring draws under the NPC only when no Targetable
            // is set.
            Transform target = Current != null ? Current.transform
                : CurrentNpc != null ? CurrentNpc.transform : null;
            if (target == null)
            {
                if (_ring != null) _ring.gameObject.SetActive(false);
                return;
            }
            if (_ring == null) _ring = CreateRing("Target Ring", EnemyRingColor);
            // One ring object serves both kinds of target, so its color is set again every frame.
            SetColor(_ring, Current != null ? EnemyRingColor : NpcRingColor);
            _ring.gameObject.SetActive(true);
            Vector3 ground = target.position;
            // Casts down up to 5 units from the target's pivot, ignoring triggers. If nothing is
            // hit, the ring sits at the pivot itself.
            if (Physics.Raycast(ground, Vector3.down, out RaycastHit hit, 5f, _groundMask,
                                QueryTriggerInteraction.Ignore))
                ground = hit.point;
            _ring.position = ground + Vector3.up * RingLift;
            _ring.rotation = Quaternion.Euler(0f, Time.time * RingSpinDegreesPerSecond, 0f);
            // The scale swings between 0.94 and 1.06 at 4 radians per second.
            _ring.localScale = Vector3.one * (1f + RingPulse * Mathf.Sin(Time.time * 4f));
        }

        /// <summary>
        /// Each call builds its own mesh, which is why OnDestroy destroys the mesh along with the
        /// object.
        /// </summary>
        private Transform CreateRing(string name, Color color)
        {
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = BuildRingMesh();
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _ringMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            SetColor(go.transform, color);
            return go.transform;
        }

        /// <summary>
        /// The property block tints each renderer without creating a material instance; the one
        /// block is reused for every call.
        /// </summary>
        private void SetColor(Transform ring, Color color)
        {
            if (_block == null) _block = new MaterialPropertyBlock();
            _block.SetColor(BaseColorId, color);
            ring.GetComponent<MeshRenderer>().SetPropertyBlock(_block);
        }

        /// <summary>Düz bir halka; her on ikinci dilim boş bırakılarak dört boşluk açılıyor.</summary>
        private static Mesh BuildRingMesh()
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // The inner edge is 0.9 - 0.12 = 0.78 units from the center.
            float inner = RingRadius - RingWidth;
            for (int i = 0; i < RingSegments; i++)
            {
                // This skips i = 0, 12, 24 and 36, leaving 44 quads of 7.5° each. That is 176
                // vertices and 88 triangles, with no vertices shared between quads.
                if (i % 12 == 0) continue;
                float a0 = i * Mathf.PI * 2f / RingSegments;
                float a1 = (i + 1) * Mathf.PI * 2f / RingSegments;
                int start = vertices.Count;
                vertices.Add(new Vector3(Mathf.Cos(a0) * inner, 0f, Mathf.Sin(a0) * inner));
                vertices.Add(new Vector3(Mathf.Cos(a0) * RingRadius, 0f, Mathf.Sin(a0) * RingRadius));
                vertices.Add(new Vector3(Mathf.Cos(a1) * inner, 0f, Mathf.Sin(a1) * inner));
                vertices.Add(new Vector3(Mathf.Cos(a1) * RingRadius, 0f, Mathf.Sin(a1) * RingRadius));
                triangles.AddRange(new[] { start, start + 2, start + 1, start + 1, start + 2, start + 3 });
            }
            var mesh = new Mesh { name = "Target Ring" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A linear scan of Targetable.All; it returns null when no target carries the id.
        /// </summary>
        private static Targetable FindById(int id)
        {
            foreach (Targetable target in Targetable.All)
                if (target.Id == id) return target;
            return null;
        }
    }
}
