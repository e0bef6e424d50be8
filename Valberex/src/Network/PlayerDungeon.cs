/*
 * Per-player network component that forwards the owning client's dungeon requests to static
 * server-side handlers and mirrors dungeon state back to the client. The server keeps the attempt
 * ledger as an object and publishes it as a JSON string through a SyncVar, alongside the queued
 * kind and the rooms cleared. SyncVar changes, entering a copy and border-war updates all raise
 * the static Changed event. Entering a copy sends only a seed and parameters, so each client
 * regenerates the layout and builds its own geometry. ClientLeaveCopy tears that geometry down
 * before any new build and when the client stops.
 */
using System;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using UnityEngine;
using Valberex.Core;
using Valberex.Data;

namespace Valberex.Network
{
    // Your private copy of the copies: one dungeon at a time. The attempt ledger is kept by the
    // server and reaches the client as synced JSON.
    public sealed class PlayerDungeon : NetworkBehaviour
    {
        /// <summary>
        /// Starts as an empty string until OnStartServer publishes the server ledger.
        /// </summary>
        public readonly SyncVar<string>         _ledger = new("");
        /// <summary>
        /// -1 stands for nothing queued: ServerSetQueued maps null to -1, and ClientQueued maps any
        /// negative value back to null.
        /// </summary>
        public readonly SyncVar<int>            _queuedKind = new(-1);
        public readonly SyncVar<int>            _roomsCleared = new();

        /// <summary>
        /// These static handlers are shared by every instance, and each ServerRpc only forwards to
        /// one, so a request does nothing unless a handler is assigned.
        /// </summary>
        public static Action<PlayerDungeon, DungeonKind> ServerQueueRequested;
        public static Action<PlayerDungeon>              ServerCancelRequested;
        public static Action<PlayerDungeon>              ServerLeaveRequested;
        public static Action<PlayerDungeon>              ServerGone;

        public Vector3? ServerEntrance { get; set; }
        public object   ServerCopy     { get; set; }
        /// <summary>
        /// Edits to ServerLedger reach clients only after ServerPublishLedger is called.
        /// </summary>
        public DungeonLedger ServerLedger { get; private set; } = new();  // saved attempts, synced as JSON

        /// <summary>
        /// ServerPrepare replaces the ledger from a saved string, and ServerSnapshot returns that
        /// string for saving.
        /// </summary>
        public void ServerPrepare(string state)  => ServerLedger = DungeonLedger.Parse(state);
        public string ServerSnapshot()           => ServerLedger.Serialize();

        public void ServerPublishLedger()        => _ledger.Value = ServerLedger.Serialize();
        public void ServerSetQueued(DungeonKind? kind) => _queuedKind.Value = kind.HasValue ? (int)kind.Value : -1;
        public void ServerSetRoomsCleared(int rooms)   => _roomsCleared.Value = rooms;

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Publishes whatever ledger is present when the server starts, so the synced string
            // reflects it from the start.
            ServerPublishLedger();
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            // Lets subscribed handlers react when this instance stops on the server.
            ServerGone?.Invoke(this);
        }

        // Client says, the server's handlers judge.
        [ServerRpc]
        public void ServerQueue(DungeonKind kind)      => ServerQueueRequested?.Invoke(this, kind);

        [ServerRpc]
        public void ServerCancelQueue()                => ServerCancelRequested?.Invoke(this);

        [ServerRpc]
        public void ServerLeave()                      => ServerLeaveRequested?.Invoke(this);

        // To ONLY this player: a copy starts. The network says WHICH build and WHERE you are -
        // every client runs the same generator on the same seed and gets the identical dungeon.
        [TargetRpc]
        public void TargetEnter(NetworkConnection connection, int seed, int kind, int theme, int slot,
                                int level, float seconds, int rooms)
        {
            // Clears any earlier build first, so two copies never coexist; if the slot is not
            // found, the client is left outside any copy.
            ClientLeaveCopy();
            DungeonSlot slotObject = DungeonSlot.Find(slot);
            if (slotObject == null)
                return;

            DungeonLayout layout = DungeonLayout.Generate(seed, (DungeonKind)kind);
            DungeonKit kit = DungeonKit.Load((DungeonTheme)theme);
            // The result is kept in _built so that ClientLeaveCopy can destroy it later.
            _built = DungeonGeometry.Build(slotObject, layout, kit, seed, true, !IsServerStarted);

            ClientKind = (DungeonKind)kind;
            ClientTheme = (DungeonTheme)theme;
            ClientThemeName = kit != null ? kit.DisplayName : "";
            ClientLevel = level;
            ClientRooms = rooms;
            // Converts the remaining seconds into local Time.time; for example, Time.time 120 and
            // seconds 600 give an end at 720.
            ClientEndsAt = Time.time + seconds;
            ClientInCopy = true;
            Changed?.Invoke();
        }

        [TargetRpc]
        public void TargetLeft(NetworkConnection connection)
        {
            ClientLeaveCopy();
        }

        // --- Border war ---

        [ServerRpc]
        public void ServerToggleBorderWar() => ServerBorderWarToggle?.Invoke(this);
        public static Action<PlayerDungeon> ServerBorderWarToggle;

        [TargetRpc]
        public void TargetBorderWar(NetworkConnection connection, BorderWarState state)
        {
            ClientBorderWar = state;
            Changed?.Invoke();
        }

        public BorderWarState ClientBorderWar { get; private set; }

        public static PlayerDungeon Local { get; private set; }

        public bool ClientInCopy { get; private set; }
        public DungeonKind ClientKind { get; private set; }
        public DungeonTheme ClientTheme { get; private set; }
        public string ClientThemeName { get; private set; } = "";
        public int ClientLevel { get; private set; }
        public int ClientRooms { get; private set; }
        public int ClientRoomsCleared => _roomsCleared.Value;
        public float ClientEndsAt { get; private set; }
        public DungeonKind? ClientQueued => _queuedKind.Value < 0 ? null : (DungeonKind)_queuedKind.Value;
        /// <summary>
        /// Parses the synced JSON on every access.
        /// </summary>
        public DungeonLedger ClientLedger => DungeonLedger.Parse(_ledger.Value);
        public static event Action Changed;

        // The copy's body, as THIS client builds it - dies with the copy.
        private DungeonGeometry.Built _built;

        public override void Awake()
        {
            // Every SyncVar change, on either side, is funnelled into the single Changed event.
            _ledger.OnChange += (_, _, _) => Changed?.Invoke();
            _queuedKind.OnChange += (_, _, _) => Changed?.Invoke();
            _roomsCleared.OnChange += (_, _, _) => Changed?.Invoke();
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Only the owning client's instance becomes Local.
            if (IsOwner)
                Local = this;
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            ClientLeaveCopy();
            // Clears Local only if it still points to this instance.
            if (Local == this)
                Local = null;
        }

        // Safe to call repeatedly: the destroy must not double up.
        private void ClientLeaveCopy()
        {
            _built?.Destroy();
            _built = null;

            // Geometry is destroyed even when not in a copy, but Changed fires only when the flag
            // actually flips, so repeated calls stay silent.
            if (!ClientInCopy)
                return;
            ClientInCopy = false;
            Changed?.Invoke();
        }
    }
}
