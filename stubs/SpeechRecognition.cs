// Stand-in for System.Speech.Recognition, which exists on Windows only: recognition is handed on
// to Debian's pocketsphinx_continuous. The default audio device is the WAV file named by STUB_MICROPHONE.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Speech.Recognition
{
    /// <summary>
    /// Only Multiple exists in this stub, while System.Speech also has Single, and RecognizeAsync
    /// here ignores the value it is given.
    /// </summary>
    public enum RecognizeMode { Multiple }

    public class DictationGrammar { }

    public class RecognitionResult { public string Text; }

    public class RecognitionEventArgs : EventArgs { public RecognitionResult Result; }

    public class RecognizerInfo
    {
        public CultureInfo Culture;
        internal string Model;
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        const string Models = "/usr/share/pocketsphinx/model";
        readonly RecognizerInfo info;
        readonly ManualResetEvent ended = new ManualResetEvent(false);
        string input;
        bool live, cancelled;
        Process decoder;

        public SpeechRecognitionEngine(RecognizerInfo info) { this.info = info; }

        /// <summary>
        /// Both timeouts are only stored and never read in this stub, unlike System.Speech, where
        /// they can end recognition early.
        /// </summary>
        public TimeSpan InitialSilenceTimeout { get; set; }
        public TimeSpan BabbleTimeout { get; set; }
        public event EventHandler SpeechDetected;
        public event EventHandler<RecognitionEventArgs> SpeechHypothesized;
        public event EventHandler<RecognitionEventArgs> SpeechRecognized;
        public event EventHandler<AsyncCompletedEventArgs> RecognizeCompleted;

        public static RecognizerInfo[] InstalledRecognizers()
        {
            if (!Directory.Exists(Models)) return new RecognizerInfo[0];
            return Directory.GetDirectories(Models).Select(dir => new RecognizerInfo
                { Culture = CultureInfo.GetCultureInfo(Path.GetFileName(dir)), Model = dir }).ToArray();
        }

        /// <summary>
        /// The grammar is ignored in this stub, unlike System.Speech, which loads it into the
        /// recognizer.
        /// </summary>
        public void LoadGrammar(DictationGrammar grammar) { }

        public void SetInputToWaveFile(string path)
        {
            File.OpenRead(path).Dispose();
            input = path;
        }

        public void SetInputToDefaultAudioDevice()
        {
            SetInputToWaveFile(Environment.GetEnvironmentVariable("STUB_MICROPHONE")
                ?? throw new InvalidOperationException("No audio input device is installed."));
            live = true;
        }

        public void RecognizeAsync(RecognizeMode mode)
        {
            string dir = info.Model, name = Path.GetFileName(dir);
            decoder = Process.Start(new ProcessStartInfo("pocketsphinx_continuous", $"-infile \"{input}\" -hmm \"{dir}/{name}\" " +
                $"-lm \"{dir}/{name}.lm.bin\" -dict \"{dir}/cmudict-{name}.dict\" -logfn /dev/null") { UseShellExecute = false, RedirectStandardOutput = true });
            new Thread(Decode) { IsBackground = true }.Start();
        }

        void Decode()
        {
            string line;
            while ((line = decoder.StandardOutput.ReadLine()) != null)
            {
                if (line.Length == 0) continue;
                SpeechDetected?.Invoke(this, EventArgs.Empty);
                var words = line.Split(' ');
                for (int i = 1; i <= words.Length; i++) SpeechHypothesized?.Invoke(this, Result(string.Join(" ", words, 0, i)));
                SpeechRecognized?.Invoke(this, Result(line));
            }
            decoder.WaitForExit();
            if (live) ended.WaitOne();
            var error = decoder.ExitCode != 0 && !cancelled ? new InvalidDataException("pocketsphinx could not decode " + input) : null;
            RecognizeCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, cancelled, null));
        }

        static RecognitionEventArgs Result(string text) => new RecognitionEventArgs { Result = new RecognitionResult { Text = text } };

        public void RecognizeAsyncStop() => ended.Set();

        public void RecognizeAsyncCancel()
        {
            cancelled = true;
            ended.Set();
            try { decoder.Kill(); } catch (InvalidOperationException) { }
        }

        public void Dispose() => decoder?.Dispose();
    }
}
