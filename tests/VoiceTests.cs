/*
 * Tests the voice actions the page sends to the host: capabilities, starting dictation, stopping
 * and cancelling. Each test opens a Diary, sends JSON requests built by the helpers below and
 * compares the JSON lines that come back, in the order they arrive. Replies carry the request id,
 * and voice events carry session s1 and a type. The microphone file given to Diary holds one
 * utterance per line.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CalleRix
{
    public class VoiceTests
    {
        /// <summary>
        /// Writes each utterance as its own line of a new temporary file and returns the path,
        /// which the tests pass to Diary as its microphone.
        /// </summary>
        static string Microphone(params string[] utterances)
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, utterances);
            return file;
        }

        /// <summary>
        /// Joins the values without escaping, so id and language must not contain quotes; an empty
        /// language is sent as "".
        /// </summary>
        static string Start(string id, string language)
        {
            return "{\"id\":\"" + id + "\",\"action\":\"voiceStart\",\"session\":\"s1\",\"language\":\"" + language + "\"}";
        }

        /// <summary>
        /// Builds the exact expected line, so the key order kind, session, type, text must match
        /// the host's output string for string.
        /// </summary>
        static string Event(string type, string text)
        {
            return "{\"kind\":\"voiceEvent\",\"session\":\"s1\",\"type\":\"" + type + "\",\"text\":\"" + text + "\"}";
        }

        [Fact]
        public void VoiceCapabilitiesListTheInstalledRecognizer()
        {
            using (var diary = new Diary())
            {
                Assert.Equal(Diary.Reply("3", "{\"available\":true,\"localAvailable\":true,\"languages\":[\"en-US\"],\"engine\":\"Windows installed speech engine (on device)\"}"),
                    diary.Ask("{\"id\":\"3\",\"action\":\"voiceCapabilities\"}"));
            }
        }

        [Fact]
        public void VoiceStartSendsTheEventsOfEachUtterance()
        {
            using (var diary = new Diary(microphone: Microphone("dear diary", "the sea was grey")))
            {
                // Starting yields, in order, the ready event, reply 4 with local true, a level
                // event of 0.4, and then partials; for "dear diary" the first partial is "dear".
                Assert.Equal(Event("ready", ""), diary.Ask(Start("4", "en-US")));
                Assert.Equal(Diary.Reply("4", "{\"local\":true}"), diary.Next());
                Assert.Equal("{\"kind\":\"voiceEvent\",\"session\":\"s1\",\"type\":\"level\",\"level\":0.4}", diary.Next());
                Assert.Equal(Event("partial", "dear"), diary.Next());
                // During(3000) gathers the lines that arrive in that time; keeping only final
                // events shows one final per utterance, in file order.
                Assert.Equal(new[] { Event("final", "dear diary"), Event("final", "the sea was grey") },
                    diary.During(3000).Where(line => line.Contains("\"final\"")));
            }
        }

        [Fact]
        public void VoiceStartChoosesTheRecognizerAndReportsMicrophoneFaults()
        {
            using (var diary = new Diary())
            {
                // With no microphone argument, starting is answered with a failure for id 4.
                Assert.Equal(Diary.Failed("4"), diary.Ask(Start("4", "en-US")));
            }
            using (var diary = new Diary(microphone: Path.Combine(Diary.NewHome(), "missing.txt")))
            {
                // fr-FR is not among the listed languages, so it fails, while an empty language
                // starts; the missing file then gives an error event after the reply.
                Assert.Equal(Diary.Failed("5"), diary.Ask(Start("5", "fr-FR")));
                Assert.Equal(Event("ready", ""), diary.Ask(Start("6", "")));
                Assert.Equal(Diary.Reply("6", "{\"local\":true}"), diary.Next());
                Assert.Equal(Event("error", "Speech stopped. Check the microphone and continue from your saved draft."), diary.Next());
            }
        }

        [Fact]
        public void VoiceStopAnswersAfterTheUtteranceUnderWay()
        {
            using (var diary = new Diary(microphone: Microphone("one two three four five six", "seven eight")))
            {
                diary.Send(Start("4", "en-US"));
                diary.Until(Event("partial", "one"));
                diary.Send("{\"id\":\"7\",\"action\":\"voiceStop\"}");
                var heard = diary.Until(Diary.Reply("7", "{}"));
                // The last line heard is reply 7 and the one before it is the whole first
                // utterance, so stopping waits for it to end, and the second utterance never
                // arrives.
                Assert.Equal(Event("final", "one two three four five six"), heard[heard.Count - 2]);
                Assert.Empty(diary.During(1000));
            }
        }

        [Fact]
        public void VoiceCancelEndsDictationAtOnce()
        {
            using (var diary = new Diary(microphone: Microphone("one two three four five six")))
            {
                diary.Send(Start("4", "en-US"));
                diary.Until(Event("partial", "one"));
                diary.Send("{\"id\":\"8\",\"action\":\"voiceCancel\"}");
                // Cancelling replies with an empty object and gives no final for the utterance
                // already under way.
                var heard = diary.During(1500);
                Assert.Contains(Diary.Reply("8", "{}"), heard);
                Assert.DoesNotContain(heard, line => line.Contains("\"final\""));
            }
        }
    }
}
