/*
 * Computes fixed positions for the touch controls, each as a center offset from the right and
 * bottom screen edges plus a square size. Slots 0 to 3 sit on an inner arc and slots 4 to 7 on an
 * outer arc around the attack button. The target button is placed with the same arc math, and the
 * page button is placed from slot 4's position.
 */
using UnityEngine;
namespace Valberex.Core
{
    /// <summary>Places the skill slots on arcs around the attack button, as right/bottom UI offsets.</summary>
    public static class TouchArc
    {
        public readonly struct Button
        {
            public readonly float CenterRight, CenterBottom, Size;
            public Button(float centerRight, float centerBottom, float size) { CenterRight = centerRight; CenterBottom = centerBottom; Size = size; }
            /// <summary>
            /// Converts the center to the button's edge offset; for example, the attack button's
            /// center of 90 with size 120 gives 30.
            /// </summary>
            public float Right => CenterRight - Size / 2;
            public float Bottom => CenterBottom - Size / 2;
        }
        public const int SlotCount = 8;
        public const float InnerRadius = 162, OuterRadius = 252;
        public const float InnerSize = 72, OuterSize = 62, MinGap = 8, MaxWidth = 440, MaxHeight = 400;
        public static readonly Button Attack = new Button(90, 90, 120);
        /// <summary>
        /// Angles are in degrees: 180 places a slot directly left of the attack button and 90
        /// directly above it.
        /// </summary>
        static readonly float[] InnerAngles = { 180, 150, 120, 90 };
        static readonly float[] OuterAngles = { 180, 157, 134, 111 };
        public static Button Slot(int index)
        {
            if (index < 0 || index >= SlotCount) throw new System.ArgumentOutOfRangeException(nameof(index));
            // Example: index 4 takes outer angle 180, giving center (342, 90) and size 62.
            return index < InnerAngles.Length ? OnArc(InnerRadius, InnerAngles[index], InnerSize) : OnArc(OuterRadius, OuterAngles[index - InnerAngles.Length], OuterSize);
        }
        public static Button Target => OnArc(OuterRadius, TargetAngle, 58);
        public static Button TargetMode => new Button(25, 262, 40);
        public static Button Page
        {
            get {
                Button last = Slot(InnerAngles.Length);
                // With slot 4 at center-right 342 and size 62, the page center lands at 342 + 31 +
                // 8 + 4 + 23 = 408, further from the right edge at the same height.
                return new Button(last.CenterRight + last.Size / 2 + MinGap + 4 + 23, last.CenterBottom, 46);
            }
        }
        const float TargetAngle = 88f;
        static Button OnArc(float r, float degrees, float size)
        {
            double a = degrees * System.Math.PI / 180;
            // Subtracting the cosine makes angles above 90 move leftward (a larger right offset),
            // and adding the sine moves upward.
            return new Button(Attack.CenterRight - (float)(System.Math.Cos(a) * r), Attack.CenterBottom + (float)(System.Math.Sin(a) * r), size);
        }
    }
}
