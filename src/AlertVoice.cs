/*
 * Speaks alert texts one at a time through a Portuguese Windows voice, which is found lazily and
 * kept in a single synthesizer. Enqueue filters texts and buffers them, and a Windows Forms timer
 * drives Advance. On each tick Advance moves the one active utterance from synthesis to playback
 * to release, then starts the next queued text. The timer stops itself when nothing is active or
 * waiting. Status and Configure report and switch the enabled state, and turning it off clears
 * everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.SpeechSynthesis;
using Timer = System.Windows.Forms.Timer;

namespace RalleVan.Live
{
    // Uses the Portuguese voices installed in Windows through the in-process
    // WinRT speech runtime.
    internal sealed class AlertVoice : IDisposable
    {
        /// <summary>
        /// One alert in flight. Synthesis is held until the operation leaves the Started state,
        /// then replaced by the audio stream, media source and player; Deadline caps how long the
        /// alert may stay active.
        /// </summary>
        private sealed class Utterance
        {
            public IAsyncOperation<SpeechSynthesisStream> Synthesis;
            public SpeechSynthesisStream Audio;
            public MediaSource Source;
            public MediaPlayer Player;
            /// <summary>
            /// Kept as an int so the player event handlers can set it with Interlocked and the
            /// timer tick can read it with Volatile. It is the only field those handlers touch.
            /// </summary>
            public int Finished;
            public DateTime Deadline;
        }

        /// <summary>
        /// Example: a text spoken at t=0 is ignored if queued again at t=10s, but at t=15s its
        /// entry is purged and it is spoken again.
        /// </summary>
        private static readonly TimeSpan RepeatDelay = TimeSpan.FromSeconds(15);
        private const int MaximumWaiting = 4;
        private const int MaximumCharacters = 360;

        private readonly Timer timer;
        private readonly Queue<string> waiting = new Queue<string>();
        private readonly Dictionary<string, DateTime> recent = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private SpeechSynthesizer synthesizer;
        private Utterance active;
        private string locale = "";
        private bool checkedVoices, enabled, disposed;

        internal AlertVoice()
        {
            // Advance runs on every 125 ms tick and checks the async state each time instead of
            // awaiting it.
            timer = new Timer { Interval = 125 };
            timer.Tick += Advance;
        }

        internal Dictionary<string, object> Status()
        {
            // The voice lookup runs at most once here, even if it failed; only Configure(true)
            // retries it.
            if (!checkedVoices && !disposed) FindVoice();
            bool available = synthesizer != null;
            string message = !available
                ? "Instale uma voz em português nas configurações de Fala do Windows e tente novamente."
                : enabled
                    ? "Os novos alertas serão narrados em português."
                    : "Ative para ouvir os novos alertas em português.";
            return Payload.Obj("available", available, "enabled", enabled, "locale", locale, "message", message);
        }

        internal Dictionary<string, object> Configure(bool requested)
        {
            if (requested && synthesizer == null && !disposed) FindVoice();
            // Enabling only succeeds when a voice was found and the object is not disposed.
            // Otherwise the request is reported back as disabled.
            enabled = requested && synthesizer != null && !disposed;
            if (!enabled) Stop();
            return Status();
        }

        internal void Enqueue(string text, bool test = false)
        {
            // Calls made while disabled are dropped outright, not queued for later.
            if (!enabled || string.IsNullOrWhiteSpace(text)) return;
            text = text.Trim();
            // Example: a 400-character alert keeps its first 360 characters, minus any trailing
            // whitespace.
            if (text.Length > MaximumCharacters)
                text = text.Substring(0, MaximumCharacters).TrimEnd();
            // Test phrases skip the repeat filter, so they neither get blocked nor block a later
            // identical alert.
            if (!test)
            {
                DateTime now = DateTime.UtcNow;
                foreach (string key in recent.Where(entry => now - entry.Value >= RepeatDelay)
                    .Select(entry => entry.Key).ToArray()) recent.Remove(key);
                if (recent.ContainsKey(text)) return;
                // Caps the filter at 32 texts by forgetting all of them at once, so earlier texts
                // can repeat sooner.
                if (recent.Count >= 32) recent.Clear();
                recent.Add(text, now);
            }
            // With four texts already waiting, the oldest is discarded so the newest alerts win.
            if (waiting.Count == MaximumWaiting)
                waiting.Dequeue();
            waiting.Enqueue(text);
            timer.Start();
        }

        /// <summary>
        /// Prefers a voice tagged exactly pt-BR, then accepts "pt" or any "pt-" locale. Any failure
        /// leaves synthesizer null and locale empty.
        /// </summary>
        private void FindVoice()
        {
            checkedVoices = true;
            try
            {
                IReadOnlyList<VoiceInformation> voices = SpeechSynthesizer.AllVoices;
                VoiceInformation brazil = voices.FirstOrDefault(current =>
                    string.Equals(current.Language, "pt-BR", StringComparison.OrdinalIgnoreCase));
                VoiceInformation voice = brazil ?? voices.FirstOrDefault(current =>
                    string.Equals(current.Language, "pt", StringComparison.OrdinalIgnoreCase) ||
                    current.Language.StartsWith("pt-", StringComparison.OrdinalIgnoreCase));
                if (voice == null) return;
                SpeechSynthesizer created = new SpeechSynthesizer();
                // If assigning the voice throws, the new synthesizer is disposed before the outer
                // catch swallows the error.
                try { created.Voice = voice; }
                catch { created.Dispose(); throw; }
                synthesizer = created;
                locale = voice.Language;
            }
            catch { }
        }

        private void Advance(object sender, EventArgs args)
        {
            if (!enabled) { Stop(); return; }
            // Any failure while synthesizing or starting playback drops the current alert and lets
            // the queue continue. A text already dequeued is lost.
            try
            {
                if (active != null)
                {
                    // Finished is set by the end or failure events. The deadline covers a player
                    // that raises neither, and a synthesis that never completes.
                    if (DateTime.UtcNow >= active.Deadline || Volatile.Read(ref active.Finished) != 0)
                        ReleaseActive();
                    else if (active.Synthesis != null &&
                        active.Synthesis.Status != AsyncStatus.Started)
                        BeginPlayback(active);
                }
                // A new alert starts only once the previous one is fully released, so at most one
                // plays at a time. It gets 8 seconds to finish synthesis.
                if (active == null && waiting.Count != 0)
                {
                    active = new Utterance { Deadline = DateTime.UtcNow.AddSeconds(8) };
                    active.Synthesis = synthesizer.SynthesizeTextToStreamAsync(waiting.Dequeue());
                }
            }
            catch { ReleaseActive(); }
            // The timer is restarted by the next Enqueue.
            if (active == null && waiting.Count == 0) timer.Stop();
        }

        private void BeginPlayback(Utterance item)
        {
            // A synthesis that ended in error or cancellation is released here without playing.
            if (item.Synthesis.Status != AsyncStatus.Completed) { ReleaseActive(); return; }
            item.Audio = item.Synthesis.GetResults();
            item.Synthesis.Close();
            item.Synthesis = null;
            // Playback gets a fresh 45-second window, replacing the 8 seconds allowed for
            // synthesis.
            item.Deadline = DateTime.UtcNow.AddSeconds(45);
            item.Source = MediaSource.CreateFromStream(item.Audio, item.Audio.ContentType);
            item.Player = new MediaPlayer { AutoPlay = false };
            item.Player.MediaEnded += (sender, args) => Interlocked.Exchange(ref item.Finished, 1);
            item.Player.MediaFailed += (sender, args) => Interlocked.Exchange(ref item.Finished, 1);
            item.Player.Source = item.Source;
            item.Player.Play();
        }

        /// <summary>
        /// Clears the field before disposing, so the next tick can start a new alert even if a
        /// Dispose call throws. Each resource is disposed separately so one failure does not skip
        /// the rest.
        /// </summary>
        private void ReleaseActive()
        {
            Utterance item = active;
            active = null;
            if (item == null) return;
            if (item.Synthesis != null)
            {
                try { item.Synthesis.Cancel(); } catch { }
                try { item.Synthesis.Close(); } catch { }
            }
            try { if (item.Player != null) item.Player.Dispose(); } catch { }
            try { if (item.Source != null) item.Source.Dispose(); } catch { }
            try { if (item.Audio != null) item.Audio.Dispose(); } catch { }
        }

        /// <summary>
        /// Clearing recent means that after disable and re-enable, earlier alerts may be spoken
        /// again at once.
        /// </summary>
        private void Stop()
        {
            timer.Stop();
            waiting.Clear();
            recent.Clear();
            ReleaseActive();
        }

        public void Dispose()
        {
            // A second call returns at once. After disposal, Configure can no longer enable
            // speech.
            if (disposed) return;
            disposed = true;
            enabled = false;
            Stop();
            timer.Dispose();
            try { if (synthesizer != null) synthesizer.Dispose(); } catch { }
            synthesizer = null;
            locale = "";
        }
    }
}
