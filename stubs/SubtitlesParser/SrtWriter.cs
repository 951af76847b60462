/*
 * Stand-in for the SubtitlesParser package, which NuGet does not serve: only the members this
 * program calls. Writes items as SRT in UTF-8, numbered from 1, a blank line after each block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SubtitlesParser.Classes.Writers
{
    public class SrtWriter
    {
        public void WriteStream(Stream stream, IEnumerable<SubtitleItem> subtitleItems, bool leaveOpen)
        {
            using var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, leaveOpen);
            int number = 1;
            foreach (var item in subtitleItems)
            {
                writer.WriteLine(number++);
                writer.WriteLine($"{FormatTime(item.StartTime)} --> {FormatTime(item.EndTime)}");
                foreach (var line in item.Lines)
                {
                    writer.WriteLine(line);
                }
                writer.WriteLine();
            }
        }

        private static string FormatTime(int milliseconds)
        {
            var time = TimeSpan.FromMilliseconds(milliseconds);
            return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00},{time.Milliseconds:000}";
        }
    }
}
