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
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    /// <summary>
    /// Runs once at the end of the frame it is due in (after Update/LateUpdate), or again every
    /// interval; only while its element is in a panel. Time is the engine loop's Time.time.
    /// </summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private static readonly List<ScheduledItem> Active = new List<ScheduledItem>();

        private readonly Action _action;
        private long _delayMs, _intervalMs;
        private double _due;

        public ScheduledItem(VisualElement element, Action action)
        {
            this.element = element;
            _action = action;
            Resume();
        }

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        private static double Now => Time.time;

        public void Resume()
        {
            if (isActive) return;
            isActive = true;
            _due = Now + _delayMs / 1000.0;
            Active.Add(this);
            EngineLoop.FrameEnded -= RunDue;
            EngineLoop.FrameEnded += RunDue;
        }

        public void Pause()
        {
            isActive = false;
            Active.Remove(this);
        }

        public void ExecuteLater(long delayMs)
        {
            _delayMs = delayMs;
            Pause();
            Resume();
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            _delayMs = delayMs;
            _due = Now + delayMs / 1000.0;
            return this;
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
            if (!isActive || element.panel == null || Now < _due) return;
            _action?.Invoke();
            if (!isActive) return;
            if (_intervalMs > 0) _due = Now + _intervalMs / 1000.0;
            else Pause();
        }
    }
}
