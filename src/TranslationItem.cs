/*
 * Holds one translated cue: its position, its start and end time strings, and the translated text.
 */
namespace GeminiSubtitleTranslator;

public class TranslationItem
{
    public int LineNumber { get; set; }
    public string? StartTime { get; set; }
    public string? EndTime { get; set; }
    public string? Translated { get; set; }
}
