using System;
using System.Collections.Concurrent;

namespace IrisUserAgent
{
    class ActionTimer
    {
        /// <summary>
        /// Runs action once after timeoutMs on a timer thread; the pending entry is dropped when it
        /// completes.
        /// </summary>
        public void Execute(Action action, int timeoutMs)
        {
            // create a new timeout action
            var sA = new ScheduledAction(action, timeoutMs);

            //attach to complete event
            sA.ActionComplete += new EventHandler(RemoveTask);

            //add the timeout action to the dictionary
            _scheduledActions.TryAdd(action, sA);

            // start the timer
            sA.Timer.Start();
        }

        // this ensures that once this action has run, we remove from the _scheduledActions
        void RemoveTask(object sender, EventArgs e)
        {
            var sA = (ScheduledAction)sender;

            //detach from event
            sA.ActionComplete -= new EventHandler(RemoveTask);

            //attempt to remove the scheduled action
            ScheduledAction outVal;
            _scheduledActions.TryRemove(sA.Action, out outVal);
        }

        /// <summary>
        /// Keyed by the delegate, so each pending action maps to one ScheduledAction.
        /// </summary>
        private readonly ConcurrentDictionary<Action, ScheduledAction> _scheduledActions = new ConcurrentDictionary<Action, ScheduledAction>();

    }
}
