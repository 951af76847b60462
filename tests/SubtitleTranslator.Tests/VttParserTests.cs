/*
 * Parses a small WebVTT file through VttParser and checks which cues survive and their times in
 * milliseconds.
 */
using System.IO;
using GeminiSubtitleTranslator;
using Xunit;

namespace SubtitleTranslator.Tests
{
    public class VttParserTests
    {
        [Fact]
        public void ParsesCuesAndDropsOneWhoseTimingDoesNotParse()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".vtt");
            // Cue 2's end "later" doesn't parse. The next cue has no identifier, minutes-only
            // times and a setting after the timing. The last cue has CRLF endings and no final
            // newline.
            File.WriteAllText(file,
                "WEBVTT\n\n" +
                "1\n00:00:01.500 --> 00:00:03.250\nHello\nthere\n\n" +
                "2\n00:01:02.000 --> later\nDropped\n\n" +
                "01:02.000 --> 01:04.000 align:start\nNo identifier\n\n" +
                "3\r\n01:00:00.000 --> 01:00:02.010\r\nLast");

            var cues = new VttParser().Parse(file);
            File.Delete(file);

            Assert.Equal(3, cues.Count);
            Assert.Equal((1500, 3250, "Hello\nthere"), (cues[0].StartTime, cues[0].EndTime, cues[0].Lines[0]));
            // 01:02.000 is 1 × 60000 + 2000 = 62000 ms.
            Assert.Equal((62000, 64000, "No identifier"), (cues[1].StartTime, cues[1].EndTime, cues[1].Lines[0]));
            Assert.Equal((3600000, 3602010, "Last"), (cues[2].StartTime, cues[2].EndTime, cues[2].Lines[0]));
        }
    }
}
