/*
 * Shows one invite prompt whose two buttons both go through Respond, which hides the panel and
 * fires the stored callback once. Show stores the callback and sets an expiry time. Tick, polled
 * by the owner, hides the panel once Time.time passes that time.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Valberex.Client.UI
{
    /// <summary>
    /// An accept/decline prompt for incoming invites that hides itself once
    /// its time runs out.
    /// </summary>
    internal sealed class InvitePopup
    {
        private readonly VisualElement _panel;
        private readonly Label _message;
        /// <summary>
        /// Set by Show and cleared by Respond before the callback is invoked, so one invite gets at
        /// most one answer.
        /// </summary>
        private Action<bool> _respond;
        private float _expires;

        public InvitePopup(VisualElement root)
        {
            _panel = UiKit.Add(root, new VisualElement(), "v-panel", "v-invite");
            _message = UiKit.Add(_panel, new Label(), "v-invite__message");
            VisualElement row = UiKit.Add<VisualElement>(_panel, new VisualElement(), "v-row");
            UiKit.Add(row, new Button(() => Respond(false)) { text = "Reddet" }, "v-button");
            UiKit.Add(row, new Button(() => Respond(true)) { text = "Kabul Et" }, "v-button", "v-button--primary");
            _panel.pickingMode = PickingMode.Position;
            UiKit.Show(_panel, false);
        }

        public void Show(string message, float seconds, Action<bool> respond)
        {
            _respond = respond;
            // With the -dev-autoaccept launch argument the invite is accepted at once and never
            // shown.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-dev-autoaccept") >= 0) { Respond(true); return; }
            _message.text = message;
            _expires = Time.time + seconds;
            UiKit.Show(_panel, true);
            _panel.BringToFront();
        }

        public void Tick()
        {
            // Expiry only hides the panel; it does not answer the invite through the callback.
            if (UiKit.IsShown(_panel) && Time.time > _expires) UiKit.Show(_panel, false);
        }

        private void Respond(bool accept)
        {
            UiKit.Show(_panel, false);
            Action<bool> callback = _respond;
            _respond = null;
            callback?.Invoke(accept);
        }
    }
}
