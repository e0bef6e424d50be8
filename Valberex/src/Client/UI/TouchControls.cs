using System;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;

namespace Valberex.Client.UI;

/// <summary>
/// Mobile controls: a draggable movement stick, the attack, target and target-mode buttons,
/// a scrolling menu column and a folding panel with the rest of the menu.
/// </summary>
internal sealed class TouchControls
{
   private const float StickRadius = 70f;

   private readonly VisualElement _stick;
   private readonly VisualElement _knob;
   private readonly VisualElement _more;
   private readonly Button _mode;
   private int _pointer = -1;

   /// <summary>How far the stick is pushed, -1..1, up-positive.</summary>
   public static Vector2 Move { get; private set; }

   /// <summary>Held while the attack button is down, so the hero keeps swinging until released.</summary>
   public static bool AttackHeld { get; private set; }

   public TouchControls(VisualElement root, Action attack, Action selectNearest,
      Action selectNpc, (string text, Action click)[] column, (string text, Action click)[] more)
   {
      // Move and AttackHeld are static and outlive any one instance, so each new set of controls
      // starts from rest.
      Move = Vector2.zero;
      AttackHeld = false;

      _stick = UiKit.Add(root, new VisualElement(), "v-stick");
      _knob = UiKit.Add(_stick, new VisualElement(), "v-stick__knob");
      // The knob ignores picking so touches fall through to the stick base that handles them.
      _knob.pickingMode = PickingMode.Ignore;
      _stick.pickingMode = PickingMode.Position;

      _stick.RegisterCallback<PointerDownEvent>(OnStickDown);
      _stick.RegisterCallback<PointerMoveEvent>(e =>
      {
         if (e.pointerId == _pointer) Track(e.position);
      });
      _stick.RegisterCallback<PointerUpEvent>(e =>
      {
         if (e.pointerId == _pointer) Release();
      });
      // Losing capture ends the drag however it was lost, even without an up event for the tracked
      // pointer.
      _stick.RegisterCallback<PointerCaptureOutEvent>(_ => Release());
      HudLayout.Register("stick", _stick, false);

      // Buttons. A touch arrives at its own pointer id and does not move the mouse
      // cursor, so pointer hover, which is how the desktop bar tells that the cursor
      // has left, never says a finger has. The finger's own events do.
      var actions = UiKit.Add(root, new VisualElement(), "v-touch-actions");
      // The container ignores picking, so only its buttons catch touches and the gaps between them
      // do not block the screen.
      actions.pickingMode = PickingMode.Ignore;

      var attackButton = AddButton(actions, Loc.T("Saldır"), null, "v-touch-btn--attack");
      Place(attackButton, TouchArc.Attack);
      HudLayout.Register("attack", attackButton, false);

      // Trickle-down registration lets the press reach this handler before the button's own
      // processing.
      attackButton.RegisterCallback<PointerDownEvent>(_ =>
      {
         AttackHeld = true;
         attack();
      }, TrickleDown.TrickleDown);
      attackButton.RegisterCallback<PointerUpEvent>(_ => AttackHeld = false, TrickleDown.TrickleDown);
      attackButton.RegisterCallback<PointerCaptureOutEvent>(_ => AttackHeld = false);
      // The press is also ended when the finger leaves the button or capture is lost, so attacking
      // never stays latched.
      attackButton.RegisterCallback<PointerLeaveEvent>(_ => AttackHeld = false);

      var targetButton = AddButton(actions, Loc.T("Hedef"), selectNearest, "v-touch-btn--target");
      Place(targetButton, TouchArc.Target);
      HudLayout.Register("target", targetButton, false);

      var modeButton = AddButton(actions, TargetSelector.PreferenceName(TargetSelector.Preference),
         PlayerController.CycleTargetPreference, "v-touch-btn--mode");
      Place(modeButton, TouchArc.TargetMode);
      _mode = modeButton;
      HudLayout.Register("mode", modeButton, false);
      // This subscription keeps the instance reachable from the static event until Dispose removes
      // it.
      PlayerController.TargetPreferenceChanged += ShowMode;

      // The menu column, scrolled when its items do not all fit.
      ScrollView menu = UiKit.Add(root, new ScrollView(ScrollViewMode.Horizontal), "v-touch-menu");
      menu.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
      menu.verticalScrollerVisibility = ScrollerVisibility.Hidden;
      menu.touchScrollBehavior = ScrollView.TouchScrollBehavior.Elastic;
      // The scroll step is set to the stick radius.
      menu.mouseWheelScrollSize = StickRadius; // The wheel, and a drag.

      // The button that folds the rest away again; the rest of the menu starts folded.
      AddButton(menu, Loc.T("Menü"), () => UiKit.Show(_more, !UiKit.IsShown(_more)), "v-touch-btn--menu");
      foreach (var (text, click) in column)
         AddButton(menu, text, click, "v-touch-btn--menu");

      AddButton(menu, "NPC", selectNpc, "v-touch-btn--menu");
      HudLayout.Register("menu", menu, false);

      _more = UiKit.Add(root, new VisualElement(), "v-panel", "v-touch-more");
      foreach (var (text, click) in more)
         AddButton(_more, text, () =>
         {
            UiKit.Show(_more, false);
            click();
         }, "v-touch-btn--more");
      // The panel starts hidden. Only the menu button or a panel action changes that.
      UiKit.Show(_more, false);
   }

   private static Button AddButton(VisualElement parent, string text, Action click, string modifier)
   {
      var created = new Button(click);
      created.text = text;
      var button = UiKit.Add(parent, created, "v-touch-btn", modifier);
      button.pickingMode = PickingMode.Position;
      return button;
   }

   /// <summary>A round button of the reference size whose corner sits where the shared
   /// layout says, measured from the right side of the screen and back up from the bottom.</summary>
   public static void Place(VisualElement element, TouchArc.Button button)
   {
      element.style.position = Position.Absolute;
      element.style.right = button.Right;
      element.style.bottom = button.Bottom;
      element.style.width = button.Size;
      element.style.height = button.Size;

      var radius = button.Size / 2f; // Half the side: a circle.
      element.style.borderTopLeftRadius = radius;
      element.style.borderTopRightRadius = radius;
      element.style.borderBottomLeftRadius = radius;
      element.style.borderBottomRightRadius = radius;
   }

   private void OnStickDown(PointerDownEvent e)
   {
      // Only one finger drives the stick at a time. A second touch on it is ignored while the
      // first is still tracked.
      if (_pointer >= 0) return;
      _pointer = e.pointerId;
      // Capturing the pointer keeps move and up events arriving here after the finger slides off
      // the base. Without it the stick would stay pushed.
      PointerCaptureHelper.CapturePointer(_stick, e.pointerId);
      Track(e.position);
      e.StopPropagation();
   }

   /// <summary>
   /// Turns a finger position into a pushed stick: the knob clamped inside the base and
   /// <see cref="Move"/> scaled to -1..1, y up.
   /// </summary>
   private void Track(Vector2 position)
   {
      // Position on screen is y-down; the movement reads y-up. The reversal happens once, here.
      var offset = position - _stick.worldBound.center;
      // Clamping before the scale keeps Move within length 1. A finger dragged past the rim still
      // gives full speed rather than more. For example, an offset of (140, 0) becomes (70, 0),
      // which reads as (1, 0).
      offset = Vector2.ClampMagnitude(offset, StickRadius);
      _knob.style.translate = new Translate(offset.x, offset.y);

      var move = offset / StickRadius;
      // Any push shorter than 0.15 of the radius, under about 10.5 units, counts as no movement,
      // so a resting thumb does not creep. The sign flip on y turns the screen's y-down into the
      // y-up of Move.
      Move = move.magnitude < 0.15f ? Vector2.zero : new Vector2(move.x, -move.y);
   }

   private void Release()
   {
      // The capture is released only if this element still holds it. Release also runs after
      // capture has already been taken away.
      if (_pointer >= 0 && PointerCaptureHelper.HasPointerCapture(_stick, _pointer))
         PointerCaptureHelper.ReleasePointer(_stick, _pointer);
      _pointer = -1;
      Move = Vector2.zero;
      _knob.style.translate = new Translate(0, 0);
   }

   private void ShowMode() => _mode.text = TargetSelector.PreferenceName(TargetSelector.Preference);

   /// <summary>Clears the shared input state and stops following target-mode changes.</summary>
   public void Dispose()
   {
      Move = Vector2.zero;
      AttackHeld = false;
      PlayerController.TargetPreferenceChanged -= ShowMode;
   }
}
