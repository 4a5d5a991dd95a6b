// Stand-in for the Sanford.Multimedia.Midi library (a modified fork of the C# MIDI Toolkit),
// holding only what this program calls: the timer that paces MIDI playback, here over
// System.Threading.Timer. It lives where its only caller (which imports Sanford.Multimedia.Midi
// alone) finds it.
using System;
using System.ComponentModel;
using System.Threading;

namespace Sanford.Multimedia.Midi
{
    public enum TimerMode
    {
        OneShot,
        Periodic,
    }

    public class HighResTimer : IDisposable
    {
        private readonly System.Threading.Timer timer;

        /// <summary>Milliseconds between Start and Tick, and between ticks in Periodic mode.</summary>
        public int Period { get; set; } = 1;
        /// <summary>Milliseconds; the system timer's own resolution applies.</summary>
        public int Resolution { get; set; } = 1;
        public TimerMode Mode { get; set; } = TimerMode.Periodic;
        /// <summary>When set, Tick is raised through it.</summary>
        public ISynchronizeInvoke SynchronizingObject { get; set; }

        public event EventHandler Tick;

        public HighResTimer(ISynchronizeInvoke synchronizingObject)
        {
            SynchronizingObject = synchronizingObject;
            timer = new System.Threading.Timer(OnTimer);
        }

        public void Start()
        {
            timer.Change(Period, Mode == TimerMode.OneShot ? Timeout.Infinite : Period);
        }

        public void Stop()
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void OnTimer(object state)
        {
            EventHandler tick = Tick;
            if (tick == null)
            {
                return;
            }
            ISynchronizeInvoke so = SynchronizingObject;
            if (so != null && so.InvokeRequired)
            {
                so.BeginInvoke(tick, new object[] { this, EventArgs.Empty });
            }
            else
            {
                tick(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
