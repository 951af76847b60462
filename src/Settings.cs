/*
 * Plain mutable translation options: ApiProvider defaults to Google and ApiKeys to an empty list,
 * while the other strings start null and both integers start at zero.
 */
using System.Collections.Generic;

namespace GeminiSubtitleTranslator
{
    public class Settings
    {
        public string ApiProvider { get; set; } = "Google";
        public List<string> ApiKeys { get; set; } = [];
        public string TargetLanguage { get; set; }
        public string SourceLanguage { get; set; }
        public string Description { get; set; }
        public int LinesPerRequest { get; set; }
        public int TranslationSpeed { get; set; }
    }
}
