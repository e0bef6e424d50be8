/*
 * Turns each Health.DamageShown event into a floating label drawn with immediate-mode GUI. Each
 * label rises from above the hit entity and expires after Lifetime seconds. The event handler
 * fills the list, and OnGUI prunes and draws it.
 */
using System.Collections.Generic;
using UnityEngine;
using Valberex.Network;

namespace Valberex.Client.UI;

/// <summary>
/// Hasar alan varlığın üstünde kısa ömürlü, havaya yükselen hasar sayıları gösterir.
/// <see cref="Health"/> hasar gösterilecekken olayı yayar; her sayı birkaç saniyeden
/// kısa sürede kaybolur.
/// </summary>
public sealed class DamageNumbers : MonoBehaviour
{
    private const float Lifetime = 1.2f;
    private const float RiseSpeed = 1.5f;
    private const float HeadHeight = 1.3f;

    private readonly List<Entry> _entries = new();
    private GUIStyle _style;

    private void OnEnable() => Health.DamageShown += OnDamageShown;
    /// <summary>
    /// The event is static, so without unsubscribing it would keep calling this component after it
    /// is disabled.
    /// </summary>
    private void OnDisable() => Health.DamageShown -= OnDamageShown;

    private void OnDamageShown(Health health, int amount)
    {
        var player = PlayerController.Local;
        // The position is captured once, so the number stays where the hit happened rather than
        // following a moving target.
        _entries.Add(new Entry
        {
            WorldPosition = health.transform.position + Vector3.up * HeadHeight,
            Amount = amount,
            SpawnTime = Time.time,
            OnLocalPlayer = player != null && player.Health == health
        });
    }

    private void OnGUI()
    {
        var cam = Camera.main;
        if (cam == null) return;

        _style ??= new GUIStyle(GUI.skin.label)
        {
            fontSize = 20,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        // Example: an entry spawned at 10.0 s is dropped at 11.3 s, since its age of 1.3 exceeds
        // 1.2. By then it has risen about 1.8 units.
        _entries.RemoveAll(entry => Time.time - entry.SpawnTime > Lifetime);

        foreach (var entry in _entries)
        {
            float t = Time.time - entry.SpawnTime;
            var screen = cam.WorldToScreenPoint(entry.WorldPosition + Vector3.up * (t * RiseSpeed));
            // Negative z means the point is behind the camera; such entries are skipped.
            if (screen.z < 0f) continue;

            // Oyuncunun kendisine gelen hasar kırmızı.
            _style.normal.textColor = entry.OnLocalPlayer ? Color.red : Color.yellow;
            // GUI y runs downward while screen y runs upward, hence the flip; the 80x24 rect is
            // centred on the projected point.
            GUI.Label(new Rect(screen.x - 40f, Screen.height - screen.y - 12f, 80f, 24f),
                entry.Amount.ToString(), _style);
        }
    }

    private struct Entry
    {
        public Vector3 WorldPosition;
        public int Amount;
        public float SpawnTime;
        public bool OnLocalPlayer;
    }
}
