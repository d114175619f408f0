/*
 * Implements the character admin commands on a dedicated server: one text line is parsed, routed
 * by its verb and answered with a text reply. Read-only verbs list characters, backups and decoded
 * inventory and skills from the character folder. Every editing verb goes through Change, which
 * kicks an online player first and then, under ServerSide.FileLock, copies the current file before
 * editing it. Snapshot and Archive take the same lock, so copies, edits and moves never overlap. A
 * separate import window is kept as a deadline string in the plugin config and read back on each
 * status query.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Elralix.Admin;
using IxdaRen.Core;
using UnityEngine;

namespace IxdaRen
{
    /// <summary>
    /// Персонажи: эксплуатация — списки, снимки, откат, очистка; перенос персонажей — окно между мирами.
    ///
    /// Чтение из файлов игры — через загрузчик игры.
    /// Изменения — под той же блокировкой, что снимки; игрок в сети отключается ДО изменения.
    /// </summary>
    internal static class CharsAdmin
    {
        /// <summary>
        /// Known verbs, passed to AdminProtocol.Unknown so an unrecognised verb can be answered
        /// with this list.
        /// </summary>
        internal static readonly string[] Verbs =
        {
            "status", "help", "ui", "list", "info", "backups", "snapshot", "restore", "strip", "skill",
            "resetskills", "unstuck", "clearpower", "import", "archive",
        };

        /// <summary>
        /// Set once ItemNames.Load has been called; see EnsureNames.
        /// </summary>
        static bool _namesLoaded;

        /// <summary>
        /// Entry point for one admin command line; admin is used in log lines and passed on to
        /// edits, while adminId is not read here. Any exception from a verb is caught below, so a
        /// failing command still gets a text reply.
        /// </summary>
        public static string Handle(string line, string admin, string adminId)
        {
            // The line is parsed before the server check, but no verb runs unless
            // ServerSide.Active is true.
            AdminCommand c = AdminCommand.Parse(line);
            if (!ServerSide.Active)
            {
                return "модуль работает только на выделенном сервере";
            }
            try
            {
                // Verbs that target a character go through WithCharacter, whose number says how
                // many trailing arguments are not part of the character query.
                switch (c.Verb)
                {
                    case "help":
                        return HelpText;
                    case "status":
                        return Status();
                    case "ui":
                        return Ui(c);
                    case "list":
                        return List();
                    case "info":
                        return WithCharacter(c, 0, Info);
                    case "backups":
                        return WithCharacter(c, 0, Backups);
                    case "snapshot":
                        return WithCharacter(c, 0, f => Snapshot(f, admin));
                    case "restore":
                        // The last argument is the backup name; everything before it names the
                        // character.
                        return WithCharacter(c, 1, f => Restore(f, c.Args[c.Args.Count - 1], admin));
                    case "strip":
                        return WithCharacter(c, 0, f => Change(f, admin,
                            "очищен (вещи, рецепты, сила, еда; навыки остались)",
                            () => ServerSide.RewritePlayerData(f, PlayerDataStrip.Strip)));
                    case "skill":
                        // The last two arguments are the skill and the level; the rest names the
                        // character.
                        return WithCharacter(c, 2, f => Skill(f, c.Args[c.Args.Count - 2], c.Args[c.Args.Count - 1], admin));
                    case "resetskills":
                        return WithCharacter(c, 0, f => Change(f, admin, "навыки сброшены",
                            () => ServerSide.RewritePlayerData(f, d => PlayerDataView.WithSkills(d, _ => new List<SkillInfo>()))));
                    case "clearpower":
                        return WithCharacter(c, 0, f => Change(f, admin, "сила Форсакена снята",
                            () => ServerSide.RewritePlayerData(f, d => PlayerDataView.WithGuardianPower(d, ""))));
                    case "unstuck":
                        // Unlike the other edits, this one changes the profile through the game's
                        // own loader, not by rewriting raw player data.
                        return WithCharacter(c, 0, f => Change(f, admin,
                            "точка выхода в этом мире забыта: при входе — у кровати или у стартового алтаря",
                            () => ServerSide.RewriteWithGame(f, p => p.ClearLoguoutPoint())));
                    case "archive":
                        return WithCharacter(c, 0, f => Archive(f, admin));
                    case "import":
                        return Import(c, admin);
                    default:
                        return AdminProtocol.Unknown(c.Verb, Verbs);
                }
            }
            catch (Exception e)
            {
                // The command line goes through AdminProtocol.ForLog before it is logged, and only
                // e.Message is returned to the caller.
                Plugin.Log.LogError(string.Format("Персонажи: {0}: «{1}»: {2}", admin,
                    AdminProtocol.ForLog(line), e));
                return "ошибка: " + e.Message;
            }
        }

        /// <summary>
        /// Character file names without the .fch extension, skipping names ServerSide marks as
        /// temporary and sorted ordinally so lists stay stable. A missing folder gives an empty
        /// list, not an error.
        /// </summary>
        static List<string> Files()
        {
            if (!Directory.Exists(Transport.CharacterFolder))
            {
                return new List<string>();
            }
            return Directory.GetFiles(Transport.CharacterFolder, "*.fch").Select(Path.GetFileNameWithoutExtension)
                .Where(f => !ServerSide.IsTemporary(f))
                .OrderBy(f => f, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Backup names for one character, sorted ordinally, so the last entry is the one with the
        /// largest name. Callers that show newest first rely on this by reversing the list.
        /// </summary>
        static List<string> BackupNames(string file)
        {
            string folder = ServerSide.BackupFolder(file);
            if (!Directory.Exists(folder))
            {
                return new List<string>();
            }
            return Directory.GetFiles(folder, "*.fch").Select(Path.GetFileNameWithoutExtension)
                .OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Local last-write time of the character file, to the minute, in a culture-independent
        /// format.
        /// </summary>
        static string Saved(string file)
        {
            return File.GetLastWriteTime(ServerSide.PathOf(file)).ToString("yyyy-MM-dd HH:mm",
                CultureInfo.InvariantCulture);
        }

        // --- чтение ---

        static string Status()
        {
            // Each character file is checked for a live peer, and each backup folder is listed, so
            // the cost grows with the number of characters.
            List<string> files = Files();
            int online = files.Count(f => ServerSide.OnlinePeer(f) != null);
            return string.Format("персонажей на сервере {0}, в сети {1}, резервных копий {2}; ",
                files.Count, online, files.Sum(f => BackupNames(f).Count)) + ImportState();
        }

        /// <summary>
        /// Reports the import window from the config string. No deadline means closed, and an
        /// unparsable value is reported as closed instead of throwing.
        /// </summary>
        static string ImportState()
        {
            try
            {
                DateTime? until = ImportWindow.ParseUntil(PluginConfig.ImportUntil.Value);
                if (until == null)
                {
                    return "перенос закрыт";
                }
                // The deadline is compared with local time, matching how the deadline is written
                // by Import.
                return ImportWindow.IsOpen(until, DateTime.Now)
                    ? "перенос открыт до " + until.Value.ToString(ImportWindow.Format, CultureInfo.InvariantCulture)
                    : "перенос закрыт (срок " + until.Value.ToString(ImportWindow.Format, CultureInfo.InvariantCulture) + " прошёл)";
            }
            catch (FormatException)
            {
                return "перенос закрыт (ImportUntil в cfg не разобран)";
            }
        }

        /// <summary>
        /// One line per character, in the same order as Files.
        /// </summary>
        static string List()
        {
            List<string> files = Files();
            if (files.Count == 0)
            {
                return "персонажей на сервере нет";
            }
            return string.Join("\n", files.Select(f => string.Format("{0} — {1}, сохранён {2}, копий {3}",
                f, ServerSide.OnlinePeer(f) != null ? "в сети" : "не в сети", Saved(f), BackupNames(f).Count)));
        }

        // --- контракт окна Elralix Admin ---

        static string Ui(AdminCommand c)
        {
            // With an argument, the rows are that character's backups; without one, they are every
            // character.
            List<string> rows = new List<string>();
            if (c.Args.Count > 0)
            {
                string file = CharacterQuery.Resolve(Files(), c.Argument, out string error);
                if (file == null)
                {
                    return AdminUi.Note(error);
                }
                // Newest first by reversing the ordinal order. A backup that TryView cannot decode
                // still gets a row, with -1 for both item count and skill sum.
                foreach (string n in BackupNames(file).AsEnumerable().Reverse())
                {
                    PlayerDataView view = TryView(File.ReadAllBytes(Path.Combine(ServerSide.BackupFolder(file), n + ".fch")));
                    rows.Add(AdminUi.Row("backup", file, n, view != null ? view.Items.Count : -1,
                        view == null ? -1 : (int)view.Skills.Sum(s => s.Level)));
                }
                return AdminUi.Text(rows);
            }
            foreach (string f in Files())
            {
                // One row per character: file, display name, online flag, save time and backup
                // count.
                rows.Add(AdminUi.Row("char", f, CharacterQuery.NameOf(f), ServerSide.OnlinePeer(f) != null, Saved(f), BackupNames(f).Count));
            }
            return AdminUi.Text(rows);
        }

        /// <summary>
        /// Loads the profile through the game's loader, so a file the game cannot read is reported
        /// instead of decoded by hand.
        /// </summary>
        static string Info(string file)
        {
            PlayerProfile profile = new PlayerProfile(file, FileHelpers.FileSource.Local);
            if (!profile.Load())
            {
                return file + ": файл не читается загрузчиком игры";
            }
            // A null result means the profile has no player data yet; that case is handled below
            // rather than passed to Parse.
            byte[] data = ServerSide.PlayerDataRef(profile);
            string who = profile.GetName() + " (" + file + "), "
                + (ServerSide.OnlinePeer(file) != null ? "в сети — данные на момент последней записи" : "не в сети")
                + ", " + string.Format("сохранён {0}, копий {1}", Saved(file), BackupNames(file).Count);
            if (data == null)
            {
                return who + "\nданных игрока ещё нет (не появлялся в мире)";
            }
            PlayerDataView view = PlayerDataView.Parse(data);
            // Items are grouped by prefab hash: stacks are summed, the highest quality is shown,
            // and the group is marked equipped if any item in it is. For example, two stacks of 20
            // and 30 become one entry "×50".
            IEnumerable<string> items = view.Items.GroupBy(i => i.PrefabHash).Select(g =>
                ItemName(g.Key) + (g.Sum(i => i.Stack) > 1 ? " ×" + g.Sum(i => i.Stack) : "")
                + (g.Max(i => i.Quality) > 1 ? " ур." + g.Max(i => i.Quality) : "")
                + (g.Any(i => i.Equipped) ? " (надето)" : ""));
            // Skills below level 1 are hidden and the rest are shown floored, highest first, so
            // 12.7 appears as 12.
            IEnumerable<string> skills = view.Skills.Where(s => s.Level >= 1f).OrderByDescending(s => s.Level)
                .Select(s => SkillName(s.Type) + " " + Math.Floor(s.Level).ToString(CultureInfo.InvariantCulture));
            return who + "\n"
                + string.Format("здоровье {0:0}/{1:0}, выносливость {2:0}; сила Форсакена: {3}\n",
                    view.Health, view.MaxHealth, view.MaxStamina, view.GuardianPower == "" ? "нет" : view.GuardianPower)
                + string.Format("вещей {0}: {1}\n", view.Items.Count, view.Items.Count == 0 ? "—" : string.Join(", ", items))
                + "навыки: " + (view.Skills.Count == 0 ? "—" : string.Join(", ", skills)) + "\n"
                + "еда: " + (view.Foods.Count == 0 ? "—" : string.Join(", ", view.Foods.Select(f =>
                    string.Format("{0} ({1:0} мин)", ItemName(f.Key), f.Value / 60f)))) + "\n"
                + string.Format("рецептов {0}, станций {1}, трофеев {2}, биомов {3}",
                    view.KnownRecipes, view.KnownStations, view.Trophies.Count, view.Biomes.Count);
        }

        /// <summary>
        /// Lists one character's backups newest first, each with item count, skill sum and size in
        /// whole kilobytes.
        /// </summary>
        static string Backups(string file)
        {
            List<string> names = BackupNames(file);
            if (names.Count == 0)
            {
                return file + ": резервных копий нет";
            }
            string folder = ServerSide.BackupFolder(file);
            return string.Format("{0}: копий {1} (новые сверху)\n", file, names.Count)
                + string.Join("\n", names.AsEnumerable().Reverse().Select(n =>
                {
                    byte[] data = File.ReadAllBytes(Path.Combine(folder, n + ".fch"));
                    PlayerDataView view = TryView(data);
                    if (view != null)
                    {
                        return string.Format("{0} — вещей {1}, сумма навыков {2:0}, {3} КБ",
                            n, view.Items.Count, view.Skills.Sum(s => s.Level), data.Length / 1024);
                    }
                    // A backup that does not decode is still listed with its size, so a damaged
                    // copy stays visible.
                    return string.Format("{0} — {1} КБ, данные не разобраны", n, data.Length / 1024);
                }));
        }

        /// <summary>
        /// Вещи и навыки персонажа из байтов файла как они есть (разворачивание формата профиля + PlayerData).
        /// Если не разворачивается — null.
        /// </summary>
        static PlayerDataView TryView(byte[] file)
        {
            // Any failure while unframing or parsing is swallowed and turned into null, so a
            // single bad backup cannot break a listing.
            try
            {
                byte[] payload = ProfileFile.Unframe(file);
                // Searches from the end of the payload for a block laid out as a marker byte 1, an
                // Int32 length equal to split, and then exactly split bytes reaching to the end.
                // For example, with a 100-byte payload and split 10, start is 85: byte 85 must be
                // 1, bytes 86 to 89 must read 10, and the data is bytes 90 to 99. The smallest
                // matching split wins.
                for (int split = 4; split < payload.Length - 5; split++)
                {
                    int start = payload.Length - split - 5;
                    if (payload[start] == 1 && BitConverter.ToInt32(payload, start + 1) == split)
                    {
                        byte[] data = new byte[split];
                        Buffer.BlockCopy(payload, start + 5, data, 0, split);
                        return PlayerDataView.Parse(data);
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Loads the item name table at most once. The flag is set before Load runs, so if Load
        /// throws it is not tried again.
        /// </summary>
        static void EnsureNames()
        {
            if (_namesLoaded)
            {
                return;
            }
            _namesLoaded = true;
            ItemNames.Load();
        }

        /// <summary>
        /// Resolves an item hash through the game's object database. An unknown hash, or no
        /// database, is shown as "?" followed by the hash.
        /// </summary>
        static string ItemName(int hash)
        {
            EnsureNames();
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(hash);
            return prefab != null ? ItemNames.Of(prefab.name) : "?" + hash;
        }

        /// <summary>
        /// Same lookup by prefab name; a name the database does not know is returned unchanged.
        /// </summary>
        static string ItemName(string prefab)
        {
            EnsureNames();
            return ObjectDB.instance?.GetItemPrefab(prefab) != null ? ItemNames.Of(prefab) : prefab;
        }

        /// <summary>
        /// Uses the skill enum name when the number is defined in it; otherwise shows "#" followed
        /// by the number.
        /// </summary>
        static string SkillName(int type)
        {
            return Enum.IsDefined(typeof(Skills.SkillType), type)
                ? ((Skills.SkillType)type).ToString() : "#" + type;
        }

        // --- изменения ---

        static string WithCharacter(AdminCommand c, int extraArgs, Func<string, string> action)
        {
            // At least one word must remain for the character after the trailing arguments are set
            // aside.
            if (c.Args.Count < 1 + extraArgs)
            {
                return "не хватает аргументов; справка: elralix chars help";
            }
            // Leading arguments are joined with spaces, so names containing spaces work. For
            // example, "skill Big Bjorn Swords 50" with two extra arguments gives the query "Big
            // Bjorn".
            string query = string.Join(" ", c.Args.Take(c.Args.Count - extraArgs));
            string file = CharacterQuery.Resolve(Files(), query, out string error);
            return file != null ? action(file) : error;
        }

        /// <summary>
        /// Изменение персонажа: игрок в сети отключается ДО изменения; затем под блокировкой
        /// снимается копия текущего состояния и вносится изменение.
        /// </summary>
        static string Change(string file, string admin, string what, Action change)
        {
            // The kick happens before the lock is taken, so the player is disconnected before the
            // copy and the edit are made.
            bool kicked = KickIfOnline(file);
            string backup;
            // The copy and the edit share one lock, so no other locked copy, edit or archive can
            // run between them. The backup name is what the reply and the log point to for undoing
            // the edit.
            lock (ServerSide.FileLock)
            {
                backup = ServerSide.Backup(file, ServerSide.PathOf(file), true);
                change();
            }
            Plugin.Log.LogInfo("Персонажи: " + admin + ": " + file + " — " + what + "; копия до изменения " + backup);
            return file + ": " + what + "." + (kicked ? " Игрок был в сети — отключён." : "") + " Копия до изменения: " + backup + ".";
        }

        /// <summary>Отключает игрока, если персонаж в сети.</summary>
        static bool KickIfOnline(string file)
        {
            // Returns whether a kick happened, so callers can mention it in their reply.
            ZNetPeer peer = ServerSide.OnlinePeer(file);
            if (peer == null)
            {
                return false;
            }
            Plugin.Log.LogInfo("Персонажи: " + file + " в сети — отключаю перед изменением");
            ServerSide.Kick(peer);
            return true;
        }

        /// <summary>
        /// Takes a copy under the file lock without kicking anyone; for an online player it holds
        /// the last state the server wrote.
        /// </summary>
        static string Snapshot(string file, string admin)
        {
            string backup;
            lock (ServerSide.FileLock)
            {
                backup = ServerSide.Backup(file, ServerSide.PathOf(file), true);
            }
            Plugin.Log.LogInfo("Персонажи: " + admin + ": " + file + " — копия " + backup);
            return file + ": копия " + backup
                + (ServerSide.OnlinePeer(file) != null ? " (игрок в сети: копия — последнее записанное сервером состояние)" : "");
        }

        /// <summary>
        /// Chooses a backup: "last" in any letter case is the last name in ordinal order; otherwise
        /// an exact name, or else a prefix that matches exactly one name. With backups "a1" and
        /// "a2", the prefix "a" matches both and is refused.
        /// </summary>
        static string Restore(string file, string which, string admin)
        {
            List<string> names = BackupNames(file);
            if (names.Count == 0)
            {
                return file + ": резервных копий нет";
            }
            string backup = which.Equals("last", StringComparison.OrdinalIgnoreCase)
                ? names[names.Count - 1]
                : names.FirstOrDefault(n => n == which) ?? (names.Count(n => n.StartsWith(which, StringComparison.Ordinal)) == 1
                    ? names.First(n => n.StartsWith(which, StringComparison.Ordinal)) : null);
            if (backup == null)
            {
                return file + ": копии «" + which + "» нет; список — elralix chars backups " + file;
            }
            string source = Path.Combine(ServerSide.BackupFolder(file), backup + ".fch");
            byte[] bytes = File.ReadAllBytes(source);
            // Unframe is called only for its exception: bytes that cannot be unframed abort the
            // restore through Handle's catch, and the current file is left untouched.
            ProfileFile.Unframe(bytes); // не восстанавливаем то, что нельзя развернуть
            // The backup bytes are written atomically as they are, after Change has first copied
            // the current state.
            return Change(file, admin, "восстановлен из копии " + backup,
                () => Transport.WriteFileAtomic(ServerSide.PathOf(file), bytes));
        }

        /// <summary>
        /// Sets one skill level. None and All are rejected, and the reply lists every other skill
        /// name.
        /// </summary>
        static string Skill(string file, string skill, string level, string admin)
        {
            if (!Enum.TryParse(skill, true, out Skills.SkillType type)
                || type == Skills.SkillType.None || type == Skills.SkillType.All)
            {
                return "навык «" + skill + "» не найден; навыки: " + string.Join(", ",
                    Enum.GetNames(typeof(Skills.SkillType)).Where(n => n != "None" && n != "All"));
            }
            // A comma is accepted as the decimal separator, so "12,5" parses as 12.5. Values from
            // 0 to 100 inclusive pass.
            if (!float.TryParse(level.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                || value < 0f || value > 100f)
            {
                return "уровень — число от 0 до 100";
            }
            return Change(file, admin, string.Format("навык {0} = {1}", type, value.ToString(CultureInfo.InvariantCulture)),
                () => ServerSide.RewritePlayerData(file, d => PlayerDataView.WithSkillLevel(d, (int)type, value)));
        }

        /// <summary>
        /// Moves the character file and its whole backup folder into a folder named with a
        /// to-the-second timestamp under archive. No copy is taken first, since the files are moved
        /// rather than changed.
        /// </summary>
        static string Archive(string file, string admin)
        {
            bool kicked = KickIfOnline(file);
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string folder = Path.Combine(Path.Combine(Transport.CharacterFolder, "archive"), stamp + "_" + file);
            lock (ServerSide.FileLock)
            {
                Directory.CreateDirectory(folder);
                File.Move(ServerSide.PathOf(file), Path.Combine(folder, file + ".fch"));
                string backups = ServerSide.BackupFolder(file);
                if (Directory.Exists(backups))
                {
                    // The backup folder moves only if it exists; a character without backups is
                    // archived as just its file.
                    Directory.Move(backups, Path.Combine(folder, "backups"));
                }
            }
            Plugin.Log.LogInfo("Персонажи: " + admin + ": " + file + " — в архиве " + folder);
            return file + ": убран в архив characters_local/archive/" + stamp + "_" + file + "."
                + (kicked ? " Игрок был в сети — отключён." : "")
                + " При следующем входе этим персонажем — как новый (или перенос, если окно открыто).";
        }

        /// <summary>
        /// With no argument, the subcommand defaults to status.
        /// </summary>
        static string Import(AdminCommand c, string admin)
        {
            string sub = c.Args.Count > 0 ? c.Args[0].ToLowerInvariant() : "status";
            switch (sub)
            {
                case "status":
                    return ImportState();
                case "close":
                    // An empty deadline is what ImportState reports as closed.
                    PluginConfig.ImportUntil.Value = "";
                    Plugin.Log.LogInfo("Персонажи: " + admin + ": перенос закрыт");
                    return "перенос закрыт (ImportUntil пуст, записано в cfg)";
                case "until":
                    // All arguments after "until" are joined, so a date and a time separated by a
                    // space read as one value.
                    string when = string.Join(" ", c.Args.Skip(1));
                    DateTime? until;
                    try
                    {
                        until = ImportWindow.ParseUntil(when);
                    }
                    catch (FormatException)
                    {
                        return "дата «" + when + "» не разобрана; формат yyyy-MM-dd HH:mm, например 2027-01-31 23:59";
                    }
                    if (until == null)
                    {
                        return "укажите дату: import until 2027-01-31 23:59";
                    }
                    // The parsed date is written back in ImportWindow.Format, so the config always
                    // holds the canonical form rather than what was typed.
                    PluginConfig.ImportUntil.Value =
                        until.Value.ToString(ImportWindow.Format, CultureInfo.InvariantCulture);
                    Plugin.Log.LogInfo("Персонажи: " + admin + ": перенос до " + PluginConfig.ImportUntil.Value);
                    return ImportState() + " (записано в cfg)";
                default:
                    return "import status | import until <гггг-мм-дд чч:мм> | import close";
            }
        }

        /// <summary>
        /// The reply to "help".
        /// </summary>
        const string HelpText =
            "Персонаж — имя или @файл (Steam_<id>_<имя>), как в списке; игрока в сети изменения отключают от сервера.\n"
            + "status — сколько персонажей, кто в сети, окно переноса\n"
            + "list — все персонажи: файл, в сети ли, когда сохранён, копий\n"
            + "info <персонаж> — вещи, надетое, навыки, еда, сила Форсакена, трофеи\n"
            + "backups <персонаж> — резервные копии: дата, вещей, сумма навыков\n"
            + "snapshot <персонаж> — снять копию сейчас\n"
            + "restore <персонаж> <копия|last> — вернуть персонажа к копии (текущее состояние сначала тоже копируется)\n"
            + "strip <персонаж> — очистить, как при переносе: вещи, рецепты, сила, еда (навыки остаются)\n"
            + "skill <персонаж> <навык> <уровень 0–100> — поставить уровень навыка (Swords, Run, WoodCutting…)\n"
            + "resetskills <персонаж> — сбросить все навыки\n"
            + "unstuck <персонаж> — забыть точку выхода: при входе — у кровати или у стартового алтаря\n"
            + "clearpower <персонаж> — снять силу Форсакена\n"
            + "import status | import until <гггг-мм-дд чч:мм> | import close — окно переноса персонажей\n"
            + "archive <персонаж> — убрать персонажа и его копии в characters_local/archive (вход — как новый)\n"
            + "ui — данные для окна Elralix Admin; ui @<файл> — его копии";
    }
}
