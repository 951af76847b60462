/*
 * Stand-in for the SubtitlesParser package, which NuGet does not serve: only the members this
 * program calls. Reads SRT: blocks separated by blank lines, each an optional number, a
 * "hh:mm:ss,fff --> hh:mm:ss,fff" line and its text lines; \r\n and \n are both read. A block
 * without a timing line that parses is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SubtitlesParser.Classes.Parsers
{
    public class SrtParser
    {
        public List<SubtitleItem> ParseStream(Stream srtStream, Encoding encoding)
        {
            var items = new List<SubtitleItem>();
            var block = new List<string>();
            using var reader = new StreamReader(srtStream, encoding, true, 1024, true);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    AddBlock(block, items);
                    block.Clear();
                }
                else
                {
                    block.Add(line);
                }
            }
            AddBlock(block, items);
            return items;
        }

        private static void AddBlock(List<string> block, List<SubtitleItem> items)
        {
            int timing = block.FindIndex(l => l.Contains("-->"));
            if (timing < 0) return;
            string[] parts = block[timing].Split("-->");
            if (TryParseTime(parts[0], out int start) && TryParseTime(parts[1], out int end))
            {
                items.Add(new SubtitleItem { StartTime = start, EndTime = end, Lines = block.Skip(timing + 1).ToList() });
            }
        }

        private static bool TryParseTime(string text, out int milliseconds)
        {
            milliseconds = 0;
            string[] parts = text.Trim().Split(':', ',', '.');
            if (parts.Length != 4 || !parts.All(p => int.TryParse(p, out _))) return false;
            int[] n = parts.Select(int.Parse).ToArray();
            milliseconds = ((n[0] * 60 + n[1]) * 60 + n[2]) * 1000 + n[3];
            return true;
        }
    }
}
