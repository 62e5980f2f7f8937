/*
 * Plays tones, URL audio and vibration patterns. A single ToneGenerator on the notification stream
 * is kept between calls and rebuilt only when the requested volume changes.
 */
using System;
using Android.Media;
using Android.Util;
using LorreDor.Helpers;
using LorreDor.Model.Enums;

namespace LorreDor.Droid {
    class Sound : ISound {

        private static string TAG = "SOUND";

        private ToneGenerator toneGenerator;
        private int previousVolume;

        public void PlaySound(int volume, SoundType type) {
            try {
                // previousVolume starts at 0, but the null check still forces creation on the
                // first call whatever the volume.
                if (toneGenerator == null || volume != previousVolume) {
                    previousVolume = volume;
                    // The old generator is released before it is replaced, which frees its native
                    // audio resources.
                    toneGenerator?.Release();
                    toneGenerator = new ToneGenerator(Stream.Notification, volume);
                }

                // also default DefaultBeep
                Tone tone = Tone.PropBeep2;

                if (type == SoundType.Beep) {
                    tone = Tone.PropBeep;
                }
                else if (type == SoundType.Notification) {
                    tone = Tone.PropAck;
                }
                else if (type == SoundType.Error) {
                    tone = Tone.PropNack;
                }

                // The tone is started without a duration, so its length is the tone type's own
                // length.
                toneGenerator.StartTone(tone);
            }
            catch (Java.Lang.Exception jle) {
                Log.Debug(TAG, "Exception while playing sound:" + jle);
            }
        }

        public void PlayUrl(string url) {
            // Every call creates a new player, and each player releases itself when playback
            // completes.
            MediaPlayer mPlayer = new MediaPlayer();
            mPlayer.SetDataSource(url);
            // Playback starts once the asynchronous preparation is done; the player is released when it ends.
            mPlayer.Prepared += (sender, e) => { mPlayer.Start(); };
            mPlayer.Completion += (sender, e) => { mPlayer.Release(); };
            mPlayer.PrepareAsync();
        }

        public void Vibrate(int duration, int pulses) {
            // vibration duration defined in 0.5s
            try {
                for (int i = 0; i < pulses; i++) {
                    // Xamarin.Essentials takes the duration in milliseconds.
                    Xamarin.Essentials.Vibration.Vibrate(duration);
                    if (pulses > 1) {
                        // Blocks the calling thread; e.g. duration 500 and 3 pulses gives three
                        // vibrations and about 2100 ms of sleep, including after the last one.
                        Java.Lang.Thread.Sleep(duration + 200);
                    }
                }
            }
            catch (Xamarin.Essentials.FeatureNotSupportedException fnse) {
                Log.Error(TAG + ".Vibrate", "Vibration is not supported. " + fnse);
            }
            catch (Java.Lang.Exception jle) {
                Log.Error(TAG + ".Vibrate", "Unhandled exception for Vibration. " + jle);
            }
        }
    }
}
