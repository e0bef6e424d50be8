// Stand-in of the engine's UI toolkit: scheduled element actions, run by the engine loop at the end of each frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        void Pause();
        IVisualElementScheduledItem Every(long intervalMs);
    }

    /// <summary>
    /// Runs once at the end of the frame it is due in (after Update/LateUpdate), or again every
    /// interval; only while its element is in a panel. Time is the engine loop's Time.time.
    /// </summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private static readonly List<ScheduledItem> Active = new List<ScheduledItem>();

        private readonly VisualElement _element;
        private readonly Action _action;
        private long _intervalMs;
        private double _due = Now;
        private bool _active = true;

        public ScheduledItem(VisualElement element, Action action)
        {
            _element = element;
            _action = action;
            Active.Add(this);
            EngineLoop.FrameEnded -= RunDue;
            EngineLoop.FrameEnded += RunDue;
        }

        private static double Now => Time.time;

        public void Pause()
        {
            _active = false;
            Active.Remove(this);
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            _intervalMs = intervalMs;
            return this;
        }

        private static void RunDue()
        {
            foreach (var item in Active.ToArray()) item.RunIfDue();
        }

        private void RunIfDue()
        {
            if (!_active || _element.panel == null || Now < _due) return;
            _action?.Invoke();
            if (!_active) return;
            if (_intervalMs > 0) _due = Now + _intervalMs / 1000.0;
            else Pause();
        }
    }
}
