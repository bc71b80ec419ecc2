/*
 * Runs a caller's action while holding a monitor on a given object, giving up after a bounded
 * number of timed attempts instead of blocking forever. A shared table, guarded by its own lock,
 * keeps one record per lock object describing the last thread that acquired it, so a caller that
 * times out can report who holds it. Execute calls DoLockAndRun; on timeout it raises the Deadlock
 * event with that record and then either aborts or, when forced, runs the action without the lock.
 * Expired records are purged from the table at most once every 90 seconds.
 */
using System;
using System.Threading;

namespace lorriRo {
    public class Lock {
        /// <summary>
        /// Describes the latest acquisition of one lock object; each acquiring thread overwrites
        /// the fields, so on a timeout they name the current or last holder.
        /// </summary>
        public class LockRecord {
            public object LockObject;
            public string Reason;
            /// <summary>
            /// Refreshes the application clock first, so the elapsed time reflects now rather than
            /// the last cached value.
            /// </summary>
            public Time GetTimeElapsed() {
                Time.UpdateApplicationTime();
                return Time.ApplicationTime - TimeAcquired;
            }

            public override string ToString() {
                var thread = Thread;
                var threadName = thread != null
                    ? Thread.Name : "{NULL}";
                return "Reason: " + Reason +
                    ", Thread: " + ThreadIndex + "=" + threadName +
                    ", " + GetTimeElapsed();
            }

            public Time TimeAcquired;
            public Thread Thread;
            public int ThreadIndex;
            public Time ExpirationTime;
        }

        /// <summary>
        /// Stamped after every attempt in Execute, whether it succeeded or not; the purge step only
        /// runs while this is under a second old.
        /// </summary>
        public static Time TimeOfLastLock;

        static Time timeOfLastExpiration = Time.ApplicationTime + Time.FromSeconds(90);

        /// <summary>
        /// Guards lockRecords and timeOfLastExpiration; it is held only while the table is read or
        /// updated, never while waiting on or running under a caller's lock.
        /// </summary>
        static object writeLock = new object();

        static Action<LockRecord> deadlock;
        public static event Action<LockRecord> Deadlock {
            // Lock-free subscription: builds the combined delegate from a snapshot and swaps it in
            // only if the field still equals that snapshot, retrying when another thread changed
            // it meanwhile.
            add {
                Action<LockRecord> tmp;
                Action<LockRecord> comparand = deadlock;
                do {
                    tmp = comparand;
                    Action<LockRecord> value2 = (Action<LockRecord>)Delegate.Combine(tmp, value);
                    comparand = Interlocked.CompareExchange(ref deadlock, value2, tmp);
                } while (tmp != comparand);
            }

            remove {
                Action<LockRecord> tmp;
                Action<LockRecord> comparand = deadlock;
                do {
                    tmp = comparand;
                    Action<LockRecord> value2 = (Action<LockRecord>)Delegate.Remove(tmp, value);
                    comparand = Interlocked.CompareExchange(ref deadlock, value2, tmp);
                } while (tmp != comparand);
            }
        }

        public static bool Execute(
            object lockObj, string reason, Action method) {
            // Defaults are three tries of 300 ms each, forced to run even on timeout.
            return Execute(lockObj, reason, 300, true, 3, method);
        }

        public static bool Execute(
            object lockObj, string reason, bool forced, Action method) {
            return Execute(lockObj, reason, 300, forced, 3, method);
        }
        /// <summary>
        /// Returns true when the action ran, with or without the lock, and false when it timed out
        /// unforced or when the wrapper itself threw.
        /// </summary>
        public static bool Execute(
            object lockObj, string reason,
            int msecTimeout, bool forced, int numTries,
             Action method) {
            try {
                LockRecord lockRecord;
                bool success = DoLockAndRun(lockObj, reason,  msecTimeout, numTries, method, out lockRecord);
                TimeOfLastLock = Time.ApplicationTime;
                if (success)
                    return true;

                // Notify deadlock handlers, so they can write a deadlock report or whatever.
				Action<LockRecord> deadlockAction = deadlock;
				// The local copy keeps a concurrent unsubscribe from clearing the delegate between
				// the null check and the call.
				if (deadlockAction != null) {
					deadlockAction(lockRecord);
				}

                if (!forced) {
					Log.Error("Aborting deadlocked lock {0} {1}", reason, lockRecord);
                    return false;
                }
                // The action runs here without holding lockObj, so it can overlap with the holder;
                // an exception makes the result false.
                try {
					Log.Error("Force proceeding deadlocked lock {0} {1}", reason, lockRecord);
					method();
                    success = true;
                } catch (Exception ex) {
					Log.Warn("Deadlocked lock then threw an exception {0} {1}", reason, ex);
                }
				return success;
			}
            catch (Exception ex) {
				Log.Error("Lock wrapper {0} caugth exception {1}", reason, ex);
                return false;
            }
        }

        /// <summary>
        /// Returns false only when every try timed out; exceptions from the action are logged and
        /// still return true. lockRecord is always assigned, either the table's entry or a fresh
        /// one.
        /// </summary>
        static bool DoLockAndRun(object lockObj, string reason, int msecTimeout, int numTries, Action method, out LockRecord lockRecord) {
            Monitor.Enter(writeLock);
            try {
                // From time to time, remove dead records to prevent unbounded memory growth
                if (Time.ApplicationTime > timeOfLastExpiration) {
                    timeOfLastExpiration = Time.ApplicationTime + Time.FromSeconds(90);

                    // If no lock has completed within the last second, assume a lock has (at some point) deadlocked
                    if ((Time.ApplicationTime - TimeOfLastLock).Milliseconds < 1000) {
                        long frameTime = Time.ApplicationTime.Milliseconds;
                        var expired = new System.Collections.Generic.List<object>();
                        foreach (var rec in lockRecords.Values) {
                            if (frameTime > rec.ExpirationTime.Milliseconds)
                                expired.Add(rec.LockObject);
                        }
                        // A second pass is needed because a dictionary cannot be changed while its
                        // values are being enumerated.
                        foreach (var exp in expired)
                            lockRecords.Remove(exp);
                    } else {
                        // Checks again after ten seconds instead of ninety.
                        timeOfLastExpiration = Time.ApplicationTime + Time.FromSeconds(10);
                        Log.Warn("OVERDUE ({0})", reason);
                    }
                }

                // Find or create a record for this lock in our tracking table
                LockRecord record;
                if (lockRecords.TryGetValue(lockObj, out record) == false) {
                    record = new LockRecord { Reason = "{new}" };
                    try {
                        // record added to tracking table before we lock
                        lockRecords.Add(lockObj, record);
                    } catch (Exception ex) {
                        Log.ErrorLimited("Detected race condition when creating lock record '{0}': {1}", reason, ex);
                    }
                }
                lockRecord = record;
            }
            finally {
                Monitor.Exit(writeLock);
            }

            // Attempt to acquire the lock, and mark the lock record when acquired
            // Fail after N ms rather than holding indefinitely
            int msThrottle = 40;
            int triesLeft = numTries;
            bool lockAcquired = false;
            try {
                while (triesLeft > 0 && !lockAcquired) {
                    // With the defaults the worst case is 3 × (300 ms wait + 40 ms sleep), about
                    // 1020 ms before giving up, since the sleep follows the last failed try too.
                    lockAcquired = Monitor.TryEnter(lockObj, msecTimeout);
                    triesLeft--;
                    if (!lockAcquired)
                        Thread.Sleep(msThrottle);
                }
                if (!lockAcquired) {
                    Log.Warn("Lock wait timeout: {0} tries at {1}ms each for {2}: {3}", numTries, msecTimeout, reason, lockRecord);
                    return false;
                }

                // Written only after acquisition, so a caller that times out reads the values left
                // by the current holder.
                lockRecord.LockObject = lockObj;
                lockRecord.Reason = reason;
                lockRecord.TimeAcquired = Time.ApplicationTime;
                lockRecord.ExpirationTime = Time.ApplicationTime + Time.FromSeconds(60);
                lockRecord.Thread = Thread.CurrentThread;
                lockRecord.ThreadIndex = Log.GetThreadIndex(lockRecord.Thread);
                method();
            } catch (Exception ex) {
                Log.ErrorLimited("Lock execution failed {0}: {1}: {2}", reason, lockRecord, ex);
            } finally {
                // Releases only what was acquired; Monitor.Exit on a monitor the thread does not
                // hold throws SynchronizationLockException.
                if (lockAcquired)
                    Monitor.Exit(lockObj);
            }
            return true;
        }

        static System.Collections.Generic.Dictionary<object, LockRecord> lockRecords = 
            new System.Collections.Generic.Dictionary<object, LockRecord>();
    }
}
