/*
 * Runs a server-side trade between two players. A player invites a target, and the target accepts
 * before the invite times out. Begin then links both sides as partners. Each side names bag slots
 * and a gold amount, and every edit clears both players' lock and confirmation. Once both have
 * locked and both have confirmed, Execute checks the offers again and swaps items and gold.
 * Update, OnStopServer and ServerCancel end the trade through End, which clears both sides.
 * SendState pushes each player's own view through TargetState into the Client properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using Valberex.Core;

namespace Valberex.Network
{
    /// <summary>
    /// Both players put items and/or gold into a deal. Neither leaves their bag until BOTH
    /// confirm, and the server swaps atomically only if both still have everything.
    /// Offers live in SERVER HANDS: the client only names its own bag slots and gold amount,
    /// and any change to an offer clears both players' lock and confirmation.
    /// </summary>
    [RequireComponent(typeof(PlayerInventory), typeof(PlayerStats), typeof(PlayerIdentity))]
    public sealed class PlayerTrade : NetworkBehaviour
    {
        /// <summary>
        /// Caps how many distinct bag slots one side can offer; ServerOffer rejects the ninth with
        /// a message.
        /// </summary>
        public const int MaxOffers = 8;
        /// <summary>
        /// CheckPair requires this distance to start a trade, but Update only cancels beyond 1.5
        /// times it (12 units), so small movements do not end an open trade.
        /// </summary>
        public const float Range = 8f;
        /// <summary>
        /// ServerRespond ignores an answer that arrives after Time.time passes the expiry set from
        /// this value.
        /// </summary>
        public const float InviteSeconds = 20f;

        private PlayerInventory _inventory;
        private PlayerStats _stats;
        private PlayerIdentity _identity;
        private Health _health;

        /// <summary>
        /// A non-null value means a trade is open, and both sides always point at each other: Begin
        /// sets the pair together and End clears them together.
        /// </summary>
        private PlayerTrade _partner;
        /// <summary>
        /// The items stay in the bag until Execute, so the list order matters for
        /// ServerRemoveOffer's index and for the comparison in OfferedStacks.
        /// </summary>
        private readonly List<int> _offers = new List<int>(); // server-side, bag slots
        private long _offerGold;
        /// <summary>
        /// A player locks first, and can confirm only while both sides are locked; Changed clears
        /// both flags on both sides after any edit.
        /// </summary>
        private bool _locked;
        private bool _confirmed;
        // The partner's offered stacks as last sent to this player before confirming.
        private List<ItemStack> _theirsShown = new List<ItemStack>();
        /// <summary>
        /// Only one pending invite is kept per player, so a newer request replaces an older one.
        /// </summary>
        private PlayerTrade _pendingInviter;
        private float _inviteExpires;

        public bool ServerIsTrading => _partner != null;

        // ---------- client view ----------
        public bool ClientOpen { get; private set; }
        public string ClientPartner { get; private set; } = "";
        /// <summary>
        /// The client arrays are written only by TargetState, and stay empty until the first state
        /// arrives.
        /// </summary>
        public ItemStack[] ClientMine { get; private set; } = Array.Empty<ItemStack>();
        public ItemStack[] ClientTheirs { get; private set; } = Array.Empty<ItemStack>();
        public long ClientMyGold { get; private set; }
        public long ClientTheirGold { get; private set; }
        public bool ClientMyLocked { get; private set; }
        public bool ClientTheirLocked { get; private set; }
        public bool ClientMyConfirmed { get; private set; }
        public bool ClientTheirConfirmed { get; private set; }
        public int[] ClientOfferedSlots { get; private set; } = Array.Empty<int>(); // my bag slots in the trade

        /// <summary>
        /// Raised on the invited client with the inviter's display name.
        /// </summary>
        public static event Action<string> ClientInvited;

        public override void Awake()
        {
            base.Awake();
            _inventory = GetComponent<PlayerInventory>();
            _stats = GetComponent<PlayerStats>();
            _identity = GetComponent<PlayerIdentity>();
            _health = GetComponent<Health>();
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            if (_partner != null)
            {
                // The partner is passed explicitly, so End sends the message only to the partner
                // and not to this stopping player.
                End("Takas iptal edildi: karşı taraf ayrıldı.", partnerOverride: _partner);
            }
        }

        private void Update()
        {
            // Both partners run this check, and whichever notices first ends the trade for both.
            if (!IsServerInitialized || _partner == null) return;
            if (!_partner.IsSpawned || !_health.IsAlive || !_partner._health.IsAlive ||
                Vector3.Distance(transform.position, _partner.transform.position) > Range * 1.5f)
            {
                End("Takas iptal edildi: çok uzaklaştınız.");
            }
        }

        // ---------- invite / accept ----------
        [ServerRpc]
        public void ServerRequest(NetworkObject targetObject)
        {
            if (!PlayerGuard.Allow(this)) return;
            var other = targetObject != null ? targetObject.GetComponent<PlayerTrade>() : null;
            if (other == null || other == this) return;
            // CheckPair returns null when the pair may trade, otherwise the message to show.
            var fail = CheckPair(other);
            if (fail != null) { _stats.ServerMessage(fail); return; }
            // The invite is stored on the target, not on the inviter, so the target's
            // ServerRespond finds it.
            other._pendingInviter = this;
            other._inviteExpires = Time.time + InviteSeconds;
            other.TargetInvited(other.Owner, _identity.DisplayName);
            _stats.ServerMessage(other._identity.DisplayName + " oyuncusuna takas teklif edildi.");
        }

        [ServerRpc]
        public void ServerRespond(bool accept)
        {
            if (!PlayerGuard.Allow(this)) return;
            var inviter = _pendingInviter;
            // The invite is cleared before any check, so it is used up once even if it was
            // declined, expired or fails CheckPair.
            _pendingInviter = null;
            if (inviter == null || !inviter.IsSpawned || Time.time > _inviteExpires) return;
            if (!accept) { inviter._stats.ServerMessage(_identity.DisplayName + " takası reddetti."); return; }
            // CheckPair runs again because either player may have died, moved away or started
            // another trade since the invite.
            var fail = CheckPair(inviter);
            if (fail != null) { _stats.ServerMessage(fail); return; }
            Begin(inviter, this);
        }

        private string CheckPair(PlayerTrade other)
        {
            if (_partner != null || other._partner != null) return "Biriniz zaten takas yapıyor.";
            if (other._identity.Nation != _identity.Nation) return "Sadece kendi alliance'ından oyuncularla takas yapabilirsin.";
            if (!_health.IsAlive || !other._health.IsAlive) return "Takas için ikiniz de hayatta olmalısınız.";
            if (Vector3.Distance(transform.position, other.transform.position) > Range) return "Takas için yakın durmalısınız.";
            return null;
        }

        private static void Begin(PlayerTrade a, PlayerTrade b)
        {
            a._partner = b; b._partner = a;
            // Reset clears any offers or flags left from an earlier trade before either client
            // sees the state.
            a.Reset(); b.Reset();
            a.SendState(); b.SendState();
        }

        private void Reset()
        {
            _offers.Clear();
            _offerGold = 0;
            _locked = _confirmed = false;
        }

        // ---------- editing ----------
        [ServerRpc]
        public void ServerOffer(int bagSlot)
        {
            if (!PlayerGuard.Allow(this)) return;
            // A slot that is already offered is ignored silently, so the same stack cannot be
            // counted twice.
            if (_partner == null || !Inventory.IsBagSlot(bagSlot) || _offers.Contains(bagSlot)) return;
            if (_offers.Count >= MaxOffers) { _stats.ServerMessage($"En fazla {MaxOffers} eşya koyabilirsin."); return; }
            // Offering an empty slot does nothing; OfferedStacks rechecks emptiness at execution
            // time.
            if (_inventory.ServerGet(bagSlot).IsEmpty) return;
            _offers.Add(bagSlot);
            Changed();
        }

        [ServerRpc]
        public void ServerRemoveOffer(int index)
        {
            if (!PlayerGuard.Allow(this)) return;
            if (_partner == null || index < 0 || index >= _offers.Count) return;
            _offers.RemoveAt(index);
            Changed();
        }

        [ServerRpc]
        public void ServerSetGold(long gold)
        {
            if (!PlayerGuard.Allow(this)) return;
            if (_partner == null) return;
            // The amount is clamped to the current gold; for example, -50 becomes 0 and 1000 with
            // 300 gold becomes 300.
            long clamped = Math.Max(0L, Math.Min(gold, _stats.Gold));
            // An unchanged amount returns early, so repeating the same value does not clear the
            // locks.
            if (clamped == _offerGold) return;
            _offerGold = clamped;
            Changed();
        }

        [ServerRpc]
        public void ServerLock()
        {
            if (!PlayerGuard.Allow(this)) return;
            if (_partner == null) return;
            // Locking does not check the offers; Execute does that after both sides confirm.
            _locked = true;
            SendBoth();
        }

        [ServerRpc]
        public void ServerConfirm()
        {
            if (!PlayerGuard.Allow(this)) return;
            if (_partner == null || !_locked || !_partner._locked) return;
            _confirmed = true;
            // The second confirmation triggers the exchange at once; the first only broadcasts the
            // new flag.
            if (_partner._confirmed) Execute(this, _partner);
            else SendBoth();
        }

        [ServerRpc]
        public void ServerCancel()
        {
            if (!PlayerGuard.Allow(this)) return;
            if (_partner == null) return;
            End(_identity.DisplayName + " takası iptal etti.");
        }

        private void Changed()
        {
            // Both sides are cleared, so any confirmation always refers to the latest offers on
            // both sides.
            _locked = _confirmed = false;
            _partner._locked = _partner._confirmed = false;
            SendBoth();
        }

        // ---------- atomic exchange ----------
        private static void Execute(PlayerTrade a, PlayerTrade b)
        {
            // Null means an offered slot has gone empty since it was offered, e.g. the item was
            // used, dropped or moved after locking, or no longer holds the stack the partner was
            // shown when confirming, e.g. part of it was used or another item took its place.
            var aStacks = a.OfferedStacks();
            var bStacks = b.OfferedStacks();
            // The space check counts the slots a player will vacate. For example, with 1 free slot
            // and 2 offered, a player can receive up to 3 stacks, but not 4.
            string fail =
                aStacks == null || bStacks == null ? "Teklif edilen eşyalardan biri artık yok."
                : a._stats.Gold < a._offerGold || b._stats.Gold < b._offerGold ? "Teklif edilen altın yetersiz."
                : a._inventory.ServerFreeBagSlots() + aStacks.Count < bStacks.Count ? a._identity.DisplayName + " çantasında yer yok."
                : b._inventory.ServerFreeBagSlots() + bStacks.Count < aStacks.Count ? b._identity.DisplayName + " çantasında yer yok."
                : null;

            if (fail != null)
            {
                // Abort but stay open; the offers may have changed — reset both.
                a.Reset(); b.Reset();
                a._stats.ServerMessage(fail);
                b._stats.ServerMessage(fail);
                // SendBoth on one side refreshes both clients after the reset.
                a.SendBoth();
                return;
            }

            // Every offered stack is taken out of both bags before any is added, so the vacated
            // slots are free for the incoming stacks, matching the space check.
            var fromA = a._offers.Select(slot => a._inventory.ServerTakeBagStack(slot)).ToList();
            var fromB = b._offers.Select(slot => b._inventory.ServerTakeBagStack(slot)).ToList();

            foreach (var s in fromA) b._inventory.ServerTryAddStack(s);
            foreach (var s in fromB) a._inventory.ServerTryAddStack(s);

            // Gold moves only if the spend succeeds, so the receiver is never credited gold that
            // was not taken.
            if (a._offerGold > 0 && a._stats.ServerTrySpendGold(a._offerGold)) b._stats.ServerAddGold(a._offerGold);
            if (b._offerGold > 0 && b._stats.ServerTrySpendGold(b._offerGold)) a._stats.ServerAddGold(b._offerGold);

            a._stats.ServerMessage($"Takas tamamlandı: {fromB.Count} eşya, {b._offerGold} altın aldın.");
            b._stats.ServerMessage($"Takas tamamlandı: {fromA.Count} eşya, {a._offerGold} altın aldın.");
            // Completion messages were already sent, so End gets null and only closes both
            // windows.
            a.End(null);
        }

        private List<ItemStack> OfferedStacks()
        {
            // Reads the live contents of each offered slot in offer order.
            var list = new List<ItemStack>();
            foreach (int slot in _offers)
            {
                var st = _inventory.ServerGet(slot);
                if (st.IsEmpty) return null;
                list.Add(st);
            }
            // The stacks are compared, with SequenceEqual, against what the partner was last shown
            // before confirming; any difference returns null and aborts the exchange.
            return list.SequenceEqual(_partner._theirsShown) ? list : null;
        }

        private void End(string message, PlayerTrade partnerOverride = null)
        {
            // partnerOverride takes priority, otherwise the current partner is used.
            var other = partnerOverride ?? _partner;
            _partner = null;
            Reset();
            if (IsSpawned) SendState();
            if (other != null)
            {
                other._partner = null;
                other.Reset();
                if (other.IsSpawned) other.SendState();
                if (message != null) other._stats.ServerMessage(message);
            }
            // This player gets the message only when still spawned and when End was not called
            // with an override.
            if (message != null && IsSpawned && partnerOverride == null) _stats.ServerMessage(message);
        }

        private void SendBoth()
        {
            SendState();
            _partner?.SendState();
        }

        private void SendState()
        {
            // Nothing is sent when the owning connection is not valid.
            if (!Owner.IsValid) return;
            if (_partner == null)
            {
                // A closed state with empty arrays makes the client hide the trade.
                TargetState(Owner, false, "", new int[0], new int[0], new int[0], new int[0], new int[0], new int[0],
                    0, 0, false, false, false, false, new int[0]);
                return;
            }
            var mine = _offers.Select(s => _inventory.ServerGet(s)).ToList();
            var theirs = _partner._offers.Select(s => _partner._inventory.ServerGet(s)).ToList();
            // Once this player confirms, the snapshot is frozen, so later changes to the partner's
            // slots show up as a mismatch in OfferedStacks.
            if (!_confirmed) _theirsShown = theirs;
            TargetState(Owner, true, _partner._identity.DisplayName,
                mine.Select(s => s.ItemId).ToArray(), mine.Select(s => s.Count).ToArray(), mine.Select(s => s.Plus).ToArray(),
                theirs.Select(s => s.ItemId).ToArray(), theirs.Select(s => s.Count).ToArray(), theirs.Select(s => s.Plus).ToArray(),
                _offerGold, _partner._offerGold, _locked, _partner._locked, _confirmed, _partner._confirmed,
                _offers.ToArray());
        }

        [TargetRpc]
        private void TargetInvited(NetworkConnection connection, string inviter)
        {
            // Only the invited client receives this, because the RPC targets its owner connection.
            ClientInvited?.Invoke(inviter);
        }

        [TargetRpc]
        private void TargetState(
            NetworkConnection connection, bool open, string partner,
            int[] myIds, int[] myCounts, int[] myPlus,
            int[] theirIds, int[] theirCounts, int[] theirPlus,
            long myGold, long theirGold, bool myLocked, bool theirLocked, bool myConfirmed, bool theirConfirmed,
            int[] offeredSlots)
        {
            ClientOpen = open;
            ClientPartner = partner;
            // Each index i combines the parallel id, count and plus arrays, which SendState builds
            // from the same list in the same order.
            ClientMine = myIds.Select((id, i) => new ItemStack(id, myCounts[i], myPlus[i])).ToArray();
            ClientTheirs = theirIds.Select((id, i) => new ItemStack(id, theirCounts[i], theirPlus[i])).ToArray();
            ClientMyGold = myGold;
            ClientTheirGold = theirGold;
            ClientMyLocked = myLocked;
            ClientTheirLocked = theirLocked;
            ClientMyConfirmed = myConfirmed;
            ClientTheirConfirmed = theirConfirmed;
            // These are the bag slots this client has in the trade, in offer order, and their
            // positions match the index ServerRemoveOffer expects.
            ClientOfferedSlots = offeredSlots;
        }
    }
}
