/*
 * Declares the mod's settings and binds them to the BepInEx config file in three sections. The
 * Server section covers backup retention and rate and the one-character rule, Import holds the
 * cutoff time for characters that played elsewhere, and Client holds the server-copy timeout, send
 * intervals and periodic full saves. Bind must run before any Value is read, because every field
 * stays null until then. Describe reads a subset of the values into one summary line. Every entry
 * goes through Description, which sets Jotunn's IsAdminOnly flag and attaches a range where one is
 * given.
 */
using BepInEx.Configuration;
using Jotunn.Configs;

namespace IxdaRen
{
    internal static class PluginConfig
    {
        /// <summary>
        /// Kept copies per character, limited to 1–200. The write path deletes copies beyond this
        /// count.
        /// </summary>
        public static ConfigEntry<int> BackupsToKeep;
        /// <summary>
        /// Minutes between dated copies of one character, 0–1440. With 30, rewrites at 10:00, 10:10
        /// and 10:35 leave copies only before the first and the last.
        /// </summary>
        public static ConfigEntry<int> BackupIntervalMinutes;
        /// <summary>
        /// Off by default, so an account may join with any number of characters until this is set
        /// to true.
        /// </summary>
        public static ConfigEntry<bool> OneCharacterPerAccount;

        public static ConfigEntry<float> ServerCopyTimeoutSeconds;
        public static ConfigEntry<float> InventorySendSeconds;
        public static ConfigEntry<float> SkillSendSeconds;
        public static ConfigEntry<float> IdleSendSeconds;
        public static ConfigEntry<int> FullSaveMinutes;
        /// <summary>
        /// Free-form text parsed only when a character with no server copy joins. Empty or
        /// whitespace means closed, and an unparsable value is also treated as closed by the
        /// server.
        /// </summary>
        public static ConfigEntry<string> ImportUntil;

        public static void Bind(ConfigFile cfg)
        {
            // The call order is section, key, default and description. The default applies only
            // when the file has no value for the key yet.
            BackupsToKeep = cfg.Bind("Server", "BackupsToKeep", 25, Description(
                "Сколько датированных копий хранить на персонажа в characters_local/backups/<файл>/. " +
                "Копия снимается перед перезаписью файла сервером, лишние старые удаляются.",
                new AcceptableValueRange<int>(1, 200)));
            BackupIntervalMinutes = cfg.Bind("Server", "BackupIntervalMinutes", 30, Description(
                "Не чаще одной копии на персонажа за столько минут; перезаписи между ними копий не создают. " +
                "0 — копия перед каждой перезаписью.",
                new AcceptableValueRange<int>(0, 1440)));
            OneCharacterPerAccount = cfg.Bind("Server", "OneCharacterPerAccount", false, Description(
                "true — аккаунт Steam, у которого уже есть персонаж на сервере, не может зайти другим " +
                "(администраторы из adminlist.txt — могут)."));
            ImportUntil = cfg.Bind("Import", "ImportUntil", "", Description(
                "До какого момента (время сервера, формат yyyy-MM-dd HH:mm) сервер принимает персонажей, уже игравших в других мирах: " +
                "при первом входе такой персонаж очищается — вещи, рецепты, станции, материалы, сила Форсакена и еда сбрасываются, навыки, внешность и трофеи остаются. " +
                "Пусто — перенос закрыт, принимаются только новые персонажи."));

            ServerCopyTimeoutSeconds = cfg.Bind("Client", "ServerCopyTimeoutSeconds", 30f, Description(
                "Сколько секунд клиент ждёт копию персонажа от сервера, прежде чем отключиться с ошибкой.",
                new AcceptableValueRange<float>(5f, 120f)));
            // Minimum gap, 0.1–5 s, between state sends that follow an inventory change.
            InventorySendSeconds = cfg.Bind("Client", "InventorySendSeconds", 0.25f, Description(
                "Не чаще чем раз в столько секунд клиент отправляет серверу состояние игрока после изменения инвентаря. " +
                "Чем меньше, тем уже окно для дюпа через вылет.",
                new AcceptableValueRange<float>(0.1f, 5f)));
            SkillSendSeconds = cfg.Bind("Client", "SkillSendSeconds", 5f, Description(
                "То же после роста навыков (навыки растут при каждом ударе, поэтому реже).",
                new AcceptableValueRange<float>(1f, 60f)));
            IdleSendSeconds = cfg.Bind("Client", "IdleSendSeconds", 30f, Description(
                "Раз в столько секунд состояние отправляется и без изменений (место игрока, еда).",
                new AcceptableValueRange<float>(5f, 600f)));
            // 0 switches the mod's periodic full saves off, and 60 is the largest allowed gap.
            FullSaveMinutes = cfg.Bind("Client", "FullSaveMinutes", 10, Description(
                "Раз в столько минут клиент сохраняет персонажа целиком (карта, точка выхода), если что-то менялось. " +
                "Игра сама сохраняет раз в 30 минут и при выходе. 0 — только сохранения игры.",
                new AcceptableValueRange<int>(0, 60)));
        }

        /// <summary>
        /// Only some settings appear here, and the import window is shown as closed whenever
        /// ImportUntil is blank.
        /// </summary>
        public static string Describe()
        {
            return $"копий {BackupsToKeep.Value} (не чаще раза в {BackupIntervalMinutes.Value} мин), " +
                $"один персонаж на аккаунт: {(OneCharacterPerAccount.Value ? "да" : "нет")}, " +
                $"инвентарь каждые {InventorySendSeconds.Value} с, " +
                $"полное сохранение раз в {FullSaveMinutes.Value} мин, " +
                $"перенос: {(string.IsNullOrWhiteSpace(ImportUntil.Value) ? "закрыт" : "до " + ImportUntil.Value)}";
        }

        /// <summary>
        /// A null range leaves the value unconstrained, as the bool and string entries are.
        /// </summary>
        private static ConfigDescription Description(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
