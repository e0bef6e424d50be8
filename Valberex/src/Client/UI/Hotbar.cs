/*
 * Keeps eight slot views and one int code per slot: 0 for empty, an item id below
 * PlayerSkills.HotbarCodeOffset, or a skill id plus that offset. Refresh first loads the codes
 * from PlayerPrefs under the character's display name, or builds defaults, and then redraws each
 * slot's icon, count, dimming and cooldown. Bind and Clear save every change. Use turns a code
 * into a skill cast request or into the use of the first matching bag slot.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;
using Inventory = Valberex.Core.Inventory;

namespace Valberex.Client.UI;

/// <summary>
/// Sınıf-bazlı hotbar: varsayılan olarak 1-5 slotları o karakterin sınıfındaki <b>ilk beş
/// skill</b>e, 6-8 slotları ise sabit item id'lerine bağlanır. Oyuncu slotları yeniden
/// atayabilir; atamalar karakter başına kalıcıdır.
/// </summary>
internal sealed class Hotbar
{
    public const int SlotCount = 8;
    private const string PrefsPrefix = "valberex.hotbar2.";

    /// <summary>
    /// The display name whose bindings are loaded; it is null until the first Refresh with a named
    /// player, and Save does nothing while it is null.
    /// </summary>
    private string _loadedFor;
    private readonly ItemSlotView[] _views = new ItemSlotView[SlotCount];
    private readonly int[] _bindings = new int[SlotCount];   // kod: 0 boş, <10000 item id, ≥10000 skill

    public Hotbar(VisualElement parent, DragDrop drag)
    {
        for (int i = 0; i < SlotCount; i++)
        {
            _views[i] = new ItemSlotView(parent, SlotArea.Hotbar, i, slotClasses: "v-slotkey");
            UiKit.Add(_views[i].Root, new Label((i + 1).ToString()), "v-slotkey__number")
                .pickingMode = PickingMode.Ignore;
            drag.Register(_views[i]);
        }
    }

    public static int SkillCode(SkillDefinition skill) => PlayerSkills.HotbarCodeOffset + skill.Id;

    public void Bind(int index, int code)
    {
        // Any slot already holding the code is emptied first, so binding a code that sits in slot
        // 1 to slot 3 moves it rather than copying it.
        for (int i = 0; i < SlotCount; i++)
            if (_bindings[i] == code) _bindings[i] = 0; // bir üründen/skilden tek slot
        _bindings[index] = code;
        Save();
    }

    public void Clear(int index)
    {
        _bindings[index] = 0;
        Save();
    }

    public int CodeAt(int index) => _bindings[index];

    public void Use(int index, PlayerController player)
    {
        if (player == null || _bindings[index] == 0) return;
        int code = _bindings[index];
        if (code >= PlayerSkills.HotbarCodeOffset)
        {
            // Cast sunucuda doğrulanır — buton sadece niyet.
            player.GetComponent<PlayerSkills>()
                  .RequestCast(code - PlayerSkills.HotbarCodeOffset, player.Selector.Current);
            return;
        }
        var inv = player.GetComponent<PlayerInventory>();
        // Taşımadaki ilk kullanılabilir yığından kullan — sunucu doğrular.
        int slot = inv.ClientSlots
            .Where(s => Inventory.IsBagSlot(s.Key) && s.Value.ItemId == code)
            .Select(s => s.Key)
            .DefaultIfEmpty(-1)
            .Min();
        if (slot >= 0) inv.ServerUse(slot);
    }

    public void Refresh(PlayerController player)
    {
        if (player == null) return;
        var identity = player.GetComponent<PlayerIdentity>();
        var owner = identity.DisplayName;
        // Bindings reload only when the name changes, which switches them when another character
        // takes over; an empty name keeps the current ones.
        if (!string.IsNullOrEmpty(owner) && owner != _loadedFor)
            Load(owner, identity);

        var inv = player.GetComponent<PlayerInventory>();
        var stats = player.GetComponent<PlayerStats>();
        var skills = player.GetComponent<PlayerSkills>();
        double now = Time.timeAsDouble;
        for (int i = 0; i < SlotCount; i++)
        {
            int code = _bindings[i];
            if (code >= PlayerSkills.HotbarCodeOffset)
            {
                var skill = SkillCatalog.Instance.Get(code - PlayerSkills.HotbarCodeOffset);
                // A skill is dimmed when it is unknown, above the player's level, or costs more
                // mana at its current rank than the player has.
                bool usable = skill != null
                    && stats.Level >= skill.RequiredLevel
                    // Skill rank'ine göre mana maliyeti.
                    && stats.Mana >= Network.PlayerSkills.ManaCostAt(skill, skills.ClientRank(skill.Id));
                // Kalan bekleme oranı (0..1).
                float cooldown = skill != null && skill.Cooldown > 0f
                    ? (float)(skills.ClientCooldowns.Remaining(skill.Id, now) / skill.Cooldown)
                    : 0f;
                // The cooldown is the fraction left: 3 s remaining of a 10 s cooldown passes 0.3.
                // Unknown skills and skills with zero cooldown pass 0, which also avoids dividing
                // by zero.
                _views[i].SetSkill(skill, dim: !usable, cooldown: cooldown);
            }
            else
            {
                var item = code != 0 ? ItemCatalog.Instance.Get(code) : null;
                // The count sums every bag stack of the item; a total of zero dims the slot but
                // keeps it bound.
                int count = item == null ? 0 : inv.ClientSlots
                    .Where(s => Inventory.IsBagSlot(s.Key) && s.Value.ItemId == code)
                    .Sum(s => s.Value.Count);
                _views[i].Set(item, count: count, dim: count == 0);
            }
        }
    }

    private string Key => PrefsPrefix + _loadedFor;

    private void Load(string owner, PlayerIdentity identity)
    {
        _loadedFor = owner;
        string raw = PlayerPrefs.GetString(Key, null);
        if (!string.IsNullOrEmpty(raw))
        {
            // Entries that fail to parse become 0 (empty); missing trailing entries are
            // zero-filled and extra ones are ignored.
            var values = raw.Split(',').Select(v => int.TryParse(v, out int n) ? n : 0).ToArray();
            for (int i = 0; i < SlotCount; i++) _bindings[i] = i < values.Length ? values[i] : 0;
            return;
        }
        // Varsayılan kablolama — sınıfın ilk beş skilli + 6-8 slotlarında sabit item id'leri.
        System.Array.Clear(_bindings, 0, SlotCount);
        int s = 0;
        foreach (var skill in SkillCatalog.Instance.ForClass(identity.Class).Take(5))
            _bindings[s++] = SkillCode(skill);
        _bindings[5] = 10;
        _bindings[6] = 11;
        _bindings[7] = 12;
    }

    private void Save()
    {
        if (_loadedFor == null) return;
        PlayerPrefs.SetString(Key, string.Join(",", _bindings));
        PlayerPrefs.Save();
    }
}
