/*
 * Splits a command line into whitespace-separated tokens, where double quotes group spaces into
 * one token and are themselves dropped; Parse then takes the first token, lowercased, as the verb
 * and the rest, case kept, as arguments, and TryId recognises an argument that starts with @.
 */
using System.Collections.Generic;
using System.Text;

namespace Elralix.Admin
{
    /// <summary>
    /// Разбор строки команды: глагол и аргументы; аргумент в кавычках может содержать пробелы.
    /// </summary>
    public sealed class AdminCommand
    {
        public string Verb = "";
        public readonly List<string> Args = new List<string>();

        public string Argument { get { return string.Join(" ", Args.ToArray()); } }

        public static AdminCommand Parse(string text)
        {
            var command = new AdminCommand();
            List<string> tokens = Tokens(text);
            // Empty or all-blank text leaves Verb empty and Args empty.
            if (tokens.Count == 0) return command;
            command.Verb = tokens[0].ToLowerInvariant();
            command.Args.AddRange(tokens.GetRange(1, tokens.Count - 1));
            return command;
        }

        public static List<string> Tokens(string text)
        {
            var result = new List<string>();
            var buffer = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char symbol in text ?? "")
            {
                // A quote marks a token as started even with no characters in it, so a pair of
                // quotes yields an empty token; give "iron sword" 3 gives give, iron sword and 3,
                // and an unclosed quote keeps the rest of the text in one token.
                if (symbol == '"') { quoted = !quoted; any = true; continue; }
                if (!quoted && char.IsWhiteSpace(symbol))
                {
                    if (any) { result.Add(buffer.ToString()); buffer.Clear(); any = false; }
                    continue;
                }
                buffer.Append(symbol);
                any = true;
            }
            if (any) result.Add(buffer.ToString());
            return result;
        }

        /// <summary>Аргумент вида «@id»: возвращает id без «@».</summary>
        public static bool TryId(string argument, out string id)
        {
            string trimmed = (argument ?? "").Trim();
            id = trimmed.Length > 1 && trimmed[0] == '@'
                ? trimmed.Substring(1).Trim()
                : null;
            // A bare @, or @ followed only by spaces, gives no id.
            if (id == "") id = null;
            return id != null;
        }
    }
}
