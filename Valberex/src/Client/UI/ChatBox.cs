/*
 * A single-line chat input that stays hidden until Open shows it. Enter sends the text through the
 * local player's PlayerChat, and Escape or losing focus closes it. IsTyping is static, so other
 * code can tell whether chat input is active. _closedFrame stops Open from reopening the field in
 * the same frame it was closed.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Client;

namespace Valberex.Client.UI
{
    /// <summary>
    /// Satır içi sohbet girdisi. Varsayılan olarak gizli; <see cref="Open"/> ile açılıp
    /// Enter'la gönderiliyor, Esc ya da odak kaybıyla kapanıyor.
    /// </summary>
    internal sealed class ChatBox
    {
        public static bool IsTyping { get; private set; }

        private readonly TextField _input;
        private int _closedFrame = -1;

        public ChatBox(VisualElement root)
        {
            _input = UiKit.Add(root, new TextField { maxLength = Valberex.Core.ChatRules.MaxLength }, "v-chat__input");
            _input.textEdition.placeholder = "Mesaj…   /a alliance   /p parti   /c klan   /w İsim fısıltı";
            _input.pickingMode = PickingMode.Position;
            // Yalnızca odaktaki alan Enter'ı okur.
            _input.RegisterCallback<KeyDownEvent>(OnKey, TrickleDown.TrickleDown);
            // Odaktan çıkmak da kapatır (tıklayıp başka yere geçince girdi sarkamasın).
            _input.RegisterCallback<FocusOutEvent>(_ => Close(), TrickleDown.NoTrickleDown);
            UiKit.Show(_input, false);
        }

        public void Open()
        {
            // Open does nothing if the field is already open or was closed during this frame.
            if (IsTyping || Time.frameCount == _closedFrame) return;
            IsTyping = true;
            UiKit.Show(_input, true);
            _input.value = "";
            // Focus is handed to the element's scheduler instead of being called inline.
            _input.schedule.Execute(() => _input.Focus());
        }

        private void OnKey(KeyDownEvent evt)
        {
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                string text = _input.value;
                PlayerController player = PlayerController.Local;
                // Blank or whitespace-only text is not sent, but the box still closes.
                if (player != null && !string.IsNullOrWhiteSpace(text))
                    player.GetComponent<Valberex.Network.PlayerChat>().Send(text);
                // Stops the key event from reaching handlers beyond the field.
                evt.StopPropagation();
                Close();
                return;
            }
            if (evt.keyCode == KeyCode.Escape)
            {
                evt.StopPropagation();
                Close();
            }
        }

        private void Close()
        {
            // IsTyping is cleared before Blur, so a focus-out that leads back into Close returns
            // here at once.
            if (!IsTyping) return;
            IsTyping = false;
            // Records the closing frame that Open checks.
            _closedFrame = Time.frameCount;
            _input.value = "";
            _input.Blur();
            UiKit.Show(_input, false);
        }
    }
}
