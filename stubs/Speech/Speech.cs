/*
 * Stand-in for the Windows speech runtime (WinRT SpeechSynthesizer and MediaPlayer), which does not
 * exist outside Windows. It holds only the members AlertVoice calls and hands the work on to
 * Debian's espeak-ng (voices and synthesis to WAV bytes) and aplay (playback through ALSA's default
 * output). Without espeak-ng there are no voices, so AlertVoice reports the voice as unavailable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.SpeechSynthesis;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
        TResult GetResults();
        void Cancel();
        void Close();
    }
}

namespace Windows.Media.SpeechSynthesis
{
    public sealed class VoiceInformation
    {
        internal VoiceInformation(string language, string name) { Language = language; Name = name; }
        public string Language { get; }
        internal string Name { get; }
    }

    public sealed class SpeechSynthesisStream : IDisposable
    {
        internal SpeechSynthesisStream(byte[] audio) { Audio = audio; }
        internal byte[] Audio { get; private set; }
        public string ContentType => "audio/wav";
        public void Dispose() { Audio = null; }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        /// <summary>
        /// Each call asks espeak-ng again, as the real list follows the installed voices. Its
        /// "pt-br" becomes the BCP 47 form "pt-BR" that Windows reports.
        /// </summary>
        public static IReadOnlyList<VoiceInformation> AllVoices
        {
            get
            {
                var voices = new List<VoiceInformation>();
                string listing;
                try { listing = Tool.Run("espeak-ng", "--voices", null).Output; }
                catch (Exception) { return voices; }
                // Columns: Pty Language Age/Gender VoiceName File Other Languages.
                foreach (string line in listing.Split('\n').Skip(1))
                {
                    string[] columns = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (columns.Length < 4) continue;
                    string[] parts = columns[1].Split('-');
                    if (parts.Length > 1 && parts[1].Length == 2) parts[1] = parts[1].ToUpperInvariant();
                    voices.Add(new VoiceInformation(string.Join("-", parts), columns[1]));
                }
                return voices;
            }
        }

        public VoiceInformation Voice { get; set; }

        public IAsyncOperation<SpeechSynthesisStream> SynthesizeTextToStreamAsync(string text)
        {
            string voice = Voice == null ? "pt-br" : Voice.Name;
            return new Operation<SpeechSynthesisStream>(process => new SpeechSynthesisStream(Tool.Run("espeak-ng", "-v " + voice + " --stdout --stdin", System.Text.Encoding.UTF8.GetBytes(text), process).Audio));
        }

        public void Dispose() { }
    }

    /// <summary>
    /// Runs the work in the background; Status stays Started until it ends. Cancel ends the tool's
    /// process, so a synthesis that hangs does not outlive AlertVoice's deadline.
    /// </summary>
    internal sealed class Operation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> work;
        private readonly Process[] process = new Process[1];
        private bool canceled;

        internal Operation(Func<Process[], TResult> run) { work = Task.Run(() => run(process)); }

        public AsyncStatus Status => canceled ? AsyncStatus.Canceled
            : !work.IsCompleted ? AsyncStatus.Started
            : work.Status == TaskStatus.RanToCompletion ? AsyncStatus.Completed : AsyncStatus.Error;

        public TResult GetResults() => work.Result;

        public void Cancel()
        {
            canceled = true;
            Tool.Kill(process[0]);
        }

        public void Close() { }
    }

    /// <summary>
    /// Starts a command-line tool with its input given at once and its output read to the end.
    /// </summary>
    internal static class Tool
    {
        internal sealed class Result { public string Output; public byte[] Audio; }

        internal static Result Run(string file, string arguments, byte[] input, Process[] started = null)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = input != null,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(info))
            {
                if (started != null) started[0] = process;
                Task<string> errors = process.StandardError.ReadToEndAsync();
                if (input != null)
                {
                    process.StandardInput.BaseStream.Write(input, 0, input.Length);
                    process.StandardInput.Close();
                }
                var output = new MemoryStream();
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                errors.Wait();
                if (process.ExitCode != 0) throw new IOException(file + ": " + errors.Result.Trim());
                byte[] bytes = output.ToArray();
                return new Result { Audio = bytes, Output = System.Text.Encoding.UTF8.GetString(bytes) };
            }
        }

        internal static void Kill(Process process)
        {
            try { if (process != null && !process.HasExited) process.Kill(); } catch (Exception) { }
        }
    }
}

namespace Windows.Media.Core
{
    public sealed class MediaSource : IDisposable
    {
        private MediaSource(SpeechSynthesisStream stream) { Stream = stream; }
        internal SpeechSynthesisStream Stream { get; }
        public static MediaSource CreateFromStream(SpeechSynthesisStream stream, string contentType) => new MediaSource(stream);
        public void Dispose() { }
    }
}

namespace Windows.Media.Playback
{
    using Windows.Media.Core;

    /// <summary>
    /// Play hands the WAV bytes to aplay; MediaEnded follows when aplay ends well, MediaFailed when
    /// it fails. Both are raised from a worker thread, as the real player does.
    /// </summary>
    public sealed class MediaPlayer : IDisposable
    {
        private readonly Process[] process = new Process[1];

        public bool AutoPlay { get; set; }
        public MediaSource Source { get; set; }
        public event EventHandler<object> MediaEnded;
        public event EventHandler<object> MediaFailed;

        public void Play()
        {
            byte[] audio = Source?.Stream.Audio;
            Task.Run(() =>
            {
                try
                {
                    if (audio == null) throw new InvalidOperationException("Nenhuma fonte de mídia.");
                    SpeechSynthesis.Tool.Run("aplay", "-q -", audio, process);
                    MediaEnded?.Invoke(this, null);
                }
                catch (Exception error) { MediaFailed?.Invoke(this, error); }
            });
        }

        public void Dispose() { SpeechSynthesis.Tool.Kill(process[0]); }
    }
}
