using System;
using UnityEngine.UIElements;

namespace Valberex.Client.UI
{
    /// <summary>
    /// "Emin misin?" kutusu: mesaj, Vazgeç ve onay düğmesi. Onaylanınca geri çağrı bir kez
    /// çalışır; Vazgeç ya da Esc (Cancel) onu bırakır.
    /// </summary>
    internal sealed class ConfirmDialog
    {
        private readonly VisualElement _panel;
        private readonly Label _message;
        private readonly Button _confirm;
        private Action _onConfirm;

        public bool IsOpen => _panel.IsShown();

        public ConfirmDialog(VisualElement root)
        {
            _panel = root.Add(new VisualElement(), "v-panel", "v-confirm");
            _message = _panel.Add(new Label(), "v-confirm__message");
            VisualElement row = _panel.Add(new VisualElement(), "v-row");
            row.Add(new Button(Cancel) { text = "Vazgeç" }, "v-button");
            _confirm = row.Add(new Button(Confirm), "v-button", "v-button--danger");
            _panel.pickingMode = PickingMode.Position;
            _panel.Show(false);
        }

        /// <summary>A new Open replaces a pending question without running its callback.</summary>
        public void Open(string message, Action onConfirm, string confirmLabel = "Tamam")
        {
            _onConfirm = onConfirm;
            _message.text = message;
            _confirm.text = confirmLabel;
            _panel.Show(true);
            _panel.BringToFront();
        }

        public void Cancel()
        {
            _onConfirm = null;
            _panel.Show(false);
        }

        private void Confirm()
        {
            Action callback = _onConfirm;
            Cancel();
            callback?.Invoke();
        }
    }
}
