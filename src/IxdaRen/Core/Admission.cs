using System.Collections.Generic;
using System.Linq;

namespace IxdaRen.Core
{
    /// <summary>What the server's answer carries as its sequence: a copy or none, and the import offer and its outcome.</summary>
    public enum LoadMode { Normal = 0, ImportAllowed = 1, Imported = 2, ImportFailed = 3 }

    /// <summary>What the client does with the server's answer.</summary>
    public enum JoinDecision { UseServerCopy, AcceptNew, Import, RefuseHasProgress }

    /// <summary>New-account and one-character rules evaluated where they are enforced.</summary>
    public static class Admission
    {
        /// <summary>
        /// A new character in a world that is not the server's: one character per account, administrators excepted.
        /// A character that already has a server copy is not "second" — it is reconnecting; the copy wins.
        /// </summary>
        public static bool IsSecondCharacter(bool oneCharacterPerAccount, bool isAdmin, bool hasServerCopy, string account,
            IEnumerable<string> existingFileNames)
        {
            // Any exemption ends the check before the folder is scanned.
            if (!oneCharacterPerAccount || isAdmin || hasServerCopy) return false;
            // Without a server copy this name has no file, so any file of the account belongs to a
            // different character.
            return existingFileNames.Any(n => CharacterFileName.BelongsTo(n, account));
        }

        /// <summary>
        /// What the client does with the server's answer to its copy. A server that sent its copy is decisive;
        /// a fresh character is accepted only while it has visited no world; a character with progress is
        /// imported when the server offered an import and refused otherwise.
        /// </summary>
        public static JoinDecision OnServerAnswer(bool serverSentCopy, LoadMode mode, bool firstSpawn, int worldDataCount)
        {
            // The server's copy overrides whatever the client holds.
            if (serverSentCopy) return JoinDecision.UseServerCopy;
            // First spawn with no world data means the character has never been played anywhere.
            if (firstSpawn && worldDataCount == 0) return JoinDecision.AcceptNew;
            // Only an ImportAllowed answer leads to import. Normal, Imported and ImportFailed
            // refuse a character with progress.
            return mode == LoadMode.ImportAllowed ? JoinDecision.Import : JoinDecision.RefuseHasProgress;
        }
    }
}
