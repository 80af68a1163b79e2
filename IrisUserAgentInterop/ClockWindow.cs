/*
 * Keeps process-wide clock-window state in static fields, each with its own ReaderWriterLockSlim,
 * so any thread can read or replace one value without blocking the others. Every getter takes a
 * read lock and returns the current value, and every setter takes the write lock and replaces it.
 * The finally blocks release the lock even if something throws. Because each field has a separate
 * lock, reading two fields in a row is not one atomic snapshot. Reset clears the booking info, the
 * pending action and the postponed end time in three separate lock sections, and leaves status,
 * visibility and the config flag as they are.
 */
using System;
using System.Threading;
using IrisUserAgentInterop.Entities;

namespace IrisUserAgentInterop
{
    public class ClockWindow
    {
        /// <summary>
        /// One lock per field means a writer of one value never waits on readers of another, but no
        /// two values change together.
        /// </summary>
        private static ReaderWriterLockSlim _lockClockInfo = new ReaderWriterLockSlim();
        private static ClockInfo _clockInfo = null;

        private static ReaderWriterLockSlim _lockClockWindowAction = new ReaderWriterLockSlim();
        /// <summary>
        /// Null means no action has been set, and it is the state Reset returns to.
        /// </summary>
        private static ClockWindowActions? _clockWindowAction = null;

        private static ReaderWriterLockSlim _lockPostponedEndTime = new ReaderWriterLockSlim();
        private static DateTime? _postponedEndTime;

        private static ReaderWriterLockSlim _lockClockWindowStatus = new ReaderWriterLockSlim();
        /// <summary>
        /// Starts as IsOffline until some caller sets the status, and Reset does not change it.
        /// </summary>
        private static ClockWindowStatus _clockWindowStatus = ClockWindowStatus.IsOffline;

        private static ReaderWriterLockSlim _lockClockVisibilityStatus = new ReaderWriterLockSlim();
        /// <summary>
        /// Starts as IsUninitialized, and Reset does not touch it, so it keeps the last value set.
        /// </summary>
        private static ClockVisibilityStatus _clockVisibilityStatus = ClockVisibilityStatus.IsUninitialized;

        private static ReaderWriterLockSlim _lockConfigAgentShowClock = new ReaderWriterLockSlim();
        private static bool _configAgentShowClock = false;

        public enum ClockWindowStatus
        {
            IsOffline = -2,
            IsError = -1,
            IsDisposed = 0,
            IsOnline = 1,
        }

        public enum ClockWindowActions
        {
            EndSession = 0,
            StartAuthentication = 1,
        }

        public enum ClockVisibilityStatus
        {
            IsUninitialized = 0,
            IsVisible = 1, 
            IsHidden = 2,
        }

        /// <summary>
        /// Returns the stored reference itself, so every caller shares one ClockInfo object. The
        /// lock only guards swapping that reference, not changes to its properties.
        /// </summary>
        public static ClockInfo ReadClockInfo()
        {
            _lockClockInfo.EnterReadLock();
            try
            {
                return _clockInfo;
            }
            finally
            {
                _lockClockInfo.ExitReadLock();
            }
        }

        public static void WriteClockInfo(ClockInfo clockInfo)
        {
            _lockClockInfo.EnterWriteLock();
            try
            {
                _clockInfo = clockInfo;
            }
            finally
            {
                _lockClockInfo.ExitWriteLock();
            }
        }

        public static ClockWindowActions? GetAction()
        {
            _lockClockWindowAction.EnterReadLock();
            try
            {
                return _clockWindowAction;
            }
            finally
            {
                _lockClockWindowAction.ExitReadLock();
            }
        }

        /// <summary>
        /// Passing null clears any pending action.
        /// </summary>
        public static void SetAction(ClockWindowActions? action)
        {
            _lockClockWindowAction.EnterWriteLock();
            try
            {
                _clockWindowAction = action;
            }
            finally
            {
                _lockClockWindowAction.ExitWriteLock();
            }
        }

        public static DateTime? GetPostponedEndTime()
        {
            _lockPostponedEndTime.EnterReadLock();
            try
            {
                return _postponedEndTime;
            }
            finally
            {
                _lockPostponedEndTime.ExitReadLock();
            }
        }

        public static void SetPostponedEndTime(DateTime? endTime)
        {
            _lockPostponedEndTime.EnterWriteLock();
            try
            {
                _postponedEndTime = endTime;
            }
            finally
            {
                _lockPostponedEndTime.ExitWriteLock();
            }
        }

        public static ClockWindowStatus GetStatus()
        {
            _lockClockWindowStatus.EnterReadLock();
            try
            {
                return _clockWindowStatus;
            }
            finally
            {
                _lockClockWindowStatus.ExitReadLock();
            }
        }

        public static void SetStatus(ClockWindowStatus status)
        {
            _lockClockWindowStatus.EnterWriteLock();
            try
            {
                _clockWindowStatus = status;
            }
            finally
            {
                _lockClockWindowStatus.ExitWriteLock();
            }
        }

        public static ClockVisibilityStatus GetVisibilityStatus()
        {
            _lockClockVisibilityStatus.EnterReadLock();
            try
            {
                return _clockVisibilityStatus;
            }
            finally
            {
                _lockClockVisibilityStatus.ExitReadLock();
            }
        }

        public static void SetVisibilityStatus(ClockVisibilityStatus status)
        {
            _lockClockVisibilityStatus.EnterWriteLock();
            try
            {
                _clockVisibilityStatus = status;
            }
            finally
            {
                _lockClockVisibilityStatus.ExitWriteLock();
            }
        }

        public static bool GetConfigAgentShowClock()
        {
            _lockConfigAgentShowClock.EnterReadLock();
            try
            {
                return _configAgentShowClock;
            }
            finally
            {
                _lockConfigAgentShowClock.ExitReadLock();
            }
        }

        public static void SetConfigAgentShowClock(bool configAgentShowClock)
        {
            _lockConfigAgentShowClock.EnterWriteLock();
            try
            {
                _configAgentShowClock = configAgentShowClock;
            }
            finally
            {
                _lockConfigAgentShowClock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Each call below takes and releases its own write lock, so another thread can see a
        /// partly reset state between them.
        /// </summary>
        public static void Reset()
        {
            WriteClockInfo(null);
            SetAction(null);
            SetPostponedEndTime(null);
        }
    }
}
