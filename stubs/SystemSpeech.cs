// Stand-in for the .NET Framework's System.Speech recognizer, compiled only where the framework has
// none. It holds only the members that DiaryVoice uses. The default audio device is the text file that
// the environment variable DIARY_MICROPHONE names, one utterance a line, heard word by word.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;

namespace System.Speech.Recognition
{
    public enum RecognizeMode { Multiple = 1 }

    public class Grammar { }

    public class DictationGrammar : Grammar { }

    public class RecognizerInfo
    {
        internal RecognizerInfo(CultureInfo culture) { Culture = culture; }
        public CultureInfo Culture { get; }
    }

    public class RecognitionResult
    {
        internal RecognitionResult(string text) { Text = text; }
        public string Text { get; }
    }

    public class RecognitionEventArgs : EventArgs
    {
        internal RecognitionEventArgs(string text) { Result = new RecognitionResult(text); }
        public RecognitionResult Result { get; }
    }

    public class SpeechHypothesizedEventArgs : RecognitionEventArgs
    {
        internal SpeechHypothesizedEventArgs(string text) : base(text) { }
    }

    public class SpeechRecognizedEventArgs : RecognitionEventArgs
    {
        internal SpeechRecognizedEventArgs(string text) : base(text) { }
    }

    public class AudioLevelUpdatedEventArgs : EventArgs
    {
        internal AudioLevelUpdatedEventArgs(int audioLevel) { AudioLevel = audioLevel; }
        public int AudioLevel { get; }
    }

    public class RecognizeCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal RecognizeCompletedEventArgs(Exception error) : base(error, false, null) { }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        readonly object gate = new object();
        string microphone;
        volatile bool stopping, cancelled;

        /// <summary>
        /// The recognizer info is ignored here; the real engine uses it to choose which installed
        /// recognizer runs.
        /// </summary>
        public SpeechRecognitionEngine(RecognizerInfo recognizerInfo) { }

        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers()
        {
            // Always one en-US recognizer in this stub, whatever is installed; the real call lists
            // the machine's recognizers.
            return new ReadOnlyCollection<RecognizerInfo>(new[] { new RecognizerInfo(new CultureInfo("en-US")) });
        }

        /// <summary>
        /// Both timeouts are stored but never read here, so silence never ends recognition; the
        /// real engine applies them.
        /// </summary>
        public TimeSpan InitialSilenceTimeout { get; set; }
        public TimeSpan EndSilenceTimeout { get; set; }
        public event EventHandler<SpeechHypothesizedEventArgs> SpeechHypothesized;
        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<AudioLevelUpdatedEventArgs> AudioLevelUpdated;
        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;

        /// <summary>
        /// The grammar is ignored here and every word of the file is heard, where the real engine
        /// matches speech against its loaded grammars.
        /// </summary>
        public void LoadGrammar(Grammar grammar) { }

        public void SetInputToDefaultAudioDevice()
        {
            microphone = Environment.GetEnvironmentVariable("DIARY_MICROPHONE");
            if (string.IsNullOrEmpty(microphone)) { throw new InvalidOperationException("No audio input device is available."); }
        }

        public void RecognizeAsync(RecognizeMode mode)
        {
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>Ends after the utterance under way.</summary>
        public void RecognizeAsyncStop() { stopping = true; }

        /// <summary>Ends at once: no event is raised after it returns.</summary>
        public void RecognizeAsyncCancel() { lock (gate) { cancelled = true; } }

        public void Dispose() { RecognizeAsyncCancel(); }

        void Listen()
        {
            Exception error = null;
            try
            {
                foreach (string line in File.ReadLines(microphone))
                {
                    if (stopping) { break; }
                    string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0) { continue; }
                    for (int count = 1; count <= words.Length; count++)
                    {
                        Thread.Sleep(100);
                        if (cancelled) { return; }
                        string heard = string.Join(" ", words, 0, count);
                        // A longer word is a louder one.
                        Raise(() => AudioLevelUpdated?.Invoke(this, new AudioLevelUpdatedEventArgs(Math.Min(100, words[count - 1].Length * 10))));
                        Raise(() => SpeechHypothesized?.Invoke(this, new SpeechHypothesizedEventArgs(heard)));
                    }
                    Raise(() => SpeechRecognized?.Invoke(this, new SpeechRecognizedEventArgs(string.Join(" ", words))));
                }
            }
            catch (IOException failure) { error = failure; }
            catch (UnauthorizedAccessException failure) { error = failure; }
            Raise(() => RecognizeCompleted?.Invoke(this, new RecognizeCompletedEventArgs(error)));
        }

        void Raise(Action raise)
        {
            lock (gate)
            {
                if (!cancelled) { raise(); }
            }
        }
    }
}
