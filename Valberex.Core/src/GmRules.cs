/*
 * Splits a slash command into a normalized verb and its raw argument words. The verb passes
 * through Plain, which lowercases with Turkish rules and folds Turkish letters to ASCII, so
 * spellings with or without those letters match. The arguments keep their case, and TryInt reads
 * them as integers.
 */
using System;
using System.Globalization;

namespace Valberex.Core
{
    /// <summary>Geliştirici komut satırı ayrıştırma.</summary>
    public static class GmRules
    {
        /// <summary>'/' ile başlayan komutu fiil ve argümanlara ayırır.</summary>
        public static bool TryParse(string text, out string verb, out string[] args)
        {
            verb = "";
            args = Array.Empty<string>();
            // Text that does not start with '/', or is only '/', is not a command.
            if (string.IsNullOrEmpty(text) || text[0] != '/' || text.Length < 2) return false;
            // Only spaces separate words, and runs of them collapse; '/   ' leaves no words and
            // fails.
            var words = text.Substring(1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return false;
            verb = Plain(words[0]);
            args = new string[words.Length - 1];
            Array.Copy(words, 1, args, 0, args.Length);
            return true;
        }

        /// <summary>Küçük harfe çevrilir, Türkçe karakterler düzlenir.</summary>
        public static string Plain(string word)
        {
            // Turkish lowercasing turns 'I' into dotless 'ı', which the switch then folds to 'i',
            // so 'KILL' becomes 'kill'.
            var chars = word.ToLower(CultureInfo.GetCultureInfo("tr-TR")).ToCharArray();
            for (var i = 0; i < chars.Length; i++)
                chars[i] = chars[i] switch
                {
                    'ç' => 'c',
                    'ğ' => 'g',
                    'ı' => 'i',
                    'ö' => 'o',
                    'ş' => 's',
                    'ü' => 'u',
                    _ => chars[i],
                };
            return new string(chars);
        }

        /// <summary>"+5" gibi ön artı yutulur.</summary>
        public static bool TryInt(string text, out int value) =>
            int.TryParse(text.TrimStart('+'), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }
}
