/*
 * A tabbed settings window whose four pages are built once in the constructor, with each tab
 * button showing its page and highlighting itself. Opening runs Load, which copies the current
 * GameSettings values into the controls without firing their callbacks; closing cancels any key
 * rebind in progress. After that, each control change writes straight back to GameSettings. Key
 * rebinding runs one interactive operation at a time through a temporary InputAction, and key
 * labels are redrawn whenever Keybinds raises Changed.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Valberex.Server;

namespace Valberex.Client.UI
{
    /// <summary>
    /// The game's settings dialog: Sound, Graphics, Keys (rebinding),
    /// Game (leave the session / quit). Pages are built once; opening just
    /// refreshes their values from <see cref="GameSettings"/>. The mouse is
    /// excluded from rebinding.
    /// </summary>
    internal sealed class SettingsWindow
    {
        private readonly VisualElement _window;
        /// <summary>
        /// Pages and tabs are stored under the same ids, which Show relies on to pair each tab with
        /// its page.
        /// </summary>
        private readonly Dictionary<string, VisualElement> _pages = new();
        private readonly Dictionary<string, Button> _tabs = new();
        /// <summary>
        /// Keyed by Keybinds id; RefreshKeys relabels every button in this map.
        /// </summary>
        private readonly Dictionary<string, Button> _keyButtons = new();

        private Slider _master, _music, _effects;
        private DropdownField _quality, _fps, _resolution;
        private Toggle _shadows, _vsync, _fullscreen;

        /// <summary>
        /// Id of the action currently being rebound, or null; RefreshKeys shows a prompt on that
        /// button instead of its key.
        /// </summary>
        private string _rebinding;
        /// <summary>
        /// Null when no rebind is running; CancelRebind and Finish both depend on that.
        /// </summary>
        private InputActionRebindingExtensions.RebindingOperation _operation;

        public bool IsOpen => UiKit.IsShown(_window);

        public SettingsWindow(VisualElement root)
        {
            _window = UiKit.Add(root, new VisualElement(), "v-panel", "v-window", "v-window--settings");

            var header = UiKit.Add(_window, new VisualElement(), "v-window__header");
            UiKit.Add(header, new Label("AYARLAR"), "v-title", "v-window__title");
            UiKit.Add(header, new Button(() => SetOpen(false)) { text = "X" }, "v-window__close");

            var tabs = UiKit.Add(_window, new VisualElement(), "v-row", "v-settings__tabs");
            var body = UiKit.Add(_window, new VisualElement(), "v-settings__body");

            foreach (var (id, label) in new[]
                     { ("sound", "Ses"), ("graphics", "Grafik"), ("keys", "Tuşlar"), ("game", "Çıkış") })
            {
                _tabs[id] = UiKit.Add(tabs, new Button(() => Show(id)) { text = label },
                    "v-button", "v-settings__tab");
                _pages[id] = UiKit.Add(body, new VisualElement(), "v-settings__page");
            }

            // Every page container must already exist before these builders fill them in.
            BuildSound(_pages["sound"]);
            BuildGraphics(_pages["graphics"]);
            BuildKeys(_pages["keys"]);
            BuildGame(_pages["game"]);
            Show("sound");

            // Position picking lets the window take pointer events instead of letting clicks fall
            // through it.
            _window.pickingMode = PickingMode.Position;
            UiKit.Show(_window, false);
            // Keeps the labels current after a reset, a completed rebind, or any other change to
            // the bindings.
            Keybinds.Changed += RefreshKeys;
        }

        public void Toggle() => SetOpen(!IsOpen);

        public void SetOpen(bool open)
        {
            // Loading before showing means stale values are never visible; closing cancels a
            // rebind so a hidden window doesn't keep listening for keys.
            if (open) Load();
            else CancelRebind();
            UiKit.Show(_window, open);
            if (open) _window.BringToFront();
        }

        private void Show(string id)
        {
            foreach (var (key, page) in _pages) UiKit.Show(page, key == id);
            foreach (var (key, tab) in _tabs) tab.EnableInClassList("v-button--primary", key == id);
        }

        // ---- pages ------------------------------------------------------------

        private void BuildSound(VisualElement page)
        {
            _master = VolumeSlider(page, "Ana ses");
            _music = VolumeSlider(page, "Müzik");
            _effects = VolumeSlider(page, "Efektler");
            UiKit.Add(page, new Label("Müzik ve efektler: CC0 (Kenney.nl, OpenGameArt)."),
                "v-muted", "v-settings__note");
        }

        private Slider VolumeSlider(VisualElement page, string label)
        {
            var slider = UiKit.Add(page, new Slider(label, 0f, 100f) { showInputField = false },
                "v-settings__slider");
            // Every slider sends all three levels, read at event time, so moving one slider
            // resends the others too; for example, master 50 and music 80 become 0.5 and 0.8.
            slider.RegisterValueChangedCallback(_ =>
                GameSettings.SetVolumes(_master.value / 100f, _music.value / 100f, _effects.value / 100f));
            return slider;
        }

        private void BuildGraphics(VisualElement page)
        {
            // The starting index is replaced by Load whenever the window opens; ApplyGraphics
            // passes the dropdown index (0 or 1) as the quality level.
            _quality = UiKit.Add(page, new DropdownField("Kalite", new List<string> { "Düşük", "Yüksek" }, 1),
                "v-settings__dropdown");
            _shadows = UiKit.Add(page, new Toggle("Gölgeler"), "v-settings__toggle");
            // Choices follow the order of FrameLimits, so the dropdown index is the FrameLimits
            // index; a limit of 0 is shown as unlimited.
            _fps = UiKit.Add(page, new DropdownField("FPS sınırı",
                GameSettings.FrameLimits.Select(f => f == 0 ? "Sınırsız" : f.ToString()).ToList(), 1),
                "v-settings__dropdown");
            _vsync = UiKit.Add(page, new Toggle("VSync"), "v-settings__toggle");

            _fullscreen = UiKit.Add(page, new Toggle("Tam ekran"), "v-settings__toggle");
            var resolutions = Screen.resolutions
                .Select(r => $"{r.width} × {r.height}").ToList();
            // The extra "current" entry shifts every resolution down one slot:
            // Screen.resolutions[2] sits at dropdown index 3, and ApplyDisplay stores index minus
            // one.
            resolutions.Insert(0, "Şu anki");
            _resolution = UiKit.Add(page, new DropdownField("Çözünürlük", resolutions, 0),
                "v-settings__dropdown");

            // Callbacks are registered after the controls are built, and Load uses
            // SetValueWithoutNotify, so opening the window never re-applies settings.
            _quality.RegisterValueChangedCallback(_ => ApplyGraphics());
            _shadows.RegisterValueChangedCallback(_ => ApplyGraphics());
            _fps.RegisterValueChangedCallback(_ => ApplyGraphics());
            _vsync.RegisterValueChangedCallback(_ => ApplyGraphics());
            _fullscreen.RegisterValueChangedCallback(_ => ApplyDisplay());
            _resolution.RegisterValueChangedCallback(_ => ApplyDisplay());
        }

        private void BuildKeys(VisualElement page)
        {
            foreach (var (id, label, _) in Keybinds.All)
            {
                var row = UiKit.Add(page, new VisualElement(), "v-row", "v-settings__keyrow");
                UiKit.Add(row, new Label(label), "v-settings__keylabel");
                string captured = id;
                _keyButtons[id] = UiKit.Add(row,
                    new Button(() => StartRebind(captured)), "v-button", "v-settings__key");
            }
            UiKit.Add(page, new Label("Değiştirmek için tuşa tıkla, sonra yeni tuşa bas. "
                                      + "Aynı tuşu kullanan eylemle yer değiştirir."),
                "v-muted", "v-settings__note");
            // ResetAll gets no explicit refresh here; the Keybinds.Changed subscription updates
            // the labels.
            UiKit.Add(page, new Button(Keybinds.ResetAll) { text = "Varsayılana dön" }, "v-button");
            RefreshKeys();
        }

        private static void BuildGame(VisualElement page)
        {
            UiKit.Add(page, new Button(BackToCharacterSelect) { text = "Karakter Seçimine Dön" },
                "v-button", "v-settings__wide");
            UiKit.Add(page, new Button(Application.Quit) { text = "Oyundan Çık" },
                "v-button", "v-button--danger", "v-settings__wide");
            UiKit.Add(page, new Label("İlerlemen sunucuda otomatik kaydedilir."),
                "v-muted", "v-settings__note");
        }

        // ---- settings ---------------------------------------------------------

        private void Load()
        {
            _master.SetValueWithoutNotify(GameSettings.Master * 100f);
            _music.SetValueWithoutNotify(GameSettings.Music * 100f);
            _effects.SetValueWithoutNotify(GameSettings.Effects * 100f);
            // The clamp keeps an out-of-range stored quality from indexing past the two choices.
            _quality.SetValueWithoutNotify(
                _quality.choices[Mathf.Clamp(GameSettings.Quality, 0, _quality.choices.Count - 1)]);
            _shadows.SetValueWithoutNotify(GameSettings.Shadows);
            // FrameLimit is stored as an index into the FrameLimits list, matching the order of
            // the choices.
            _fps.SetValueWithoutNotify(_fps.choices[GameSettings.FrameLimit]);
            _vsync.SetValueWithoutNotify(GameSettings.VSync);
            _fullscreen.SetValueWithoutNotify(GameSettings.Fullscreen);
            // A stored -1 (the current resolution) maps to index 0; the clamp covers stored
            // indices beyond this machine's resolution list.
            int resolutionIndex = GameSettings.Resolution + 1;
            _resolution.SetValueWithoutNotify(
                _resolution.choices[Mathf.Clamp(resolutionIndex, 0, _resolution.choices.Count - 1)]);
        }

        private void RefreshKeys()
        {
            foreach (var (id, button) in _keyButtons)
                button.text = id == _rebinding ? "Bir tuşa bas…" : Keybinds.Display(id);
        }

        private void StartRebind(string id)
        {
            // An earlier operation is cancelled first so that only one runs; _rebinding is set
            // only after that.
            CancelRebind();
            _rebinding = id;
            RefreshKeys();

            // A throwaway action bound to the current path gives the rebinding something to act
            // on; Finish disposes of it.
            var probe = new InputAction(binding: Keybinds.Path(id));
            // Only keyboard keys other than escape can be chosen, and pressing escape cancels
            // instead of binding.
            _operation = probe.PerformInteractiveRebinding()
                .WithControlsExcluding("<Mouse>")
                .WithControlsExcluding("<Gamepad>")
                .WithControlsExcluding("<Keyboard>/escape")
                .WithCancelingThrough("<Keyboard>/escape")
                .OnComplete(op =>
                {
                    // Builds a keyboard path from the pressed control's name; with no control
                    // selected, nothing is saved.
                    string key = op.selectedControl != null
                        ? $"<Keyboard>/{op.selectedControl.name}" : null;
                    // Finish runs first so _rebinding is already null when Keybinds.Set is called,
                    // and any refresh it triggers shows the new key rather than the prompt.
                    Finish(probe);
                    if (key != null) Keybinds.Set(id, key);
                })
                .OnCancel(_ => Finish(probe))
                .Start();
        }

        /// <summary>
        /// Does nothing when no rebind is running.
        /// </summary>
        private void CancelRebind() => _operation?.Cancel();

        private void Finish(InputAction probe)
        {
            // The field is cleared here so a later CancelRebind can't touch a disposed operation.
            _operation?.Dispose();
            _operation = null;
            probe.Dispose();
            _rebinding = null;
            RefreshKeys();
        }

        private static void BackToCharacterSelect()
        {
            // Leave the session, keep the game open.
            var client = InstanceFinder.ClientManager;
            // With no started client there is no session to leave.
            if (client == null || !client.Started) return;
            // The flag is raised before StopConnection, so whatever reacts to the disconnect can
            // already see it.
            NetworkBootstrap.LeavingOnPurpose = true;
            client.StopConnection();
        }

        private void ApplyGraphics() =>
            GameSettings.SetGraphics(_quality.index, _shadows.value, _fps.index, _vsync.value);

        /// <summary>
        /// Subtracting one undoes the "current" entry, so choosing it stores -1.
        /// </summary>
        private void ApplyDisplay() =>
            GameSettings.SetDisplay(_fullscreen.value, _resolution.index - 1);
    }
}
