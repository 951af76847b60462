/*
 * Stand-in for the SubtitlesParser package, which NuGet does not serve: only the members this
 * program calls. One subtitle cue: start and end in milliseconds and its text, line by line.
 */
using System.Collections.Generic;

namespace SubtitlesParser.Classes
{
    public class SubtitleItem
    {
        public int StartTime { get; set; }
        public int EndTime { get; set; }
        public List<string> Lines { get; set; } = new List<string>();
    }
}
