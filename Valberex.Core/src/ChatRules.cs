using System.Text;

namespace Valberex.Core
{
    /// <summary>A typed chat line taken apart: its channel, a whisper's target and the text.</summary>
    public readonly struct ChatCommand
    {
        public readonly bool IsValid;
        public readonly ChatChannel Channel;
        public readonly string Target;
        public readonly string Text;

        public ChatCommand(ChatChannel channel, string target, string text)
        { IsValid = true; Channel = channel; Target = target; Text = text; }
    }

    /// <summary>
    /// Chat prefixes: "/a" alliance, "/p" party, "/c" clan, "/w Name" whisper; anything else,
    /// other slash lines included, is said in the zone.
    /// </summary>
    public static class ChatRules
    {
        public const int MaxLength = 120;

        public static ChatCommand Parse(string input)
        {
            var line = Clean(input);
            var space = line.IndexOf(' ');
            var head = space < 0 ? line : line.Substring(0, space);
            var rest = space < 0 ? "" : line.Substring(space + 1);
            var channel = ChatChannel.Zone;
            string target = null;
            switch (head.ToLowerInvariant())
            {
                case "/a": channel = ChatChannel.Alliance; line = rest; break;
                case "/p": channel = ChatChannel.Party; line = rest; break;
                case "/c": channel = ChatChannel.Clan; line = rest; break;
                case "/w":
                    // A whisper needs both a name and some text after it.
                    var gap = rest.IndexOf(' ');
                    if (gap <= 0) return default;
                    channel = ChatChannel.Whisper;
                    target = rest.Substring(0, gap);
                    line = rest.Substring(gap + 1);
                    break;
            }
            return line.Length == 0 ? default : new ChatCommand(channel, target, line);
        }

        /// <summary>
        /// Control characters are dropped, runs of white space become one space, the ends are
        /// trimmed and the line is cut at MaxLength; null gives "".
        /// </summary>
        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (char.IsWhiteSpace(c))
                {
                    if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
                }
                else if (!char.IsControl(c)) sb.Append(c);
            }
            var clean = sb.ToString().Trim();
            return clean.Length > MaxLength ? clean.Substring(0, MaxLength).TrimEnd() : clean;
        }
    }
}
