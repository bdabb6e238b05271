using System.Collections.Generic;

namespace SDOpenAI
{
    public static class OpenAIHelpers
    {
        /// <summary>
        /// Default prompts; the text actions of the ribbon are followed directly by the text
        /// </summary>
        public static Dictionary<string, string> Prompts = new Dictionary<string, string>
        {
            { "VBACodeCompletion", "Vervollständige den folgenden VBA Code und gib den vollständigen Code zurück:" },
            { "VBACodeOptimization", "Optimiere den folgenden VBA Code und gib den optimierten Code zurück:" },
            { "VBACodeAddComments", "Füge dem folgenden VBA Code verständliche Kommentare hinzu und gib den kommentierten Code zurück:" },
            { "VBACodeCompletionContext", "Diese Prozeduren werden im folgenden Code verwendet:" },
            { "correct_text", "Korrigiere Rechtschreibung und Grammatik des folgenden Textes: " },
            { "summarize_text", "Fasse den folgenden Text kurz zusammen: " }
        };
    }
}
