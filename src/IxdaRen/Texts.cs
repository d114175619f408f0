/*
 * Maps the mod's own disconnect codes 7101–7105 to Russian messages for the player.
 * ErrSecondCharacter, for example, is sent as the Error RPC argument when the server refuses a
 * second character. Imported is a separate notice about what an import reset and what it kept.
 */
namespace IxdaRen
{
    internal static class Texts
    {
        public const int ErrSecondCharacter = 7101;
        public const int ErrHasProgress = 7102;
        public const int ErrServerCopyBroken = 7103;
        public const int ErrTimeout = 7104;
        public const int ErrImportFailed = 7105;
        public const string Imported = "Персонаж перенесён в новый мир: вещи, рецепты, сила Форсакена и еда сброшены, навыки сохранены.";

        /// <summary>
        /// Every code not listed returns null, including the game's own connection statuses.
        /// </summary>
        public static string ForCode(int code)
        {
            switch (code)
            {
                case ErrSecondCharacter:
                    return "На сервере «Вереск» у вашего аккаунта уже есть персонаж. Войдите им.";
                // Covers a character with progress elsewhere, no server copy and no import offer.
                case ErrHasProgress:
                    return "Этот персонаж уже играл в другом мире, а на сервере «Вереск» его нет, и перенос персонажей закрыт. "
                        + "Создайте нового персонажа для сервера.";
                case ErrServerCopyBroken:
                    return "Не удалось прочитать копию персонажа с сервера. Сообщите администратору; ваш файл не изменён.";
                case ErrTimeout:
                    return "Сервер не прислал персонажа вовремя. Попробуйте зайти ещё раз.";
                case ErrImportFailed:
                    return "Не удалось перенести персонажа. Зайдите им в любой мир Valheim 1.0.20"
                        + " (например, в одиночную игру), выйдите и попробуйте снова — или создайте нового персонажа.";
                default:
                    return null;
            }
        }
    }
}
