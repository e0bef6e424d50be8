using FishNet.Object;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using Valberex.Client.UI;
using Valberex.Core;
using Valberex.Network;

namespace Valberex.Client
{
    /// <summary>
    /// Point-and-click-with-chase controller. Each click is one of four intents,
    /// resolved by what the ray hits — nothing auto-retargets:
    ///  - ground: walk there and cancel any interaction
    ///  - loot box: walk to it and open the box
    ///  - NPC: walk up to it and open its dialogue panel
    ///  - other target: select it; combat only starts with Attack
    /// </summary>
    [RequireComponent(typeof(PlayerMotor), typeof(PlayerCombat), typeof(TargetSelector))]
    public sealed class PlayerController : NetworkBehaviour
    {
        private const float ChaseRepathInterval = 0.2f;
        private const float ChaseRangeMargin = 0.3f;
        private const float ClickRayLength = 200f;
        // Held clicks (mouse only) repath on this cadence, not every frame.
        private const float HoldMoveInterval = 0.1f;
        // A loot box is opened from this many metres away, not walked into.
        private const float LootOpenDistance = 3.8f;
        // An NPC is talked to from this many metres away.
        private const float TalkDistance = 3.5f;

        /// <summary>The locally-owned player. Null when this client owns nothing.</summary>
        public static PlayerController Local { get; private set; }

        /// <summary>Local signal raised when a walked-to loot box should be opened.</summary>
        public static event System.Action<LootBox> LootBoxOpened;

        /// <summary>Local signal raised when a walked-to NPC should be talked to.</summary>
        public static event System.Action<Npc> NpcOpened;

        /// <summary>Raised when the nearest-target key's preference changes.</summary>
        public static event System.Action TargetPreferenceChanged;

        /// <summary>Steps the nearest-target preference on: any, players, monsters, any...</summary>
        public static void CycleTargetPreference()
        {
            TargetSelector.Preference = (TargetPreference)(((int)TargetSelector.Preference + 1) % 3);
            TargetPreferenceChanged?.Invoke();
        }

        [SerializeField] private LayerMask _clickMask = ~0;

        private PlayerMotor _motor;
        private Camera _camera;

        private InputAction _click;
        private InputAction _move;
        private InputAction _selectNearest;
        private InputAction _selectNpc;
        private InputAction _attack;
        private InputAction _cancel;

        private float _nextRepathTime;
        private bool _holdMoving;
        private float _nextHoldMoveTime;
        private LootBox _pendingLoot;
        private Npc _pendingNpc;

        public Health Health { get; private set; }
        public PlayerCombat Combat { get; private set; }
        public TargetSelector Selector { get; private set; }

        public override void Awake()
        {
            _motor = GetComponent<PlayerMotor>();
            Combat = GetComponent<PlayerCombat>();
            Selector = GetComponent<TargetSelector>();
            Health = GetComponent<Health>();

            _click = new InputAction("Click", binding: "<Mouse>/leftButton");
            _move = new InputAction("Move");
            _move.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
            _selectNearest = Keybinds.Track(Keybinds.SelectNearest);
            _selectNpc = Keybinds.Track(Keybinds.SelectNpc);
            _attack = Keybinds.Track(Keybinds.Attack);
            _cancel = new InputAction("Cancel", binding: "<Keyboard>/escape");

            // Local is managed in OnStartClient/OnStopClient, not here.
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (!IsOwner) return;

            Local = this;
            _camera = Camera.main;
            if (CameraController.Main != null)
                CameraController.Main.SetTarget(transform);
            SetInputEnabled(true);
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            // Only clears Local if it still points here, so a different owned instance stays
            // registered.
            if (Local == this) Local = null;
            SetInputEnabled(false);
        }

        private void OnDestroy()
        {
            _click.Dispose();
            _move.Dispose();
            // Tracked actions are released from Keybinds before disposal so it never holds a
            // disposed action.
            foreach (var action in new[] { _selectNearest, _selectNpc, _attack })
                Keybinds.Untrack(action);
            _selectNearest.Dispose();
            _selectNpc.Dispose();
            _attack.Dispose();
            _cancel.Dispose();
        }

        private void SetInputEnabled(bool enabled)
        {
            foreach (var action in new[] { _click, _move, _selectNearest, _selectNpc, _attack, _cancel })
            {
                if (enabled) action.Enable();
                else action.Disable();
            }
        }

        private void Update()
        {
            // Only the owning client drives input; _camera is set only in OnStartClient for the
            // owner, so a null camera also means input was never enabled here.
            if (!IsOwner || _camera == null) return;

            // Stop is requested every frame while dead, not only once.
            if (!Health.IsAlive)
            {
                // no intents once dead — nothing to chase or open
                _motor.Stop();
                Combat.RequestStop();
                return;
            }

            // While typing in the HUD, keys must not move the hero or fire actions; clicks and the
            // per-frame chase and pending checks still run.
            if (!HudView.IsTyping)
            {
                HandleMoveKeys();
                HandleActionKeys();
            }
            // Order matters: clicks set pending intents before the pending checks below, so an
            // in-range click is handled this frame.
            HandleClick();
            UpdateChase();
            UpdatePendingLoot();
            UpdatePendingNpc();
        }

        private void HandleMoveKeys()
        {
            var wasd = _move.ReadValue<Vector2>();
            // Dead zone: a squared length under 0.01 (a length under 0.1) counts as no input.
            if (wasd.sqrMagnitude < 0.01f) return;

            // WASD is a manual override: it cancels auto-hunt and any pending
            // click intent, then drives the character immediately.
            if (TryGetComponent(out AutoHunt hunt))
                hunt.Interrupt();
            _pendingLoot = null;
            _pendingNpc = null;

            // Relative to the camera's orbit yaw when there is a camera rig.
            var yaw = CameraController.Main != null
                ? CameraController.Main.Yaw : _camera.transform.eulerAngles.y;
            var direction = Quaternion.Euler(0f, yaw, 0f) * new Vector3(wasd.x, 0f, wasd.y);

            Combat.RequestStop();
            // Diagonal keys give a length of about 1.41; clamping keeps diagonal speed equal to
            // straight speed.
            _motor.MoveDirection(Vector3.ClampMagnitude(direction, 1f));
        }

        private void HandleClick()
        {
            RaycastHit hit;

            if (_click.WasPressedThisFrame())
            {
                // Any new press ends a hold-walk first; only a ground click below starts it again.
                _holdMoving = false;
                Selector.ReleaseMoveMarker();

                // Blocked clicks return before the pending intents are cleared, so clicking UI
                // leaves a walk-to-box or talk in progress.
                if (HudView.IsPointerOverUi()) return;
                // EventSystem UI occludes clicks as well.
                if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return;
                if (!RaycastCursor(out hit)) return;

                // A new click replaces any earlier loot or talk intent, even if it hits neither.
                _pendingLoot = null;
                _pendingNpc = null;

                // A click on an NPC is a talk intent, not a selection: walk up
                // and open the dialogue panel on arrival.
                var npc = hit.collider.GetComponentInParent<Npc>();
                if (npc != null)
                {
                    TalkTo(npc);
                    return;
                }

                // A click on a loot box walks to the box and opens it
                var lootBox = hit.collider.GetComponentInParent<LootBox>();
                if (lootBox != null)
                {
                    Combat.RequestStop();
                    _pendingLoot = lootBox;
                    // Already inside LootOpenDistance means no walk; UpdatePendingLoot opens it
                    // this same frame since it runs after HandleClick.
                    if (Vector3.Distance(transform.position, lootBox.transform.position) > LootOpenDistance)
                        _motor.MoveTo(lootBox.transform.position);
                    return;
                }

                var target = hit.collider.GetComponentInParent<Targetable>();
                // A click that lands on the local character (its own hitbox) is a
                // ground click, not a selection.
                if (target != null && target.gameObject == gameObject) target = null;
                if (target != null)
                {
                    // Selecting a target never engages combat; that stays an
                    // explicit Attack action.
                    ChangeTarget(target);
                    return;
                }

                // Ground: walk there and drop any fight
                Combat.RequestStop();
                // A manual walk hands control back from auto-hunt.
                if (TryGetComponent(out AutoHunt groundHunt))
                    groundHunt.Interrupt();
                _motor.MoveTo(hit.point);
                Selector.ShowMoveMarker(hit.point);
                _holdMoving = true;
                // First hold repath comes one interval after the press, not on the next frame.
                _nextHoldMoveTime = Time.time + HoldMoveInterval;
                return;
            }

            // Mouse-only convenience: holding the button walks toward the cursor
            // at a throttled repath rate; releasing stops. Never retargets.
            if (!_holdMoving) return;
            if (!_click.IsPressed())
            {
                _holdMoving = false;
                Selector.ReleaseMoveMarker();
                return;
            }
            if (Time.time < _nextHoldMoveTime) return;
            _nextHoldMoveTime = Time.time + HoldMoveInterval;

            if (RaycastCursor(out hit) &&
                hit.collider.GetComponentInParent<Targetable>() == null)
            {
                _motor.MoveTo(hit.point);
                Selector.HoldMoveMarker(hit.point);
            }
        }

        private bool RaycastCursor(out RaycastHit hit)
        {
            var ray = _camera.ScreenPointToRay(Mouse.current.position.ReadValue());
            // Trigger colliders are ignored so zone volumes don't swallow clicks; hits beyond 200
            // metres count as no hit.
            return Physics.Raycast(ray, out hit, ClickRayLength, _clickMask,
                QueryTriggerInteraction.Ignore);
        }

        private void HandleActionKeys()
        {
            // Target keys change only what is selected; they never engage combat.
            if (_selectNearest.WasPressedThisFrame())
            {
                var before = Selector.Current;
                Selector.SelectNearest(transform.position);
                // Only a real change of selection drops the fight; pressing again on the same
                // target leaves combat running.
                if (Selector.Current != before)
                    Combat.RequestStop();
            }

            if (_selectNpc.WasPressedThisFrame())
            {
                var cycled = Selector.CurrentNpc;
                var npc = Selector.SelectNearestNpc(transform.position);
                if (npc != null)
                {
                    Combat.RequestStop();
                    // just cycling to a new NPC doesn't open its panel — the
                    // player presses the key again (or clicks it) to talk
                    if (npc == cycled)
                        TalkTo(npc);
                }
            }

            // With nothing selected, Attack does nothing.
            if (_attack.WasPressedThisFrame() && Selector.Current != null)
                Combat.RequestAttack(Selector.Current.Health);

            if (_cancel.WasPressedThisFrame())
            {
                Selector.Clear();
                Combat.RequestStop();
            }
        }

        /// <summary>
        /// Talk intent: select the NPC and walk to it; the controller opens its
        /// panel when in range (the same walk-then-open flow as loot boxes).
        /// </summary>
        public void TalkTo(Npc npc)
        {
            Combat.RequestStop();
            Selector.SelectNpc(npc);
            _pendingNpc = npc;
            // Same rule as loot: within TalkDistance the panel opens this frame without a walk.
            if (Vector3.Distance(transform.position, npc.transform.position) > TalkDistance)
                _motor.MoveTo(npc.transform.position);
        }

        private void UpdatePendingNpc()
        {
            if (_pendingNpc == null) return;
            // Unlike the loot path there is no destroyed check here; the talk waits until the hero
            // is within TalkDistance, and stays pending until then or until a click or WASD clears
            // it.
            if (Vector3.Distance(transform.position, _pendingNpc.transform.position) > TalkDistance) return;
            _motor.Stop();
            _motor.FaceTowards(_pendingNpc.transform.position);
            // Cleared after the event so the panel opens once per intent, not every frame while in
            // range.
            NpcOpened?.Invoke(_pendingNpc);
            _pendingNpc = null;
        }

        /// <summary>
        /// Selecting a new enemy drops any open fight with the previous one.
        /// </summary>
        private void ChangeTarget(Targetable target)
        {
            // Reselecting the current target keeps the fight going.
            if (Selector.Current != target) Combat.RequestStop();
            Selector.Select(target);
        }

        private void UpdatePendingLoot()
        {
            if (_pendingLoot == null) return;
            // The unity-null check catches a box destroyed after it was clicked; a despawned but
            // still live object is dropped too, so the open signal never fires for a box that is
            // gone.
            if (!_pendingLoot || !_pendingLoot.IsSpawned) { _pendingLoot = null; return; }
            if (Vector3.Distance(transform.position, _pendingLoot.transform.position) > LootOpenDistance) return;
            // In range: stop and open the box directly.
            _motor.Stop();
            _motor.FaceTowards(_pendingLoot.transform.position);
            LootBoxOpened?.Invoke(_pendingLoot);
            // Cleared after invoking so the box is opened once per click even if the hero stays
            // beside it.
            _pendingLoot = null;
        }

        private void UpdateChase()
        {
            var target = Combat.ClientTarget;
            if (target == null) return;
            if (!target.IsAlive)
            {
                Combat.RequestStop();
                return;
            }

            var targetPosition = target.transform.position;
            // Chasing stops ChaseRangeMargin inside AttackRange, so with a range of 2.0 the hero
            // halts at a reach of 1.7 or less rather than at the exact edge, where small drift
            // would flip between chasing and stopping every frame.
            if (target.ReachDistance(transform.position) > Combat.AttackRange - ChaseRangeMargin)
            {
                // Out of reach: (re)path toward the target at a throttled rate.
                if (Time.time < _nextRepathTime) return;
                _nextRepathTime = Time.time + ChaseRepathInterval;
                _motor.MoveTo(targetPosition);
            }
            else
            {
                // In reach: stop the agent and hold still for the attack.
                _motor.Stop();
                _motor.FaceTowards(targetPosition);
            }
        }
    }
}
