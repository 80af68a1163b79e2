/*
 * Wraps an action in a one-shot timer: when the interval elapses, the timer is stopped and
 * dropped, the action runs, and ActionComplete is raised so the owner can forget it.
 */
using System;
using System.Timers;

namespace IrisUserAgent
{
    class ScheduledAction
    {
        internal readonly Action Action;
        internal Timer Timer;
        internal EventHandler ActionComplete;

        public ScheduledAction(Action action, int timeoutMs)
        {
            this.Action = action;
            // The timer rejects an interval that is not positive, and it is not started here; the
            // owner calls Timer.Start.
            this.Timer = new Timer { Interval = timeoutMs };
            this.Timer.Elapsed += TimerElapsed;
        }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed fires on a thread-pool thread, and stopping first keeps the auto-resetting
            // timer from firing again.
            this.Timer.Stop();
            this.Timer.Elapsed -= TimerElapsed;
            this.Timer = null;

            // invoke the timed action and notify
            this.Action();
            this.ActionComplete(this, EventArgs.Empty);
        }
    }
}
