/*
 * Runs one speech dictation session and reports its progress on standard output as one JSON object
 * per line. Main picks a recognizer for the requested culture and routes the engine's events to
 * Emit. It then starts continuous recognition from a wave file or the default microphone and
 * blocks on Done, which the completion handler sets. The exit code tells failure kinds apart: 2
 * for an unsupported language, 3 for denied or failed audio input, 4 for anything else.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Speech.Recognition;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class Dictation
{
    /// <summary>
    /// Emit is called from Main and from engine event handlers, so this lock keeps each JSON line
    /// whole.
    /// </summary>
    static readonly object OutputLock = new object();
    static readonly ManualResetEvent Done = new ManualResetEvent(false);

    static void Emit(object value)
    {
        lock (OutputLock) { Console.WriteLine(new JavaScriptSerializer().Serialize(value)); Console.Out.Flush(); }
    }

    static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        var language = args.Length > 0 ? args[0] : "de-DE";
        // The file is used only for exactly three arguments in the form language, "--input-file",
        // path.
        var inputFile = args.Length == 3 && args[1] == "--input-file" ? args[2] : null;
        try
        {
            var culture = CultureInfo.GetCultureInfo(language);
            var recognizers = SpeechRecognitionEngine.InstalledRecognizers();
            // An exact culture match wins, and otherwise any recognizer with the same two-letter
            // language is used, so "de-AT" can fall back to a "de-DE" recognizer.
            var info = recognizers.FirstOrDefault(r => r.Culture.Name.Equals(culture.Name, StringComparison.OrdinalIgnoreCase))
                ?? recognizers.FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == culture.TwoLetterISOLanguageName);
            if (info == null) { Emit(new { type = "error", error = "language-not-supported" }); return 2; }

            using (var engine = new SpeechRecognitionEngine(info))
            {
                engine.LoadGrammar(new DictationGrammar());
                engine.InitialSilenceTimeout = TimeSpan.FromSeconds(30);
                engine.BabbleTimeout = TimeSpan.FromSeconds(30);
                engine.SpeechDetected += (sender, e) => Emit(new { type = "speechstart" });
                engine.SpeechHypothesized += (sender, e) => Emit(new { type = "result", transcript = e.Result.Text, isFinal = false });
                engine.SpeechRecognized += (sender, e) => Emit(new { type = "result", transcript = e.Result.Text, isFinal = true });
                engine.RecognizeCompleted += (sender, e) =>
                {
                    if (e.Error != null) Emit(new { type = "error", error = "audio-capture" });
                    Emit(new { type = "end" });
                    Done.Set();
                };
                try { if (inputFile != null) engine.SetInputToWaveFile(inputFile); else engine.SetInputToDefaultAudioDevice(); }
                catch (UnauthorizedAccessException) { Emit(new { type = "error", error = "not-allowed" }); return 3; }
                catch { Emit(new { type = "error", error = "audio-capture" }); return 3; }
                engine.RecognizeAsync(RecognizeMode.Multiple);
                Emit(new { type = "start" });
                var stopper = new Thread(() =>
                    {
                        try
                        {
                            // "stop" lets the current phrase finish first, while any other line,
                            // or null at end of input, cancels at once.
                            if (Console.ReadLine() == "stop") engine.RecognizeAsyncStop();
                            else engine.RecognizeAsyncCancel();
                        }
                        catch (ObjectDisposedException) { }
                        catch (InvalidOperationException) { }
                    }) { IsBackground = true };
                // With a wave file the stopper never runs, so the session ends when the file runs
                // out.
                if (inputFile == null) stopper.Start();
                // On the five-minute timeout, the session is cancelled and the completion handler
                // gets up to 1.5 seconds to emit "end" before the engine is disposed.
                if (!Done.WaitOne(TimeSpan.FromMinutes(5)))
                {
                    Emit(new { type = "error", error = "session-limit" });
                    engine.RecognizeAsyncCancel();
                    Done.WaitOne(1500);
                }
            }
            return 0;
        }
        catch (CultureNotFoundException) { Emit(new { type = "error", error = "language-not-supported" }); return 2; }
        catch (UnauthorizedAccessException) { Emit(new { type = "error", error = "not-allowed" }); return 3; }
        catch { Emit(new { type = "error", error = "service-not-allowed" }); return 4; }
    }
}
