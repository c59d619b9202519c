using System;
using System.Collections.Generic;

namespace Revival.Content
{
    /// <summary>
    /// The game's safe-chat phrases (SafeChat.txt, one a line), the only chat a guest may send.
    /// </summary>
    public static class SafeChat
    {
        static readonly HashSet<string> Phrases = new(
            RevivalLauncher.Ui.ResourceText("Revival.Content.SafeChat.txt").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries),
            StringComparer.Ordinal);

        /// <summary>Whether the text is one of the phrases exactly; null is none.</summary>
        public static bool IsPhrase(string? text) => text != null && Phrases.Contains(text);
    }
}
