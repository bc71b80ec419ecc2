/*
 * Plays spoken alert sequences, such as terrain warnings, built once in the static constructor
 * from clip durations and per-alert repeat intervals. PlaySound adds a sequence to SoundQueue, and
 * the caller must keep calling Update so that UpdateSoundQueue can advance the clip in progress
 * and start the next one. Only the head of the queue plays. alertTimes stops an alert from
 * repeating within its interval, and alertsSoundQueue marks queued alerts that ResetSound has made
 * stale.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

using System.Collections.Generic;
using System.Threading;
using lorriRo.Application;
using lorriRo.Data;

namespace lorriRo.Alerting
{
    public class AlertSounds
    {
        public static readonly AlertSounds Instance = new AlertSounds();

        public readonly object Lock = new object();

        /// <summary>
        /// Each clip must be registered before any sequence that uses it, because the sequence
        /// overload looks clips up in soundData. The field initializer of soundData runs before
        /// this body, but sounds is created here.
        /// </summary>
        static AlertSounds()
        {
            AddSound(AudioID.CautionTerrain, 1200);
            AddSound(AudioID.Terrain, 600);
            AddSound(AudioID.SinkRate, 1200);
            AddSound(AudioID.PullUp, 800);
            AddSound(AudioID.DontSink, 1200);
            AddSound(AudioID.TooLow, 1000);
            AddSound(AudioID.FiveHundred, 1400);
            AddSound(AudioID.NewAlert, 1000);
            AddSound(AudioID.NewAlertInfo, 1000);

            // Each entry gives the minimum repeat interval in seconds and then the clips in
            // playing order, so the Duration of WarningSinkRate is 600 + 600 + 1200 = 2400 ms.
            sounds = new Dictionary<int, SoundSequence>(12);
            AddSound(SoundID.CautionTerrain, 60, AudioID.CautionTerrain);
            AddSound(SoundID.TerrainTerrain, 10, AudioID.Terrain, AudioID.Terrain);
            AddSound(SoundID.CautionSinkRate, 10, AudioID.CautionTerrain, AudioID.SinkRate);
            AddSound(SoundID.WarningSinkRate, 7, AudioID.Terrain, AudioID.Terrain, AudioID.SinkRate);
            AddSound(SoundID.CautionPullUp, 7, AudioID.CautionTerrain, AudioID.PullUp);
            AddSound(SoundID.WarningPullUp, 7, AudioID.Terrain, AudioID.Terrain, AudioID.PullUp);
            AddSound(SoundID.CriticalPullUp, 5, AudioID.Terrain, AudioID.Terrain, AudioID.PullUp, AudioID.PullUp);
            AddSound(SoundID.TakeoffDontSink, 10, AudioID.DontSink, AudioID.DontSink);
            AddSound(SoundID.TakeOffTooLow, 10, AudioID.TooLow, AudioID.TooLow);
            AddSound(SoundID.LandingTooLow, 10, AudioID.TooLow, AudioID.TooLow);
            AddSound(SoundID.FiveHundred, 15, AudioID.FiveHundred);
            AddSound(SoundID.NewAlert, 2, AudioID.NewAlert);
            AddSound(SoundID.NewAlertInfo, 2, AudioID.NewAlertInfo);
        }

        /// <summary>
        /// Sized as NewAlertInfo + 1 = 14 slots so that every SoundID value can index it directly;
        /// a zero entry means the alert has not played since start or since its last reset.
        /// </summary>
        private Time[] alertTimes = new Time[(int)SoundID.NewAlertInfo + 1];
        public readonly Queue<SoundSequence> SoundQueue = new Queue<SoundSequence>();

        public SoundSequence CurrentSound;

        public bool IsSoundPlaying()
        {
            return SoundQueue.Count > 0;
        }

        public bool Update()
        {
            return UpdateSoundQueue();
        }

        public static event Action<SoundID> SoundCompleted;

        /// <summary>
        /// The file name is baseDir followed by the enum name and ".mp3", so the AudioID names must
        /// match the files on disk.
        /// </summary>
        private static void AddSound(AlertSounds.AudioID id, int durationMs)
        {
            Sound s = new Sound(baseDir + id + ".mp3", durationMs);
            soundData.Add((int)id, s);
        }

        /// <summary>
        /// Throws KeyNotFoundException if a clip was not registered first, and throws
        /// ArgumentException if the same SoundID is added twice.
        /// </summary>
        private static void AddSound(AlertSounds.SoundID id, int repeatIntervalSec, params AlertSounds.AudioID[] audioIDs)
        {
            Sound[] sound = new Sound[audioIDs.Length];
            for (int i = 0; i < audioIDs.Length; i++)
            {
                Sound s = soundData[(int)audioIDs[i]];
                sound[i] = s;
            }

            SoundSequence seq = new SoundSequence(id, repeatIntervalSec, sound);
            sounds.Add((int)id, seq);
        }

        public enum SoundID
        {
            None = 0,
            CautionTerrain = 1,
            TerrainTerrain = 2,
            CautionSinkRate = 3,
            WarningSinkRate = 4,
            CautionPullUp = 5,
            WarningPullUp = 6,
            CriticalPullUp = 7,
            TakeoffDontSink = 8,
            TakeOffTooLow = 9,
            LandingTooLow = 10,
            FiveHundred = 11,
            NewAlert = 12,
            NewAlertInfo = 13,
        }

        public enum AudioID
        {
            None = 0,
            CautionTerrain = 1,
            Terrain = 2,
            SinkRate = 3,
            PullUp = 4,
            PullUpPullUp = 5,
            DontSink = 6,
            TooLow = 7,
            FiveHundred = 8,
            NewAlert = 9,
            NewAlertInfo = 10,
        }

        private static readonly Dictionary<int, Sound> soundData = new Dictionary<int, Sound>(7);

        private static Dictionary<int, SoundSequence> sounds;

        // Sound itself looks its file up in Constants.SoundsDir.
        private static readonly string baseDir = "";

        private List<SoundID> alertsSoundQueue = new List<SoundID>();

        private int debugSoundCount;

        /// <summary>
        /// Zeroing the last play time lets the alert play again without waiting out its interval.
        /// If a copy is already queued, its ID is marked so that UpdateSoundQueue drops that copy
        /// when it reaches the head, and it does not play.
        /// </summary>
        public void ResetSound(SoundID id)
        {
            // The two notification tones have no repeat timing to reset.
            if (id == SoundID.NewAlert || id == SoundID.NewAlertInfo) return;

            alertTimes[(int)id] = Time.Zero;
            if (SoundQueue.Count > 0)
                foreach (var item in SoundQueue)
                {
                    if (item.ID == id) if (!alertsSoundQueue.Contains(id)) alertsSoundQueue.Add(id);
                }
        }

        public bool PlaySound(SoundID id)
        {
            // While alerts are inhibited, only IDs below FiveHundred (1 to 10) are blocked, so the
            // callout and notification tones still play.
            if (id == SoundID.None ||
                BurninTester.ExecutingBurninTest ||
                (TerrainAlert.Updater.Instance.AlertInstance.IsInhibited && (int)id < (int)SoundID.FiveHundred))
            {
                return false;
            }

            // An alert is queued at most once, and a second request while one is queued returns
            // false.
            foreach (SoundSequence s in SoundQueue)
            {
                if (s.ID == id) return false;
            }

            SoundSequence seq = sounds[(int)id];
            SoundQueue.Enqueue(seq);

            // A fresh request replaces an expiry mark left by ResetSound, so the new copy will
            // play.
            if (alertsSoundQueue.Contains(id))
            {
                alertsSoundQueue.Remove(id);
            }

            return UpdateSoundQueue();
        }

        private bool UpdateSoundQueue()
        {
            if (SoundQueue.Count == 0) { return false; }
            else { return UpdateSoundQueue(SoundQueue.Count - 1); }
        }
        /// <summary>
        /// Returns true while a sequence is still playing or has just started. It returns false
        /// when the queue is empty or every entry was dropped or postponed on this pass.
        /// </summary>
        private bool UpdateSoundQueue(int maxReplayCount)
        {
            bool updated = true;
            lorriRo.Lock.Execute(Lock, "alert_sounds", delegate ()
            {
                // CurrentSound is always the head of SoundQueue here, so a non-null CurrentSound
                // that is no longer playing is dequeued. That includes one that never started,
                // such as a stale entry passed down by a recursive call.
                if (CurrentSound != null)
                {
                    if (CurrentSound.IsPlaying)
                    {
                        if (CurrentSound.Update())
                        {
                            updated = true;
                            return;
                        }

                        // Notify all subscribers that the sound has completed
                        if (SoundCompleted != null) SoundCompleted(CurrentSound.ID);
                    }

                    // Remove the sound that has completed from the sound queue
                    SoundQueue.Dequeue();
                }

                // The replay budget has run out, so nothing starts on this call.
                if (maxReplayCount < 0)
                {
                    CurrentSound = null;
                    updated = false;
                    return;
                }

                // check to see if there is any sound queued
                if (SoundQueue.Count == 0)
                {
                    // With nothing queued, any leftover expiry marks no longer apply.
                    alertsSoundQueue.Clear();
                    CurrentSound = null;
                    updated = false;
                    return;
                }

                // an alert that is in the queue waiting to play has expired
                // remove it from the queue
                CurrentSound = SoundQueue.Peek();
                // The entry is left as CurrentSound without being dequeued, so the recursive
                // call's first block sees that it is not playing and removes it.
                if (alertsSoundQueue.Contains(CurrentSound.ID))
                {
                    alertsSoundQueue.Remove(CurrentSound.ID);
                    updated = UpdateSoundQueue(maxReplayCount - 1);
                    return;
                }

                // check to see if the sound interval has expired since last playback
                if (CurrentSound.MinRepeatInterval.Milliseconds > 0)
                {
                    Time lastPlayTime = alertTimes[(int)CurrentSound.ID];
                    // A zero time, at start or after ResetSound, skips the interval check.
                    if (lastPlayTime.Milliseconds > 0)
                    {
                        // only play the sound if the interval since last playback has expired
                        Time dt = (Time.ApplicationTime - lastPlayTime);
                        Time intervalRemaining = CurrentSound.MinRepeatInterval - dt;
                        // For example, with a 10 s interval, an alert last played 7 s ago has 3000
                        // ms left and is dropped. One last played 9 s ago has 1000 ms left and is
                        // postponed.
                        if (intervalRemaining.Milliseconds >= 2000)
                        {   // too early to play this sound again, so remove it from the queue
                            SoundQueue.Dequeue();
                            CurrentSound = null;
                            updated = UpdateSoundQueue(maxReplayCount - 1);
                            return;
                        }
                        else if (intervalRemaining.Milliseconds > 0)
                        {   // update the queue when the sound is ready to play
                            // With budget left, the entry moves to the back so that others can
                            // play first. At zero budget it stays at the head, and because
                            // CurrentSound is null it is not dequeued later.
                            if (maxReplayCount > 0)
                            {
                                SoundQueue.Dequeue();
                                SoundQueue.Enqueue(CurrentSound);
                            }
                            CurrentSound = null;
                            updated = UpdateSoundQueue(maxReplayCount - 1);
                            return;
                        }
                    }
                }

                // Logging stops after the first 40 plays to keep the log short.
                if (debugSoundCount++ < 40) Log.Info("Playing alert sound {0}", CurrentSound.ID);
                CurrentSound.Play();
                // The start time of playback, not its end, is what the repeat interval is measured
                // from.
                alertTimes[(int)CurrentSound.ID] = Time.ApplicationTime;
            });

            return updated;
        }

        /// <summary>
        /// Plays its clips one after another, and sequenceIndex is -1 whenever nothing is playing.
        /// </summary>
        public class SoundSequence
        {
            public readonly SoundID ID;
            public readonly Sound[] Sequence;
            public readonly Time Duration;
            /// <summary>
            /// Derived from whole seconds in the constructor; zero or less turns off the repeat
            /// check in UpdateSoundQueue.
            /// </summary>
            public Time MinRepeatInterval;

            private int sequenceIndex = -1;
            private Sound currentSound;

            public bool IsPlaying { get { return currentSound != null; } }

            public SoundSequence(SoundID id, int minRepeatIntervalSeconds, Sound[] sequence)
            {
                this.ID = id;
                this.MinRepeatInterval = Time.FromSeconds(minRepeatIntervalSeconds);
                this.Sequence = sequence;

                int durationMs = 0;
                for (int i = 0; i < sequence.Length; i++)
                {
                    Sound s = sequence[i];
                    durationMs += s.DurationMsec;
                }
                this.Duration = Time.FromMilliseconds(durationMs);
            }

            public override string ToString()
            {
                return "[SoundSequence " + ID + " Duration=" + Duration + " Seq.Length=" + Sequence.Length + "]";
            }

            public bool Play()
            {
                sequenceIndex = 0;
                return PlayNextSound();
            }

            /// <summary>
            /// Must be called repeatedly. It returns true while a clip is still sounding and moves
            /// to the next clip once the current one stops. It returns false after the last clip or
            /// when the sequence was never started.
            /// </summary>
            public bool Update()
            {
                if (currentSound == null) return false;

                if (!currentSound.IsPlaying) sequenceIndex++;
                else return true;

                return PlayNextSound();
            }

            /// <summary>
            /// An index past the end, or a negative index, resets the sequence to idle so that
            /// IsPlaying becomes false.
            /// </summary>
            private bool PlayNextSound()
            {
                if (sequenceIndex >= Sequence.Length)
                {
                    sequenceIndex = -1;
                    currentSound = null;
                    return false;
                }

                if (sequenceIndex >= 0)
                {
                    currentSound = Sequence[sequenceIndex];
                    currentSound.Play();
                    return true;
                }

                sequenceIndex = -1;
                currentSound = null;
                return false;
            }
        }
    }
}
