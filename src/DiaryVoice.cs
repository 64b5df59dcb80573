/*
 * Adapts System.Speech recognition for a host that receives anonymous event objects through the
 * constructor callback. Capabilities lists installed recognizer cultures; Start disposes any
 * previous engine, then builds a dictation engine and forwards partial, final, level, error and
 * ready events, each tagged with the caller's session string. Stop asks the current engine to
 * finish and waits a bounded time, while Dispose cancels and releases it.
 */
using System;
using System.Collections.Generic;
using System.Speech.Recognition;
using System.Threading.Tasks;

namespace CalleRix
{
    /*
        Windows/.NET speech recognition adapter. It owns the native recognition
        engine and sends voice events to the host through a callback.
    */
    internal sealed class DiaryVoice : IDisposable
    {
        SpeechRecognitionEngine engine;
        readonly Action<object> send;

        public DiaryVoice(Action<object> callback)
        {
            send = callback;
        }

        public object Capabilities()
        {
            var locales = new List<string>();
            foreach (var recognizer in SpeechRecognitionEngine.InstalledRecognizers())
            {
                // Repeated culture names collapse to one entry, compared with case-sensitive
                // string equality.
                if (!locales.Contains(recognizer.Culture.Name)) locales.Add(recognizer.Culture.Name);
            }
            // Both flags come from the same count, so they are always equal.
            return new { available = locales.Count > 0, localAvailable = locales.Count > 0, languages = locales, engine = "Windows installed speech engine (on device)" };
        }

        public void Start(string session, string language)
        {
            Dispose();
            RecognizerInfo selected = null;
            foreach (var recognizer in SpeechRecognitionEngine.InstalledRecognizers())
            {
                // A null or empty language takes the first installed recognizer; otherwise the
                // first case-insensitive culture-name match wins.
                if (string.IsNullOrEmpty(language) || string.Equals(recognizer.Culture.Name, language, StringComparison.OrdinalIgnoreCase))
                {
                    selected = recognizer;
                    break;
                }
            }
            if (selected == null) throw new InvalidOperationException("No installed Windows speech engine for this language. Choose Device default, install a Windows speech language, or type instead.");
            SpeechRecognitionEngine next = new SpeechRecognitionEngine(selected);
            // Stored before setup so that, if a later setup call throws, Dispose can still release
            // the engine.
            engine = next;
            next.LoadGrammar(new DictationGrammar());
            next.SetInputToDefaultAudioDevice();
            next.InitialSilenceTimeout = TimeSpan.FromSeconds(15);
            next.EndSilenceTimeout = TimeSpan.FromMilliseconds(1100);
            next.SpeechHypothesized += (s, a) => send(new { kind = "voiceEvent", session, type = "partial", text = a.Result.Text });
            next.SpeechRecognized += (s, a) => send(new { kind = "voiceEvent", session, type = "final", text = a.Result.Text });
            // The engine reports levels from 0 to 100, so a level of 55 becomes 0.55.
            next.AudioLevelUpdated += (s, a) => send(new { kind = "voiceEvent", session, type = "level", level = a.AudioLevel / 100.0 });
            next.RecognizeCompleted += (s, a) =>
            {
                // Only failed completions are reported, so a normal finish after Stop sends
                // nothing.
                if (a.Error != null) send(new { kind = "voiceEvent", session, type = "error", text = "Speech stopped. Check the microphone and continue from your saved draft." });
            };
            next.RecognizeAsync(RecognizeMode.Multiple);
            send(new { kind = "voiceEvent", session, type = "ready", text = "" });
        }

        public async Task Stop()
        {
            // A local copy keeps working even if Dispose clears the field meanwhile.
            SpeechRecognitionEngine engine = this.engine;
            if (engine == null) return;
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            EventHandler<RecognizeCompletedEventArgs> handler = (s, a) => done.TrySetResult(true);
            engine.RecognizeCompleted += handler;
            // The two-second delay caps the wait if RecognizeCompleted never fires, and the engine
            // stays undisposed.
            try { engine.RecognizeAsyncStop(); await Task.WhenAny(done.Task, Task.Delay(2000)); }
            catch (InvalidOperationException) { }
            finally { engine.RecognizeCompleted -= handler; }
        }

        public void Dispose()
        {
            SpeechRecognitionEngine old = engine;
            // The field is cleared first, so repeated calls return early.
            engine = null;
            if (old == null) return;
            try { old.RecognizeAsyncCancel(); } catch (InvalidOperationException) { }
            old.Dispose();
        }
    }
}
