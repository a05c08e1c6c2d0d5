/*
 * Keeps the last lock payload and one pending one-shot check. ScheduleVerify replaces any pending
 * check with one that fires after VerifyDelayMs on a thread-pool thread. It reloads LockStateStore
 * and, only if Desired is still "locked" and isBlocked returns false, passes reLock to
 * UiSync.BeginOnUi. Cancel drops a pending check. Gate guards the timer and the payload fields, so
 * RememberLockPayload and GetLastPayload see a consistent set.
 */
using System;
using System.Threading;

namespace PCController
{
    /// <summary>
    /// When server says locked but this PC is not blocked, delay and re-apply lock.
    /// </summary>
    public static class LockVerifyHelper
    {
        /// <summary>
        /// One minute, in milliseconds.
        /// </summary>
        public const int VerifyDelayMs = 60000;

        private static readonly object Gate = new object();
        private static Timer _timer;
        private static string _tableName;
        private static string _qrCodeBase64;
        private static string _lockTitle;
        private static string _lockMessage;
        private static string _qrHint;
        private static string _lockKind;

        public static void RememberLockPayload(
            string tableName,
            string qrCodeBase64,
            string lockTitle,
            string lockMessage,
            string qrHint,
            string lockKind = null)
        {
            lock (Gate)
            {
                _tableName = tableName;
                _qrCodeBase64 = qrCodeBase64;
                _lockTitle = lockTitle;
                _lockMessage = lockMessage;
                _qrHint = qrHint;
                _lockKind = lockKind;
            }
        }

        public static void ScheduleVerify(Func<bool> isBlocked, Action reLock)
        {
            lock (Gate)
            {
                // Disposing the old timer stops a pending check from firing, but a callback
                // already running still completes.
                _timer?.Dispose();
                // Due once after VerifyDelayMs with an infinite period, so each schedule fires at
                // most once.
                _timer = new Timer(_ =>
                {
                    try
                    {
                        // Read fresh from disk, so an unlock recorded after scheduling skips the
                        // re-lock.
                        var state = LockStateStore.Load();
                        if (!string.Equals(state.Desired, "locked", StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.LogInfo("LockVerify", "Skip verify — desired not locked");
                            return;
                        }

                        if (isBlocked())
                        {
                            Logger.LogInfo("LockVerify", "OK — already blocked");
                            return;
                        }

                        Logger.LogWarning("LockVerify", "Desired locked but not blocked — re-applying lock");
                        UiSync.BeginOnUi(() =>
                        {
                            try { reLock(); }
                            catch (Exception ex) { Logger.LogError("LockVerify", "Re-lock failed", ex); }
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("LockVerify", "Verify tick error", ex.Message);
                    }
                }, null, VerifyDelayMs, Timeout.Infinite);
            }
        }

        public static void Cancel()
        {
            lock (Gate)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// Every output is null if RememberLockPayload has not been called yet.
        /// </summary>
        public static void GetLastPayload(
            out string tableName,
            out string qrCodeBase64,
            out string lockTitle,
            out string lockMessage,
            out string qrHint,
            out string lockKind)
        {
            lock (Gate)
            {
                tableName = _tableName;
                qrCodeBase64 = _qrCodeBase64;
                lockTitle = _lockTitle;
                lockMessage = _lockMessage;
                qrHint = _qrHint;
                lockKind = _lockKind;
            }
        }

        /// <summary>True when the lock kind is a pause lock.</summary>
        public static bool IsPauseLockKind(string lockKind)
            => string.Equals(lockKind?.Trim(), "pause", StringComparison.OrdinalIgnoreCase);
    }
}
