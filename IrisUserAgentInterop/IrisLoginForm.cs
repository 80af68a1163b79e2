/*
 * Keeps one nullable login-form action in a static field behind a ReaderWriterLockSlim. The getter
 * takes a read lock and the setter a write lock, the same pattern ClockWindow uses, so any thread
 * can post or poll the action.
 */
using System.Threading;

namespace IrisUserAgentInterop
{
    public class IrisLoginForm
    {
        private static ReaderWriterLockSlim _lockIrisLoginFormAction = new ReaderWriterLockSlim();
        private static IrisLoginFormActions? _irisLoginFormAction = null;

        public enum IrisLoginFormActions
        {
            UnlockLockScreen = 0,
        }

        public static IrisLoginFormActions? GetAction()
        {
            _lockIrisLoginFormAction.EnterReadLock();
            try
            {
                return _irisLoginFormAction;
            }
            finally
            {
                _lockIrisLoginFormAction.ExitReadLock();
            }
        }

        /// <summary>
        /// Null clears the action, and the value stays until a later call replaces it.
        /// </summary>
        public static void SetAction(IrisLoginFormActions? action)
        {
            _lockIrisLoginFormAction.EnterWriteLock();
            try
            {
                _irisLoginFormAction = action;
            }
            finally
            {
                _lockIrisLoginFormAction.ExitWriteLock();
            }
        }
    }
}
