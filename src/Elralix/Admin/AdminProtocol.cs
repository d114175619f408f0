/*
 * Holds the wire constants, result codes and text helpers shared by the channel, registry and UI:
 * Check validates an incoming request, Truncate and ForLog bound reply and log text, and HelpLine
 * writes the catalogue lines that ParseHelp reads back into a map of module names to verbs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elralix.Admin
{
    /// <summary>
    /// Провод админ-канала. Запрос: «Elralix_Admin» [int версия][int номер][string модуль][string строка].
    /// Ответ: «Elralix_AdminReply» [int версия][int номер][int код][string текст].
    /// </summary>
    public static class AdminProtocol
    {
        public const int Version = 1;
        public const string RequestRpc = "Elralix_Admin";
        public const string ReplyRpc = "Elralix_AdminReply";
        public const int MaxLine = 256;   // строка ввода
        public const int MaxReply = 4000; // текст ответа

        public const int Done = 0;
        public const int Denied = 1;
        public const int NoModule = 2;
        public const int Failed = 3;
        public const int Invalid = 4;

        /// <summary>В лог попадает ввод игрока и имя: после усечения — без переносов строки внутри.</summary>
        public const int MaxLogText = 300;

        public static string Truncate(string text)
        {
            string value = text ?? "";
            // Cutting keeps MaxReply - 1 characters plus the ellipsis, so a 4500-character text
            // comes back exactly 4000 characters long.
            return value.Length > MaxReply ? value.Substring(0, MaxReply - 1) + "…" : value;
        }

        /// <summary>Отказ протокола; null — запрос пригоден к разбору.</summary>
        public static AdminReply Check(int protocol, string module, string line)
        {
            // The version is checked before the null and length checks, so a client on another
            // protocol always gets the version message.
            if (protocol != Version)
                return new AdminReply(Invalid, "неверный запрос: обновите Elralix Admin (протокол сервера " + Version + ")");
            if (module == null || line == null) return new AdminReply(Invalid, "неверный запрос");
            // The limit applies to module and line joined as Shown builds them: module give with a
            // 252-character line makes 257 characters and is refused.
            if (Shown(module, line).Length > MaxLine)
                return new AdminReply(Invalid, "строка длиннее " + MaxLine + " символов");
            return null;
        }

        public static string Shown(string module, string line)
        {
            string name = (module ?? "").Trim();
            // An empty module shows as help, matching Dispatch, which answers an empty module with
            // the help catalogue.
            return name == "" ? "help" : (name + " " + (line ?? "").Trim()).Trim();
        }

        public static string ForLog(string s)
        {
            var chars = (s ?? "").ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (char.IsControl(chars[i])) chars[i] = ' ';
            // Control characters, newlines included, become spaces before the cut to MaxLogText,
            // so a log entry stays on one line.
            return chars.Length <= MaxLogText ? new string(chars) : new string(chars, 0, MaxLogText);
        }

        public static string FirstLine(string text)
        {
            string value = (text ?? "").Replace("\r", "");
            int index = value.IndexOf('\n');
            return index < 0 ? value : value.Substring(0, index);
        }

        /// <summary>Строка каталога: «модуль: глагол, глагол».</summary>
        public static string HelpLine(string module, IEnumerable<string> verbs)
        {
            return module + ": " + string.Join(", ", verbs);
        }

        public static Dictionary<string, string[]> ParseHelp(string text)
        {
            var result = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (string line in (text ?? "").Replace("\r", "").Split('\n'))
            {
                int index = line.IndexOf(':');
                // Lines with no colon, or with the colon first, are skipped; a repeated module
                // name keeps the later line.
                if (index <= 0) continue;
                string name = line.Substring(0, index).Trim();
                if (!IsName(name)) continue;
                // Verbs that fail IsName are dropped, so mod: a, B, c maps mod to a and c.
                result[name] = line.Substring(index + 1).Split(',')
                    .Select(v => v.Trim()).Where(IsName).ToArray();
            }
            return result;
        }

        /// <summary>Тот же словарь имён, что в реестре и AdminUi: строчные латинские буквы.</summary>
        public static bool IsName(string s)
        {
            // Only a to z pass; uppercase letters, digits, spaces and the empty string fail.
            return !string.IsNullOrEmpty(s) && s.All(c => c >= 'a' && c <= 'z');
        }

        public static string Unknown(string verb, IEnumerable<string> verbs)
        {
            return (string.IsNullOrEmpty(verb) ? "укажите действие" : "неизвестное действие «" + verb + "»") +
                   "; есть: " + string.Join(", ", verbs);
        }
    }
}
