/*
 * Pairs a line index with its translated text, which may be null.
 */
namespace GeminiSubtitleTranslator
{
    public class TranslatedLine
    {
        public int index { get; set; }
        public string? content { get; set; }
    }
}
