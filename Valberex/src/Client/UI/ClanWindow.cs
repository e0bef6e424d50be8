/*
 * Builds the clan panel once, then redraws it from the local player's PlayerClan state. Toggle
 * opens it and asks for a roster. Refresh switches between the create form and the roster view
 * depending on whether ClientRoster is null, and rebuilds the member list only when a signature of
 * the roster contents changes. The button handlers read PlayerController.Local and forward create,
 * invite, leave and kick requests to PlayerClan, leaving the checks to the server.
 */
using System.Linq;
using UnityEngine.UIElements;
using Valberex.Network;

namespace Valberex.Client.UI;

/// <summary>Klan penceresi. Üyesi için üye listesi (çevrimiçi/lider işareti), liderse
/// davet alanı; klanda değilken kurma formu (seviye + altın taban koşulu UI'da gösterilir,
/// asıl denetim sunucuda). Panelle tutarlı stil: <c>v-panel</c> + <c>v-window</c>.</summary>
internal sealed class ClanWindow
{
    private readonly VisualElement _window;
    private readonly Label _title;
    private readonly VisualElement _create;
    private readonly TextField _name;
    private readonly VisualElement _roster;
    private readonly VisualElement _list;
    private readonly Button _invite;
    /// <summary>
    /// The signature of the roster last drawn into _list; null means nothing is drawn, so the next
    /// non-null roster always rebuilds.
    /// </summary>
    private string _signature;

    public bool IsOpen => UiKit.IsShown(_window);

    public ClanWindow(VisualElement root)
    {
        _window = UiKit.Add(root, new VisualElement(), "v-panel", "v-window", "v-window--clan");

        var header = UiKit.Add(_window, new VisualElement(), "v-window__header");
        _title = UiKit.Add(header, new Label("KLAN"), "v-title", "v-window__title");
        UiKit.Add(header, new Button(() => SetOpen(false)) { text = "X" }, "v-window__close");

        _create = UiKit.Add(_window, new VisualElement());
        UiKit.Add(_create, new Label(
            "Bir klanda değilsin. Klan kurmak: seviye 5, " +
            "300 altın."), "v-muted", "v-clan__hint");
        _name = UiKit.Add(_create, new TextField("Klan adı") { maxLength = Valberex.Shared.NameRules.MaxNameLength }, "v-field");
        UiKit.Add(_create, new Button(Create) { text = "Klan Kur" }, "v-button", "v-button--primary");

        _roster = UiKit.Add(_window, new VisualElement());
        _list = UiKit.Add(_roster, new VisualElement(), "v-clan__list");
        var actions = UiKit.Add(_roster, new VisualElement(), "v-row");
        _invite = UiKit.Add(actions, new Button(InviteTarget) { text = "Seçili Oyuncuyu Davet Et" }, "v-button");
        UiKit.Add(actions, new Button(Leave) { text = "Klandan Ayrıl" }, "v-button", "v-button--danger");

        // Position picking lets the panel's own area catch pointer events.
        _window.pickingMode = PickingMode.Position;
        UiKit.Show(_window, false);
    }

    public void Toggle(PlayerController player)
    {
        SetOpen(!IsOpen);
        // IsOpen is read after the flip, so the roster is requested only when the window opens,
        // not when it closes.
        if (IsOpen && player != null) player.GetComponent<PlayerClan>().RequestRoster();
    }

    public void SetOpen(bool open)
    {
        UiKit.Show(_window, open);
        if (open) _window.BringToFront();
    }

    public void Refresh(PlayerController player)
    {
        // A closed window does no work, so a roster change made while it was closed is drawn on
        // the first Refresh after opening.
        if (!IsOpen || player == null) return;
        var clan = player.GetComponent<PlayerClan>();
        var roster = clan.ClientRoster;

        UiKit.Show(_create, roster == null);
        UiKit.Show(_roster, roster != null);
        // Clearing the signature here makes a later roster rebuild the list, even one identical to
        // the last.
        if (roster == null) { _title.text = "KLAN"; _signature = null; return; }

        bool isLeader = roster.LeaderCharacterId == clan.ClientCharacterId;
        // Invite visibility is set on every call, before the signature check, so it follows
        // leadership even when the list is not rebuilt.
        UiKit.Show(_invite, isLeader);

        // Yalnız bir şey değişince yeniden kur — UI her kare çağrılıyor.
        var signature = roster.Name + roster.LeaderCharacterId +
                        string.Join(",", roster.Members.Select(m =>
                            $"{m.CharacterId}:{m.Level}:{clan.ClientOnline.Contains(m.CharacterId)}"));
        // Example: name Wolves, leader 42, and members 42 (level 7, online) and 51 (level 3,
        // offline) give Wolves4242:7:True,51:3:False. A level-up or a login changes this string
        // and forces a rebuild.
        if (signature == _signature) return;
        _signature = signature;

        _title.text = UiKit.Upper(roster.Name);
        _list.Clear();
        // Sorting descending on booleans puts true first: the leader heads the list, then online
        // members, then offline ones.
        foreach (var member in roster.Members
                     .OrderByDescending(m => m.CharacterId == roster.LeaderCharacterId)
                     .ThenByDescending(m => clan.ClientOnline.Contains(m.CharacterId)))
        {
            var row = UiKit.Add(_list, new VisualElement(), "v-clan__row");
            bool online = clan.ClientOnline.Contains(member.CharacterId);
            UiKit.Add(row, new VisualElement(), "v-clan__dot",
                online ? "v-clan__dot--on" : "v-clan__dot--off");
            string leaderMark = member.CharacterId == roster.LeaderCharacterId ? "  (Lider)" : "";
            UiKit.Add(row, new Label($"{member.Name}  Lv.{member.Level}{leaderMark}"), "v-clan__name");
            // Only the leader sees kick buttons, and never on their own row.
            if (isLeader && member.CharacterId != clan.ClientCharacterId)
            {
                long id = member.CharacterId;
                // Each button's lambda captures this row's id and looks up PlayerClan again when
                // clicked.
                UiKit.Add(row, new Button(() => player.GetComponent<PlayerClan>().ServerKick(id)) { text = "At" },
                          "v-button", "v-clan__kick");
            }
        }
    }

    private void Create()
    {
        var player = PlayerController.Local;
        if (player != null)
            player.GetComponent<PlayerClan>().ServerCreate(_name.value?.Trim() ?? "");
    }

    private static void InviteTarget()
    {
        var player = PlayerController.Local;
        var target = player != null ? player.Selector.Current : null;
        // No selection, or a selection without a PlayerIdentity component, gets a local message
        // instead of a server call.
        if (target == null || target.GetComponent<PlayerIdentity>() == null)
        {
            PlayerStats.ShowLocalMessage("Önce davet edeceğin oyuncuyu seç.");
            return;
        }
        player.GetComponent<PlayerClan>().ServerInvite(target.NetworkObject);
    }

    private static void Leave()
    {
        var player = PlayerController.Local;
        if (player != null) player.GetComponent<PlayerClan>().ServerLeave();
    }
}
