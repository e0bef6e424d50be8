using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using Valberex.Core;
using Valberex.Data;

namespace Valberex.Network
{
    /// <summary>
    /// Pazar kuran oyuncu (Ticaret): güvenli bölgede, çantasından en çok <see cref="MaxEntries"/>
    /// eşyayı altın fiyatıyla satışa çıkarır; ziyaretçiler gezip satın alır, eşya ANINDA
    /// el değiştirir.
    /// <para>
    /// <list type="bullet">
    /// <item><description>Çantaya dokunmuyoruz: satışa çıkarılan eşyalar envanterde KALIR,
    /// satıldığı an çekilir.</description></item>
    /// <item><description>Her eşyanın yuvası, id'si, adedi ve plus'ı pazara konduğu anda kaydedilir;
    /// satın almada çanta hâlâ o hâldeyse satış geçer.</description></item>
    /// <item><description>Hasar alırsa (Health.ServerDamaged) pazar KENDİLİĞİNDEN kapanır.</description></item>
    /// </list>
    /// </para>
    /// </summary>
    [RequireComponent(typeof(PlayerInventory), typeof(PlayerStats), typeof(PlayerIdentity))]
    public sealed class PlayerStall : NetworkBehaviour
    {
        /// <summary>Bir pazardaki en çok eşya.</summary>
        public const int MaxEntries = 8;
        public const int TitleMax = 24;
        private const float BrowseRange = 8f;

        private PlayerInventory _inventory;
        private PlayerStats _stats;
        private PlayerIdentity _identity;
        private Health _health;

        /// <summary>Tüm oyuncular için sırtındaki pazarın adı (UI etiketi için; "" = kapalı).</summary>
        public readonly SyncVar<string> _title = new("");
        private readonly List<Entry> _entries = new();
        /// <summary>
        /// Count and plus of each row as last sent to each buyer, so a buy by row index sells only
        /// the stack that buyer was shown in that row.
        /// </summary>
        private readonly Dictionary<NetworkConnection, (int, int)[]> _sent = new();

        public bool IsOpen => !string.IsNullOrEmpty(_title.Value);
        public string Title => _title.Value;

        public struct Entry
        {
            /// <summary>Eşyanın aldığı YUVA — sunucu satın alınca tam bu yuvayı doğruluyor.</summary>
            public int Slot;
            public int ItemId;
            public int Count;
            public int Plus;
            public long Price;
        }

        /// <summary>
        /// Yerel alıcı, pazarı gezerken: pazarın kendisi + listesi.
        /// </summary>
        public static (PlayerStall stall, string title, Entry[] items) ClientBrowsing { get; private set; }
        /// <summary>ClientBrowsing her değiştiğinde.</summary>
        public static event Action ClientBrowsingChanged;

        public override void Awake()
        {
            base.Awake();
            _inventory = GetComponent<PlayerInventory>();
            _stats = GetComponent<PlayerStats>();
            _identity = GetComponent<PlayerIdentity>();
            _health = GetComponent<Health>();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            _health.ServerDamaged += OnDamaged;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            _health.ServerDamaged -= OnDamaged;
        }

        private void OnDamaged(NetworkObject attacker)
        {
            if (IsOpen) Close("Saldırıya uğradın: pazar kapandı.");
        }

        /// <summary>Pazarı aç: en çok <see cref="MaxEntries"/> eşya, eşit sayıda fiyat (altın).</summary>
        [ServerRpc]
        public void ServerOpen(string title, int[] slots, long[] prices)
        {
            if (PlayerGuard.Allow(this)) ServerOpenStall(title, slots, prices);
        }

        /// <summary>Sunucu iş mantığı. Kurallar: <see cref="PlayerStall"/> dokümanı.</summary>
        public void ServerOpenStall(string title, int[] slots, long[] prices)
        {
            // A player can run only one stall at a time; a second open is ignored until the
            // current stall is closed.
            if (IsOpen) return;   // önce pazarı kapat
            title = ChatRules.Clean(title ?? "");
            if (title.Length > TitleMax) title = title.Substring(0, TitleMax);
            if (string.IsNullOrWhiteSpace(title)) title = Loc.Fmt("{0} pazarı", _identity.DisplayName);
            // An empty list, mismatched slot and price arrays, or more than MaxEntries slots
            // rejects the whole request without a message.
            if (slots == null || prices == null || slots.Length == 0 || slots.Length != prices.Length || slots.Length > MaxEntries) return;
            if (!_health.IsAlive) return;
            // Sadece şehir/kamp içinde pazar kurulabilir
            if (!SafeZone.Contains(transform.position))
            {
                _stats.ServerMessage("Pazar sadece güvenli bölgede (Kavşak, kamplar) kurulabilir.");
                return;
            }
            // Ticaretteyken pazar kurulmaz
            if (TryGetComponent<PlayerTrade>(out var trade) && trade.ServerIsTrading) return;
            // Aynı yuva iki kez olmaz
            if (slots.Distinct().Count() != slots.Length) return;
            // The entry list is rebuilt from scratch. Any bad slot, out-of-range price or empty
            // stack clears it again, so a stall opens with every item or with none.
            _entries.Clear();
            for (var i = 0; i < slots.Length; i++)
            {
                if (!Inventory.IsBagSlot(slots[i]) || prices[i] < 1 || prices[i] > PlayerStats.MaxGold) { _entries.Clear(); return; }
                var stack = _inventory.ServerGet(slots[i]);
                if (stack.IsEmpty) { _entries.Clear(); return; }
                // Recording id, count and plus here is what ServerBuy compares against later, so
                // changes the seller makes to the bag afterwards block the sale.
                _entries.Add(new Entry { Slot = slots[i], ItemId = stack.ItemId, Count = stack.Count, Plus = stack.Plus, Price = prices[i] });
            }
            // Setting the title is what makes IsOpen true, so it happens only after every entry
            // has been checked.
            _title.Value = title;
            _stats.ServerSetStall(true);
            _stats.ServerMessage("Pazar açıldı. Kapatana kadar yerinden ayrılamazsın.");
        }

        [ServerRpc]
        public void ServerClose()
        {
            if (!PlayerGuard.Allow(this)) return;
            if (IsOpen) Close("Pazar kapandı.");
        }

        private void Close(string message)
        {
            _entries.Clear();
            // An empty title is the closed state that IsOpen reads, and it also clears the label
            // for all clients.
            _title.Value = "";
            _stats.ServerSetStall(false);
            _stats.ServerMessage(message);
        }

        /// <summary>Alıcı pazarı açarken listesini ister.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void ServerBrowse(NetworkConnection sender = null)
        {
            sender ??= LocalConnection;
            var buyer = Buyer(sender);
            if (buyer != null && PlayerGuard.Allow(buyer)) SendEntries(sender);
        }

        /// <summary>Satın al — <paramref name="index"/> ekrandaki satır; satır o arada değiştiyse satış reddedilsin diye id + fiyat de geliyor.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void ServerBuy(int index, int itemId, long price, NetworkConnection sender = null)
        {
            sender ??= LocalConnection;
            var buyer = Buyer(sender);
            if (buyer == null || !PlayerGuard.Allow(buyer)) return;
            var buyerStats = buyer.GetComponent<PlayerStats>();
            // A stale index, or a stall that has since closed, sends a fresh list back instead of
            // selling.
            if (!IsOpen || index < 0 || index >= _entries.Count) { SendEntries(sender); return; }
            var entry = _entries[index];
            var stack = _inventory.ServerGet(entry.Slot);
            // The id and price the buyer saw must still match the entry, as must the count and plus
            // last sent to this buyer for that row (another sale may have moved the rows up since),
            // and the bag stack must still match what was recorded, so a swapped or split stack
            // cannot be sold as the listed one.
            if (entry.ItemId != itemId || entry.Price != price || !_sent.TryGetValue(sender, out var sent) || sent.ElementAtOrDefault(index) != (entry.Count, entry.Plus)
                || stack.ItemId != entry.ItemId || stack.Count != entry.Count || stack.Plus != entry.Plus)
            {
                buyerStats.ServerMessage("Bu ürün değişti, listeye tekrar bak.");
                SendEntries(sender);
                return;
            }
            // Items with a plus need their own free bag slot; other items only need room to stack
            // the same count.
            if (!(stack.Plus > 0 ? buyer.ServerFreeBagSlots() > 0 : buyer.ServerCanAdd(stack.ItemId, stack.Count)))
            {
                buyerStats.ServerMessage("Çantanda yer yok.");
                return;
            }
            // This is checked before any gold moves, so the seller's gold never exceeds
            // 2,000,000,000. For example, a seller holding 1,999,999,000 cannot accept a price of
            // 2,000.
            if (_stats.Gold + price > PlayerStats.MaxGold)
            {
                buyerStats.ServerMessage("Satıcı daha fazla altın taşıyamıyor.");
                return;
            }
            // Gold is taken from the buyer only after every rejection check has passed; nothing
            // changes hands before this point.
            if (!buyerStats.ServerTrySpendGold(price))
            {
                buyerStats.ServerMessage(Loc.Fmt("Yeterli altının yok ({0}).", price));
                return;
            }
            // The stack is taken from the seller's bag only after payment, and its slot was
            // re-checked just above.
            var sold = _inventory.ServerTakeBagStack(entry.Slot);
            buyer.ServerTryAddStack(sold);
            _stats.ServerAddGold(price);
            // Removing the entry shifts the later rows down, so clients must refresh their
            // indexes; the list is sent again below.
            _entries.RemoveAt(index);
            var itemName = ItemCatalog.Instance.Get(sold.ItemId)?.DisplayName ?? "?";
            buyerStats.ServerMessage(Loc.Fmt("{0} satın alındı ({1} altın).", itemName, price));
            _stats.ServerMessage(Loc.Fmt("{0} satıldı: +{1} altın ({2}).", itemName, price, buyer.GetComponent<PlayerIdentity>().DisplayName));
            // Close clears the title, so the list sent next arrives empty with no title.
            if (_entries.Count == 0) Close("Pazardaki her şey satıldı, pazar kapandı.");
            SendEntries(sender);
        }

        /// <summary>Geçerli alıcı: satıcı olmayan, canlı ve menzil içindeki bağlantı; değilse null.</summary>
        private PlayerInventory Buyer(NetworkConnection sender)
        {
            // The seller cannot buy from their own stall. A sender with no spawned player object
            // cannot act as a buyer.
            if (sender == null || sender == Owner || sender.FirstObject == null) return null;
            var buyer = sender.FirstObject.GetComponent<PlayerInventory>();
            if (buyer == null || !buyer.GetComponent<Health>().IsAlive) return null;
            // A buyer must stand within BrowseRange (8 units) of the stall, and this is checked
            // again on every browse and every purchase.
            return Vector3.Distance(buyer.transform.position, transform.position) <= BrowseRange ? buyer : null;
        }

        /// <summary>
        /// Slot numbers are not sent; buyers see only row indexes, item data and prices.
        /// </summary>
        private void SendEntries(NetworkConnection to)
        {
            _sent[to] = _entries.Select(e => (e.Count, e.Plus)).ToArray();
            TargetEntries(to, IsOpen ? Title : "",
                _entries.Select(e => e.ItemId).ToArray(), _entries.Select(e => e.Count).ToArray(),
                _entries.Select(e => e.Plus).ToArray(), _entries.Select(e => e.Price).ToArray());
        }

        [TargetRpc]
        private void TargetEntries(NetworkConnection connection, string title, int[] itemIds, int[] counts, int[] pluses, long[] prices)
        {
            // The rows are rebuilt by position, so all four arrays must have the same length and
            // order as the itemIds array.
            ClientBrowsing = (this, title, itemIds.Select((id, i) => new Entry { ItemId = id, Count = counts[i], Plus = pluses[i], Price = prices[i] }).ToArray());
            ClientBrowsingChanged?.Invoke();
        }

        /// <summary>Pazarı gez → sunucu listeyi yollar (<see cref="ClientBrowsing"/>).</summary>
        public void RequestBrowse() => ServerBrowse();
    }
}
