/*
 * Captures a TaskScheduler bound to the synchronization context of whichever thread first calls
 * Initialize or Current, then returns that same scheduler so tasks can be queued back to that
 * thread.
 */
using System.Threading.Tasks;

namespace IrisUserAgent
{
    public static class MyTaskScheduler
    {
        private static TaskScheduler _taskScheduler;

        public static void Initialize()
        {
            if (_taskScheduler == null)
            {
                // Throws if the calling thread has no synchronization context, so the first access
                // belongs on a thread that has one, such as a UI thread.
                _taskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            }
        }

        public static TaskScheduler Current
        {
            get
            {
                if (_taskScheduler == null)
                {
                    Initialize();
                }
                return _taskScheduler;
            }
        }
    }
}
