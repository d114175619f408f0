/*
 * Keeps the module table in a named data slot of the application domain, so every assembly using
 * the same key reads and writes one dictionary of module names to verbs and handler. Register
 * validates and stores entries, ClaimOwner records in a second slot which assembly answers
 * requests, and Dispatch looks a module up by name and runs its handler, turning any failure into
 * a reply. AdminReply is the code and text pair passed back to the channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elralix.Admin
{
    /// <summary>Ответ модуля.</summary>
    public sealed class AdminReply
    {
        public readonly int Code;
        public readonly string Text;

        public AdminReply(int code, string text)
        {
            Code = code;
            // Null text becomes empty, so readers of Text need no null check.
            Text = text ?? "";
        }
    }

    /// <summary>
    /// Общий реестр модулей админ-канала. Таблица хранится в AppDomain.CurrentDomain.SetData/GetData
    /// под ключом, так что её делят все загруженные сборки.
    /// </summary>
    public sealed class AdminRegistry
    {
        public const string SharedKey = "elralix.Admin.v1";
        public static readonly AdminRegistry Shared = new AdminRegistry(SharedKey);

        private readonly string _key;

        public AdminRegistry(string key)
        {
            _key = key;
        }

        /// <summary>
        /// The stored dictionary type is built only from framework types, so the cast gives the
        /// same type in any assembly that reads the slot.
        /// </summary>
        private Dictionary<string, Tuple<string[], Func<string, string, string, string>>> Table
        {
            get
            {
                object stored = AppDomain.CurrentDomain.GetData(_key);
                // Created on first read and stored at once, so the first access from any assembly
                // sets up the shared table.
                if (stored == null)
                {
                    var created = new Dictionary<string, Tuple<string[], Func<string, string, string, string>>>(StringComparer.Ordinal);
                    AppDomain.CurrentDomain.SetData(_key, created);
                    return created;
                }
                // Под тем же ключом данные другого формата — ошибка.
                return stored as Dictionary<string, Tuple<string[], Func<string, string, string, string>>>
                       ?? throw new InvalidOperationException("данные " + _key + " другого формата");
            }
        }

        /// <summary>Повторная регистрация того же имени заменяет глаголы и обработчик;
        /// возвращает true, если модуль уже был зарегистрирован.</summary>
        public bool Register(string module, string[] verbs, Func<string, string, string, string> handler)
        {
            // The module name is trimmed and lowercased before validation, but verbs are checked
            // as given, so each verb must already be lowercase letters.
            string name = (module ?? "").Trim().ToLowerInvariant();
            if (!AdminProtocol.IsName(name)) throw new ArgumentException("имя модуля — латинские буквы: " + module);
            foreach (string verb in verbs ?? new string[0])
                if (!AdminProtocol.IsName(verb)) throw new ArgumentException("глагол — латинские буквы: " + verb);
            // Every check runs before the table is read, so a rejected registration leaves the
            // table unchanged.
            if (handler == null) throw new ArgumentNullException("handler");
            var table = Table;
            bool replaced = table.ContainsKey(name);
            table[name] = Tuple.Create(verbs ?? new string[0], handler);
            return replaced;
        }

        /// <summary>Владельцем канала становится первая объявившаяся сборка; уже объявленный
        /// владелец не перезаписывается.</summary>
        public bool ClaimOwner(string assembly)
        {
            if (string.IsNullOrEmpty(assembly)) throw new ArgumentException("пустое имя сборки", "assembly");
            string key = _key + ".owner";
            string current = AppDomain.CurrentDomain.GetData(key) as string;
            // The first non-empty name wins; a later call with the same name also returns true,
            // while any other name returns false and leaves the slot as it is.
            if (current == null) { AppDomain.CurrentDomain.SetData(key, assembly); return true; }
            return current == assembly;
        }

        public string Owner
        {
            get { return AppDomain.CurrentDomain.GetData(_key + ".owner") as string ?? ""; }
        }

        public List<string> Modules()
        {
            return Table.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        }

        public string HelpText()
        {
            var table = Table;
            if (table.Count == 0) return "на сервере нет модулей Elralix Admin";
            // Each help line comes from HelpLine, in ordinal name order, in the form ParseHelp
            // reads back.
            return string.Join("\n", Modules().Select(k => AdminProtocol.HelpLine(k, table[k].Item1)).ToArray());
        }

        /// <summary>Разбор строки целиком: ошибка обработчика упаковывается в ответ и отдаётся через error.</summary>
        public AdminReply Dispatch(string module, string line, string adminName, string adminId, out Exception error)
        {
            error = null;
            try
            {
                string name = (module ?? "").Trim().ToLowerInvariant();
                // An empty module name is answered with the help catalogue as a success.
                if (name == "") return new AdminReply(AdminProtocol.Done, AdminProtocol.Truncate(HelpText()));
                var table = Table;
                Tuple<string[], Func<string, string, string, string>> entry;
                if (!table.TryGetValue(name, out entry))
                    return new AdminReply(AdminProtocol.NoModule,
                        "модуля " + name + " нет на сервере; есть: " +
                        (table.Count == 0 ? "ничего" : string.Join(", ", Modules().ToArray())));
                // The handler gets the trimmed line, the admin name and the admin id, with nulls
                // replaced by empty strings; an empty result is answered with a default text.
                string text = entry.Item2((line ?? "").Trim(), adminName ?? "", adminId ?? "");
                return new AdminReply(AdminProtocol.Done, AdminProtocol.Truncate(string.IsNullOrEmpty(text) ? "готово" : text));
            }
            catch (Exception ex)
            {
                // Handler exceptions, and a table slot holding another type, end up here as a
                // Failed reply, with the exception handed out for the caller to log.
                error = ex;
                return new AdminReply(AdminProtocol.Failed, AdminProtocol.Truncate("ошибка: " + ex.Message));
            }
        }
    }
}
