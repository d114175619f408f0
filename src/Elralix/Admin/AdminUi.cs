using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Elralix.Admin
{
    /// <summary>
    /// Вёрстка ответа для окна управления: первая строка «ui=1», далее строки «&lt;ключ&gt;=&lt;поле&gt;;…».
    /// Внутри поля «;» заменяется на «,», управляющие символы — на пробел.
    /// </summary>
    public static class AdminUi
    {
        /// <summary>Глагол запроса вёрстки.</summary>
        public const string Verb = "ui";
        /// <summary>
        /// Always the first line, even when there are no rows.
        /// </summary>
        public const string Head = "ui=1";
        /// <summary>Ключ строки с сообщением.</summary>
        public const string NoteKey = "note";
        /// <summary>Строки, не влезшие в один ответ: «more=N» вместо тихо обрезанного списка.</summary>
        public const string MoreKey = "more";

        /// <summary>Резерв под ключ строки и эллипсис лимита.</summary>
        private const int Reserve = 16;

        public static string Field(object value)
        {
            // Bools go out as "1"/"0", not "True"/"False".
            string text = value is bool
                ? ((bool)value ? "1" : "0")
                : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            char[] chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // ';' would split the field, and a control character such as '\n' would start a
                // new row.
                if (chars[i] == ';') chars[i] = ',';
                else if (char.IsControl(chars[i])) chars[i] = ' ';
            }
            return new string(chars).Trim();
        }

        public static string Row(string key, params object[] fields)
        {
            if (!AdminProtocol.IsName(key)) throw new ArgumentException("ключ строки ui — латинские буквы в нижнем регистре: " + key);
            return key + "=" + string.Join(";", (fields ?? new object[0]).Select(Field).ToArray());
        }

        /// <summary>Ответ из одной строки-сообщения.</summary>
        public static string Note(string text)
        {
            return Text(new[] { Row(NoteKey, text) });
        }

        public static string Text(IEnumerable<string> rows)
        {
            var list = (rows ?? Enumerable.Empty<string>()).ToList();
            var result = new StringBuilder(Head);
            for (int i = 0; i < list.Count; i++)
            {
                // The 1 counts the '\n' before the row, and Reserve keeps room for the "more=N"
                // row. Once a row fails, it and all later rows are counted, not sent: with 10 rows
                // stopping at i=7, the reply ends "more=3".
                if (result.Length + 1 + list[i].Length > AdminProtocol.MaxReply - Reserve)
                {
                    result.Append('\n').Append(MoreKey).Append('=').Append((list.Count - i).ToString(CultureInfo.InvariantCulture));
                    break;
                }
                result.Append('\n').Append(list[i]);
            }
            return result.ToString();
        }
    }
}
