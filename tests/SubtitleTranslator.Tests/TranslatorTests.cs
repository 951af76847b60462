using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using GeminiSubtitleTranslator;
using Xunit;

namespace SubtitleTranslator.Tests
{
    // The translator reaches the AI service stand-in that tests/run.sh starts with the keys
    // test-key-1 and test-key-2; any other key is rejected with 401.
    public class TranslatorTests
    {
        /// <summary>
        /// Three cues, the second with two text lines, CRLF endings and no blank line after the
        /// last cue.
        /// </summary>
        private const string Source =
            "1\r\n00:00:01,000 --> 00:00:02,500\r\nHello\r\n\r\n" +
            "2\r\n00:00:03,000 --> 00:00:04,000\r\nHow are you?\r\nFine.\r\n\r\n" +
            "3\r\n00:01:05,120 --> 00:01:07,000\r\nGood night\r\n";
        /// <summary>
        /// The added CRLF closes cue 3's block, so cue 4 starts after a blank line.
        /// </summary>
        private const string FourCues = Source + "\r\n4\r\n00:02:00,000 --> 00:02:01,000\r\nBye\r\n";

        private readonly List<TranslationItem> _rows = new();
        private readonly List<string> _log = new();
        private int _linesPerRequest = 20;
        // Called with the running translator after each row reaches the table, as Stop may be.
        private Action<GeminiTranslator>? _onRow;
        // Called with the running translator and each log message, as Stop may be.
        private Action<GeminiTranslator, string>? _onLog;

        // Builds the translator as MainWindow.ProcessNextFileInQueue does and returns the lines
        // of the written <file>.<lang>.srt.
        private async Task<string[]> Translate(string srt, string provider, string language, bool fullTranslation, params string[] keys)
        {
            string input = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".srt");
            File.WriteAllText(input, srt);
            string output = Path.ChangeExtension(input, $".{language}.srt");
            string model = provider == "Google" ? "gemini-2.5-flash-latest" : "gemini-2.0-flash-lite";
            // The callbacks below capture this variable, which is assigned before Translate runs
            // and calls them, so they receive the running translator.
            GeminiTranslator translator = null!;
            translator = new GeminiTranslator(new List<string>(keys), language, input, output, "A test description", _linesPerRequest, 0,
                message => { _log.Add(message); _onLog?.Invoke(translator, message); }, "auto", fullTranslation, row => { _rows.Add(row); _onRow?.Invoke(translator); }, provider, model);

            await translator.Translate(new Progress<int>());

            string[] lines = File.ReadAllLines(output);
            File.Delete(input);
            File.Delete(output);
            return lines;
        }

        [Theory]
        [InlineData("GapGPT")]
        [InlineData("Google")]
        public async Task FullTranslationWritesEveryLineWithSourceTimes(string provider)
        {
            string[] lines = await Translate(Source, provider, "fa", true, "test-key-1");

            Assert.Equal(new[]
            {
                "1", "00:00:01,000 --> 00:00:02,500", "fa: Hello", "",
                "2", "00:00:03,000 --> 00:00:04,000", "fa: How are you?", "Fine.", "",
                "3", "00:01:05,120 --> 00:01:07,000", "fa: Good night", "",
            }, lines);
            Assert.Equal(new[] { 1, 2, 3 }, _rows.ConvertAll(r => r.LineNumber));
            // Rows show times with a point where the file has a comma: cue 3 starts at 65120 ms,
            // given as 00:01:05.120.
            Assert.Equal(("00:01:05.120", "00:01:07.000", "fa: Good night"), (_rows[2].StartTime, _rows[2].EndTime, _rows[2].Translated));
        }

        [Fact]
        public async Task GermanAndJapaneseLettersSurvive()
        {
            // The line endings here are \n only. Index 6 is cue 2's text, after cue 1's four lines
            // and cue 2's number and timing.
            string[] lines = await Translate("1\n00:00:01,000 --> 00:00:02,000\nGrüße aus München\n\n2\n00:00:03,000 --> 00:00:04,000\nこんにちは、世界\n", "Google", "de", true, "test-key-2");

            Assert.Equal("de: Grüße aus München", lines[2]);
            Assert.Equal("de: こんにちは、世界", lines[6]);
        }

        [Fact]
        public async Task TrialTranslatesOnlyAFirstPart()
        {
            string[] lines = await Translate(FourCues, "GapGPT", "fa", false, "test-key-1");

            Assert.Equal("fa: Hello", lines[2]);
            // The last line is the blank after the last block, so the notice stands as the last
            // cue's text.
            Assert.Equal("Purchase license for full translation", lines[^2]);
        }

        [Fact]
        public async Task StopEndsBeforeTheNextBatchAndStillWritesTheFile()
        {
            _linesPerRequest = 2;
            _onRow = translator => translator.CancelTranslation();

            string[] lines = await Translate(FourCues, "GapGPT", "fa", true, "test-key-1");

            // With two cues per request, cancelling at the first row still lets both rows of the
            // first batch through. Cues 3 and 4, at indices 11 and 15, keep their source text.
            Assert.Equal(new[] { "fa: Hello", "fa: How are you?", "Good night", "Bye" }, new[] { lines[2], lines[6], lines[11], lines[15] });
            Assert.Equal(new[] { 1, 2 }, _rows.ConvertAll(r => r.LineNumber));
            Assert.Contains("Translation stopped by user.", _log);
        }

        [Fact]
        public async Task StopDuringARequestStillWritesTheFile()
        {
            // All three cues fit in one batch of 20. Cancelling at the key's log message stops
            // that batch, so no row is reported.
            _onLog = (translator, message) => { if (message.StartsWith("Using API Key")) translator.CancelTranslation(); };

            string[] lines = await Translate(Source, "GapGPT", "fa", true, "test-key-1");

            Assert.Equal(new[] { "Hello", "Good night" }, new[] { lines[2], lines[11] });
            Assert.Empty(_rows);
        }

        [Fact]
        public async Task GoogleSwitchesFromARejectedKeyToAGoodOne()
        {
            string[] lines = await Translate(Source, "Google", "fa", true, "rejected-key", "test-key-1");

            Assert.Equal("fa: Hello", lines[2]);
            Assert.Equal(3, _rows.Count);
        }

        [Fact]
        public async Task GapGptWithARejectedKeyLeavesTheSourceText()
        {
            string[] lines = await Translate(Source, "GapGPT", "fa", true, "rejected-key");

            Assert.Equal(new[] { "Hello", "How are you?", "Fine.", "Good night" }, new[] { lines[2], lines[6], lines[7], lines[11] });
            Assert.Empty(_rows);
        }
    }
}
