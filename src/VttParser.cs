/*
 * Reads a WebVTT file into SubtitleItem cues whose start and end times are in milliseconds. Parse
 * cuts the text into blocks separated by blank lines. It treats each block's first line as an
 * identifier, unless it holds the arrow, and the next line as the timing, which it passes to
 * TryParseVttTiming. That method splits the timing on the arrow and gives each side to
 * TryParseTimeSpan. Blocks whose timing does not parse are dropped without notice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SubtitlesParser.Classes;

namespace GeminiSubtitleTranslator
{
    public class VttParser
    {
        public List<SubtitleItem> Parse(string filePath)
        {
            var cues = new List<SubtitleItem>();
            // A separator is one or more empty lines with either line ending. A line holding only
            // spaces does not split blocks.
            string[] chunks = Regex.Split(File.ReadAllText(filePath), "\r?\n(?:\r?\n)+");


            foreach (string chunk in chunks)
            {
                if (string.IsNullOrWhiteSpace(chunk) || chunk.StartsWith("WEBVTT")) continue;

                string[] chunkLines = chunk.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                // The identifier line is optional; a first line holding the arrow is the timing.
                int timingIndex = chunkLines[0].Contains("-->") ? 0 : 1;
                if (chunkLines.Length > timingIndex)
                {
                    string timing = chunkLines[timingIndex];
                    // The remaining lines are joined with \n into a single entry of Lines. A cue
                    // with no text gets one empty string.
                    string text = string.Join("\n", chunkLines.Skip(timingIndex + 1));

                    if (TryParseVttTiming(timing, out TimeSpan startTime, out TimeSpan endTime))
                    {
                        cues.Add(new SubtitleItem
                        {
                            StartTime = (int)startTime.TotalMilliseconds,
                            EndTime = (int)endTime.TotalMilliseconds,
                            Lines = new List<string> { text }
                        });
                    }
                }
            }

            return cues;
        }
        private bool TryParseVttTiming(string timingLine, out TimeSpan startTime, out TimeSpan endTime)
        {
            startTime = TimeSpan.Zero;
            endTime = TimeSpan.Zero;

            // Requires exactly " --> " with single spaces. Cue settings after the end time, as in
            // "00:00:01.000 --> 00:00:02.000 align:start", are cut off before the end is parsed.
            string[] parts = timingLine.Split(new[] { " --> " }, StringSplitOptions.None);
            if (parts.Length != 2) return false;

            if (!TryParseTimeSpan(parts[0], out startTime)) return false;
            if (!TryParseTimeSpan(parts[1].Split(' ', '\t')[0], out endTime)) return false;

            return true;
        }

        /// <summary>
        /// Accepts four numeric parts in hours:minutes:seconds.milliseconds form. For example,
        /// 01:02:03.450 gives 1 h 2 min 3 s 450 ms. The short mm:ss.ttt form has three parts and is
        /// read with zero hours. Number format errors are caught and reported as false.
        /// </summary>
        private bool TryParseTimeSpan(string timeString, out TimeSpan timeSpan)
        {
            timeSpan = TimeSpan.Zero;
            try
            {
                string[] timeParts = timeString.Split(':', '.');
                if (timeParts.Length == 3) timeParts = timeParts.Prepend("0").ToArray();
                if (timeParts.Length != 4) return false;

                int hours = int.Parse(timeParts[0]);
                int minutes = int.Parse(timeParts[1]);
                int seconds = int.Parse(timeParts[2]);
                int milliseconds = int.Parse(timeParts[3]);

                timeSpan = new TimeSpan(0, hours, minutes, seconds, milliseconds);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
