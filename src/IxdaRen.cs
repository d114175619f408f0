/*
 * Supports a server that keeps character files per account. It builds and parses
 * account_playername file names, resolves a user's query to one file, and moves large payloads as
 * deflated chunks that a Reassembler joins per sender and message id. Backup names are timestamps
 * whose ordinal order is their time order, so BackupPlan can tell when a copy is due and which old
 * ones to delete. Player data is a versioned binary record that PlayerDataStrip, PlayerDataView
 * and ProfileFile read against the same version constants. LiveLedger compares sequence numbers to
 * keep a live snapshot only while it is newer than the disk copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IxdaRen.Core
{
    /// <summary>File names of the form account_playername.</summary>
    public static class CharacterFileName
    {
        /// <summary>
        /// Sanitize turns each of these and every control character into '_', so the resulting name
        /// holds no path separator and no dot.
        /// </summary>
        private static readonly char[] Invalid = { '/', '\\', ':', '*', '?', '"', '<', '>', '|', '\0', '.' };
        /// <summary>
        /// BelongsTo treats any file name containing this marker as a backup, wherever the marker
        /// stands in the name.
        /// </summary>
        public const string BackupMarker = "_backup_";

        /// <summary>Numeric host ids get the "Steam_" prefix, anything else is sanitized as it is.</summary>
        public static string Account(string hostName)
        {
            // A null or empty host gives the fixed account "Unknown". A host made only of digits,
            // e.g. "12345", becomes "Steam_12345" without sanitizing, because digits never need
            // replacing.
            if (string.IsNullOrEmpty(hostName)) return "Unknown";
            return hostName.All(char.IsDigit) ? "Steam_" + hostName : Sanitize(hostName);
        }

        /// <summary>
        /// The player name is lowercased before sanitizing, so "Bob" on host "12345" gives
        /// "Steam_12345_bob". CharacterQuery.Resolve relies on this when it lowercases a query. A
        /// null player name leaves a trailing underscore.
        /// </summary>
        public static string For(string hostName, string playerName)
        {
            return Account(hostName) + "_" + Sanitize((playerName ?? "").ToLowerInvariant());
        }

        /// <summary>What one account owns on the server, excluding its backups</summary>
        public static bool BelongsTo(string fileName, string account)
        {
            // The prefix includes the underscore and uses ordinal comparison, so account "Steam_1"
            // does not claim "Steam_12_x".
            return fileName != null
                && fileName.StartsWith(account + "_", StringComparison.Ordinal)
                && fileName.IndexOf(BackupMarker, StringComparison.Ordinal) < 0;
        }

        /// <summary>
        /// Underscores are kept, which is why AccountOf splits non-Steam names at the last
        /// underscore; e.g. "a.b:c" becomes "a_b_c".
        /// </summary>
        private static string Sanitize(string value)
        {
            var builder = new StringBuilder(value.Length);
            foreach (var ch in value)
                builder.Append(Array.IndexOf(Invalid, ch) >= 0 || char.IsControl(ch) ? '_' : ch);
            return builder.ToString();
        }
    }

    /// <summary>
    /// Resolves user input against names built by CharacterFileName.For and reports failure through
    /// an error text instead of an exception.
    /// </summary>
    public static class CharacterQuery
    {
        /// <summary>
        /// Picks a character out of a folder listing: an exact file name first, otherwise a player name.
        /// A leading "@" is dropped.
        /// </summary>
        public static string Resolve(IEnumerable<string> fileNames, string query, out string error)
        {
            // The listing is materialized once because it is scanned twice: once for an exact
            // match and once by player name.
            var files = fileNames.ToList();
            var q = (query ?? "").Trim();
            error = null;
            // The "@" is removed before the empty check, so "@" alone is reported as no character
            // given.
            if (q.StartsWith("@", StringComparison.Ordinal)) q = q.Substring(1).Trim();
            if (q == "") { error = "не указан персонаж"; return null; }

            // An exact, case-sensitive file name wins even when other files share the same player
            // name.
            var file = files.FirstOrDefault(f => string.Equals(f, q, StringComparison.Ordinal));
            if (file != null) return file;

            // Player names are stored lowercased, so the query is lowercased to match. E.g. files
            // "Steam_1_bob" and "Steam_2_bob" with query "Bob" give two hits, and the error lists
            // both and asks for the @file form.
            var lower = q.ToLowerInvariant();
            var byName = files.Where(f => NameOf(f) == lower).ToList();
            if (byName.Count == 1) return byName[0];
            if (byName.Count > 1)
            {
                error = "персонажей с именем «" + q + "» несколько: " + string.Join(", ", byName) + "; укажите @файл";
                return null;
            }
            error = "персонаж «" + q + "» не найден";
            return null;
        }

        /// <summary>account_playername -> playername; other names are kept as they are.
        /// A Steam_id account is followed by the whole player name, any other account runs to the last underscore.</summary>
        public static string NameOf(string fileName)
        {
            // Strips the account and the underscore after it. "Steam_123_my_name" gives "my_name",
            // "host_a_b" gives "b", and a name without an underscore is returned whole.
            var account = AccountOf(fileName);
            return account != "" ? fileName.Substring(account.Length + 1) : fileName ?? "";
        }

        public static string AccountOf(string fileName)
        {
            // Splitting into at most three parts keeps every later underscore inside the player
            // name. A Steam account is recognized only when the second part is all digits.
            var parts = (fileName ?? "").Split(new[] { '_' }, 3);
            if (parts.Length == 3 && parts[0] == "Steam" && parts[1].All(char.IsDigit)) return parts[0] + "_" + parts[1];
            // Other names end their account at the last underscore. A name with no underscore, or
            // only a leading one, gives an empty account.
            var last = (fileName ?? "").LastIndexOf('_');
            return last > 0 ? fileName.Substring(0, last) : "";
        }
    }

    /// <summary>
    /// Deflate and Split prepare a payload for sending; Inflate reverses Deflate with a size cap.
    /// </summary>
    public static class Chunks
    {
        /// <summary>
        /// With this size, 450,000 bytes split into parts of 200,000, 200,000 and 50,000 bytes.
        /// </summary>
        public const int PartSize = 200_000;

        public static byte[] Deflate(byte[] data)
        {
            using (var memory = new MemoryStream())
            {
                // The deflate stream must be disposed before ToArray so that its final block is
                // flushed. leaveOpen keeps the memory stream usable after that.
                using (var deflate = new DeflateStream(memory, CompressionLevel.Optimal, leaveOpen: true))
                    deflate.Write(data, 0, data.Length);
                return memory.ToArray();
            }
        }

        /// <summary>Limited decompression protects the server from a small message that inflates without bound.</summary>
        public static byte[] Inflate(byte[] data, int maxLength = 64 * 1024 * 1024)
        {
            using (var memory = new MemoryStream(data))
            using (var deflate = new DeflateStream(memory, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                var buffer = new byte[81920];
                int read;
                while ((read = deflate.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The check runs before each write, so the output never grows past maxLength;
                    // a payload of exactly maxLength bytes still passes.
                    if (output.Length + read > maxLength) throw new InvalidDataException("payload too large");
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }

        public static List<byte[]> Split(byte[] data, int partSize = PartSize)
        {
            var parts = new List<byte[]>();
            // Null or empty input yields no parts rather than one empty part.
            if (data == null || data.Length == 0) return parts;
            for (var offset = 0; offset < data.Length; offset += partSize)
            {
                // Only the last part can be shorter than partSize.
                var part = new byte[Math.Min(partSize, data.Length - offset)];
                Buffer.BlockCopy(data, offset, part, 0, part.Length);
                parts.Add(part);
            }
            return parts;
        }
    }

    /// <summary>
    /// Collects numbered chunks of the same message from one sender; unfinished messages expire.
    /// </summary>
    public sealed class Reassembler
    {
        /// <summary>
        /// Measured in the same clock as the now argument of Add. The deadline is fixed when the
        /// first part arrives and later parts do not extend it.
        /// </summary>
        public const double ExpirySeconds = 60;
        /// <summary>
        /// Bounds one message; with the default PartSize that is at most 80,000,000 bytes before
        /// inflation.
        /// </summary>
        public const int MaxParts = 400;

        private sealed class Entry
        {
            public int Total;
            public double Expires;
            /// <summary>
            /// Sorted by part index, so the message is joined in index order whatever order the
            /// parts arrived in. A repeated index overwrites the earlier part.
            /// </summary>
            public readonly SortedDictionary<int, byte[]> Parts = new SortedDictionary<int, byte[]>();
        }

        /// <summary>
        /// Keyed by sender, a colon and the message id.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

        /// <summary>Returns the whole message once all parts have arrived, otherwise null</summary>
        public byte[] Add(string sender, long messageId, int index, int total, byte[] part, double now)
        {
            // Expiry is checked only here, on every call and before the new part is handled, so
            // stale entries remain until the next Add.
            foreach (var key in _entries.Where(kv => kv.Value.Expires < now).Select(kv => kv.Key).ToList())
                _entries.Remove(key);

            // A non-positive total is answered with an empty message before any validation or
            // storage.
            if (total <= 0) return Array.Empty<byte>();   // empty message
            // Throwing here leaves any existing entry for the message untouched.
            if (total > MaxParts || index < 0 || index >= total || part == null)
                throw new InvalidDataException("bad part " + index + "/" + total);

            var messageKey = sender + ":" + messageId;
            if (!_entries.TryGetValue(messageKey, out var entry))
            {
                entry = new Entry { Total = total, Expires = now + ExpirySeconds };
                _entries[messageKey] = entry;
            }
            // All parts of one message must announce the same total. A mismatch throws, and the
            // entry stays until it completes or expires.
            if (entry.Total != total) throw new InvalidDataException("part count changed for message " + messageId);

            entry.Parts[index] = part;
            // Each index was checked against total, so when the number of distinct indexes reaches
            // Total, every index from 0 to Total-1 is present.
            if (entry.Parts.Count < entry.Total) return null;

            // The entry is removed before joining, so a late duplicate part would start a new
            // entry with a fresh deadline.
            _entries.Remove(messageKey);
            return entry.Parts.Values.SelectMany(p => p).ToArray();
        }

        /// <summary>Discards all pending parts of a departed player</summary>
        public void Forget(string sender)
        {
            // The keys are copied into a list first because the dictionary cannot be changed while
            // it is enumerated.
            foreach (var key in _entries.Keys.Where(k => k.StartsWith(sender + ":", StringComparison.Ordinal)).ToList())
                _entries.Remove(key);
        }

        /// <summary>
        /// Includes expired messages until the next Add prunes them.
        /// </summary>
        public int Count { get { return _entries.Count; } }
    }

    /// <summary>Backups are timestamped files, each one written once.</summary>
    public static class BackupPlan
    {
        /// <summary>"2025-08-04T14-37-12" sorts the same as the clock - the list orders itself</summary>
        public const string Format = "yyyy-MM-ddTHH-mm-ss";

        /// <summary>
        /// Returns the bare stamp when it is free, otherwise the first free numbered form, stamp-2,
        /// then stamp-3 and so on. The loop ends because existing is finite.
        /// </summary>
        public static string NameFor(DateTime now, ICollection<string> existing)
        {
            var stamp = now.ToString(Format, CultureInfo.InvariantCulture);
            if (!existing.Contains(stamp)) return stamp;
            for (var n = 2; ; n++)
                if (!existing.Contains(stamp + "-" + n)) return stamp + "-" + n;
        }

        /// <summary>
        /// Due when there is no backup yet, when the newest one lies in the future (the clock moved backwards),
        /// or when the interval has passed since the newest one.
        /// </summary>
        public static bool IsDue(IEnumerable<string> existing, DateTime now, int intervalMinutes)
        {
            // A non-positive interval makes a backup due on every call.
            if (intervalMinutes <= 0) return true;
            // Names that do not start with a timestamp are ignored. When none are left,
            // DateTime.MinValue stands for no backup.
            var newest = existing.Select(ParseTime).Where(t => t.HasValue).Select(t => t.Value).DefaultIfEmpty(DateTime.MinValue).Max();
            if (newest == DateTime.MinValue) return true;
            if (newest > now) return true;   // from the future - better a copy too early than none
            // E.g. with an interval of 60, a newest backup 59 minutes old is not due, while one
            // exactly 60 minutes old is.
            return now - newest >= TimeSpan.FromMinutes(intervalMinutes);
        }

        /// <summary>Oldest first; <paramref name="keep"/> of the newest survive</summary>
        public static List<string> ToDelete(IEnumerable<string> existing, int keep)
        {
            // The ordinal order of timestamp names is their time order, so the first entries are
            // the oldest. Names without a timestamp are never returned.
            var all = existing.Where(n => ParseTime(n).HasValue).OrderBy(n => n, StringComparer.Ordinal).ToList();
            // A keep below 1 is raised to 1, so the newest backup always survives. E.g. 5 backups
            // with keep 3 give extra 2, and the two oldest are returned.
            var extra = all.Count - Math.Max(1, keep);
            return extra > 0 ? all.Take(extra).ToList() : new List<string>();
        }

        public static DateTime? ParseTime(string name)
        {
            // Only the first Format.Length characters are parsed, so the numbered names from
            // NameFor, or anything appended after the stamp, still parse.
            if (name == null || name.Length < Format.Length) return null;
            return DateTime.TryParseExact(name.Substring(0, Format.Length), Format,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) ? (DateTime?)time : null;
        }
    }

    /// <summary>Imports are allowed up to a configured moment; no moment means closed.</summary>
    public static class ImportWindow
    {
        public const string Format = "yyyy-MM-dd HH:mm";

        public static DateTime? ParseUntil(string value)
        {
            // A blank or missing value means no window, which IsOpen treats as closed. A non-blank
            // value that does not match Format throws instead of closing silently.
            if (string.IsNullOrWhiteSpace(value)) return null;
            if (DateTime.TryParseExact(value.Trim(), Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var until))
                return until;
            throw new FormatException("ImportUntil '" + value + "': expected yyyy-MM-dd HH:mm");
        }

        public static bool IsOpen(DateTime? until, DateTime now)
        {
            // The bound is inclusive with minute precision: with until 18:00, a now of 18:00:00 is
            // open but 18:00:30 is closed.
            return until.HasValue && now <= until.Value;
        }
    }

    /// <summary>
    /// LiveLedger compares snapshots by Sequence everywhere except in Drop.
    /// </summary>
    public sealed class LiveSnapshot
    {
        public long Sequence { get; }
        public byte[] PlayerData { get; }
        public LiveSnapshot(long sequence, byte[] playerData) { Sequence = sequence; PlayerData = playerData; }
    }

    /// <summary>
    /// Holds the sequence the disk copy has reached and at most one newer live snapshot. No method
    /// moves StoredSequence backwards.
    /// </summary>
    public sealed class LiveLedger
    {
        /// <summary>How far the character file on the disk already is</summary>
        public long StoredSequence { get; private set; }
        /// <summary>Live, but not yet written to the disk; superseded by any newer one</summary>
        public LiveSnapshot Pending { get; private set; }

        /// <summary>Ordinary save - take over what the normal path stored</summary>
        public bool OnFullSave(long sequence)
        {
            // A stale or repeated save is rejected and leaves the state unchanged.
            if (sequence <= StoredSequence) return false;
            StoredSequence = sequence;
            // Only a pending snapshot that is not newer than the save is obsolete. E.g. stored 5,
            // pending 7 and a save of 6 move stored to 6 and keep pending 7.
            if (Pending != null && Pending.Sequence <= sequence) Pending = null;
            return true;
        }

        public bool OnLive(LiveSnapshot snapshot)
        {
            // Refuses a snapshot the disk already has and one that is not newer than the current
            // pending one, so only the newest live data is kept.
            if (snapshot == null || snapshot.Sequence <= StoredSequence) return false;
            if (Pending != null && snapshot.Sequence <= Pending.Sequence) return false;   // a reordered old packet
            Pending = snapshot;
            return true;
        }

        public LiveSnapshot TakePending()
        {
            // Pending stays in place. The caller reports the outcome afterwards with MarkApplied
            // after a write or with Drop when giving up.
            return Pending;
        }

        public void MarkApplied(LiveSnapshot snapshot)
        {
            // Pending is cleared only if the applied snapshot covers it, so a newer snapshot that
            // arrived during the write stays pending.
            if (snapshot.Sequence > StoredSequence) StoredSequence = snapshot.Sequence;
            if (Pending != null && Pending.Sequence <= snapshot.Sequence) Pending = null;
        }

        public void Drop(LiveSnapshot snapshot)
        {
            // Reference equality clears only the very snapshot that was taken, not a newer one
            // that replaced it meanwhile.
            if (ReferenceEquals(Pending, snapshot)) Pending = null;
        }
    }

    /// <summary>
    /// Reads and writes follow one fixed field order. Every skipped or copied field must be
    /// consumed exactly, or all later fields are read at the wrong offset.
    /// </summary>
    public static class PlayerDataStrip
    {
        /// <summary>
        /// Any other version of the record, its inventory or its skills throws rather than being
        /// read with the wrong layout. PlayerDataView checks the same constants.
        /// </summary>
        public const int SupportedVersion = 34;
        public const int InventoryVersion = 110;
        public const int SkillsVersion = 2;
        /// <summary>
        /// No byte order mark. The reader and writer use this encoding for their length-prefixed
        /// strings.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>Custom data keys that are not carried over.</summary>
        public static readonly string[] DroppedCustomData = { "eaqs_backup" };

        /// <summary>
        /// Written into the reset character in place of the stored values.
        /// </summary>
        public const float BaseHealth = 25f;
        public const float BaseStamina = 75f;
        public const float NoDeath = 999999f;

        /// <summary>
        /// Resets health, stamina, guardian power, inventory, known recipes, stations, materials and foods;
        /// everything else is copied as it is.
        /// </summary>
        public static byte[] Strip(byte[] playerData)
        {
            // Fewer than four bytes cannot even hold the version.
            if (playerData == null || playerData.Length < 4) throw new InvalidDataException("no player data");
            using (var source = new MemoryStream(playerData))
            using (var reader = new BinaryReader(source, Utf8))
            using (var target = new MemoryStream(playerData.Length))
            using (var writer = new BinaryWriter(target, Utf8))
            {
                var version = reader.ReadInt32();
                if (version != SupportedVersion)
                    throw new InvalidDataException($"player data version {version}, expected {SupportedVersion}");
                // The old values are read only to advance past them.
                reader.ReadSingle(); reader.ReadSingle(); reader.ReadSingle(); reader.ReadSingle(); // maxHealth, health, maxStamina, timeSinceDeath
                reader.ReadString();            // guardianPower
                reader.ReadSingle();            // guardianCooldown

                // Inventory, recipes, stations and materials are consumed here and written out
                // below as empty lists.
                SkipInventory(reader);

                SkipStrings(reader);            // knownRecipes
                SkipPairs(reader, () => { reader.ReadString(); reader.ReadInt32(); }); // knownStations
                SkipStrings(reader);            // knownMaterials

                // The output is built from scratch. From here on, reads and writes interleave so
                // that copied sections keep their source order.
                writer.Write(SupportedVersion);
                writer.Write(BaseHealth);       // maxHealth
                writer.Write(BaseHealth);       // health
                writer.Write(BaseStamina);      // maxStamina
                writer.Write(NoDeath);          // timeSinceDeath
                writer.Write(""); writer.Write(0f); // no guardian power or cooldown

                // An empty inventory is its version followed by a UInt16 count of zero, the same
                // shape SkipInventory reads.
                writer.Write(InventoryVersion); // empty inventory
                writer.Write((ushort)0);
                // Each list count is an Int32, as ReadCount expects.
                writer.Write(0);                // knownRecipes
                writer.Write(0);                // knownStations
                writer.Write(0);                // knownMaterials

                CopyStrings(reader, writer);    // shownTutorials
                CopyStrings(reader, writer);    // uniques
                CopyStrings(reader, writer);    // trophies
                CopyStrings(reader, writer);    // known biomes
                CopyPairs(reader, writer, () => { writer.Write(reader.ReadString()); writer.Write(reader.ReadString()); }); // known texts
                writer.Write(reader.ReadString()); writer.Write(reader.ReadString()); // startSeed, deathPos
                // Six single values are copied unchanged.
                for (var i = 0; i < 6; i++) writer.Write(reader.ReadSingle());
                writer.Write(reader.ReadInt32());   // beard
                // Foods come after the copied sections, so they are skipped at this point and
                // replaced by an empty list.
                SkipPairs(reader, () => { reader.ReadString(); reader.ReadSingle(); }); // foods
                writer.Write(0);                    // no foods
                // Only skills version 2 is accepted. Each entry is copied as an Int32 and two
                // singles.
                var skillsVersion = reader.ReadInt32();
                if (skillsVersion != SkillsVersion)
                    throw new InvalidDataException($"skills version {skillsVersion}, expected {SkillsVersion}");
                writer.Write(SkillsVersion);
                CopyPairs(reader, writer, () => { writer.Write(reader.ReadInt32()); writer.Write(reader.ReadSingle()); writer.Write(reader.ReadSingle()); });

                // Custom data without the dropped keys
                var count = ReadCount(reader);
                // Kept pairs are buffered because the output count must be written before them.
                // E.g. three entries, one of them dropped, give a count of 2.
                var kept = new List<string[]>();
                for (var i = 0; i < count; i++)
                {
                    var key = reader.ReadString();
                    var value = reader.ReadString();
                    if (Array.IndexOf(DroppedCustomData, key) < 0)
                        kept.Add(new[] { key, value });
                }
                writer.Write(kept.Count);
                foreach (var pair in kept) { writer.Write(pair[0]); writer.Write(pair[1]); }

                // Everything after the custom data is copied byte for byte.
                var rest = reader.ReadBytes((int)(source.Length - source.Position));
                writer.Write(rest);
                // Flushes the writer so that its buffered output is in the stream before ToArray.
                writer.Flush();
                return target.ToArray();
            }
        }

        /// <summary>
        /// Only advances the reader. Each item is an Int32, three bytes, a flags byte, optional
        /// fields by flag bit, custom pairs and a final byte.
        /// </summary>
        private static void SkipInventory(BinaryReader reader)
        {
            var version = reader.ReadInt32();
            if (version != InventoryVersion)
                throw new InvalidDataException($"inventory version {version}, expected {InventoryVersion}");
            var count = reader.ReadUInt16();
            for (var i = 0; i < count; i++)
            {
                reader.ReadInt32();
                reader.ReadBytes(3);
                var flags = reader.ReadByte();
                if ((flags & 4) != 0) reader.ReadUInt16();      // quality
                if ((flags & 8) != 0) reader.ReadUInt16();      // stack
                if ((flags & 16) != 0) reader.ReadInt32();      // durability
                if ((flags & 32) != 0) { reader.ReadInt64(); reader.ReadString(); } // crafter
                if ((flags & 64) != 0) reader.ReadInt32();
                // Bit 128 adds custom string pairs whose count takes one or two bytes.
                var customs = (flags & 128) != 0 ? ReadNumItems(reader) : 0;
                for (var j = 0; j < customs; j++) { reader.ReadString(); reader.ReadString(); }
                reader.ReadByte();
            }
        }

        /// <summary>One byte, or two when the high bit of the first is set.</summary>
        private static int ReadNumItems(BinaryReader reader)
        {
            var first = reader.ReadByte();
            // E.g. 0x05 gives 5, while 0x81 followed by 0x2C gives (1 << 8) | 0x2C = 300. The
            // largest count is 32767.
            return (first & 128) != 0 ? ((first & 127) << 8) | reader.ReadByte() : first;
        }

        /// <summary>
        /// A string list uses the same Int32 count as SkipPairs.
        /// </summary>
        private static void SkipStrings(BinaryReader reader) { SkipPairs(reader, () => reader.ReadString()); }

        private static void SkipPairs(BinaryReader reader, Action skipOne)
        {
            var count = ReadCount(reader);
            for (var i = 0; i < count; i++) skipOne();
        }

        private static void CopyStrings(BinaryReader reader, BinaryWriter writer)
        {
            CopyPairs(reader, writer, () => writer.Write(reader.ReadString()));
        }

        private static void CopyPairs(BinaryReader reader, BinaryWriter writer, Action copyOne)
        {
            var count = ReadCount(reader);
            // The count is written before the elements, so copyOne must write exactly one element
            // per call.
            writer.Write(count);
            for (var i = 0; i < count; i++) copyOne();
        }

        /// <summary>A lying count must not let this eat the whole file into a list.</summary>
        private static int ReadCount(BinaryReader reader)
        {
            var count = reader.ReadInt32();
            // Rejecting negatives and anything above one million bounds the loop before any
            // element is read.
            if (count < 0 || count > 1000000) throw new InvalidDataException("implausible count " + count);
            return count;
        }
    }

    /// <summary>
    /// Filled by PlayerDataView.ReadInventory. Stack and Quality default to 1 when their flag bit
    /// is absent.
    /// </summary>
    public sealed class ItemInfo
    {
        public int PrefabHash;
        public int Stack;
        public int Quality;
        public bool Equipped;
        public int X, Y;
    }

    /// <summary>
    /// One stored entry, read and written back by WithSkills in the order Type, Level, Accumulator.
    /// </summary>
    public sealed class SkillInfo
    {
        public int Type;
        public float Level;
        public float Accumulator;
    }

    /// <summary>
    /// A read view of player data, with the offsets of the guardian power and of the skill list
    /// so that both can be replaced.
    /// </summary>
    public sealed class PlayerDataView
    {
        public float MaxHealth, Health, MaxStamina, TimeSinceDeath, GuardianCooldown;
        public readonly List<ItemInfo> Items = new List<ItemInfo>();
        public readonly List<string> Trophies = new List<string>();
        public readonly List<string> Biomes = new List<string>();
        public readonly List<KeyValuePair<string, float>> Foods = new List<KeyValuePair<string, float>>();
        /// <summary>
        /// Only the counts are kept, not the entries.
        /// </summary>
        public int KnownRecipes, KnownStations, KnownMaterials;
        /// <summary>guardianPower is a length-prefixed string; replacing it shifts the rest of the data</summary>
        public int PowerStart, PowerEnd;
        /// <summary>
        /// PowerStart to PowerEnd spans the string's length prefix and its text, and the four-byte
        /// cooldown follows PowerEnd.
        /// </summary>
        public string GuardianPower = "";
        public readonly List<SkillInfo> Skills = new List<SkillInfo>();
        /// <summary>
        /// SkillsStart points at the skills version Int32 and SkillsEnd just past the last entry;
        /// WithSkills replaces exactly this span.
        /// </summary>
        public int SkillsStart, SkillsEnd;
        /// <summary>
        /// A repeated key keeps its last value.
        /// </summary>
        public readonly Dictionary<string, string> CustomData = new Dictionary<string, string>();

        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        public static PlayerDataView Parse(byte[] data)
        {
            if (data == null || data.Length < 4) throw new InvalidDataException("no player data");
            var view = new PlayerDataView();
            using (var source = new MemoryStream(data))
            using (var reader = new BinaryReader(source, Utf8))
            {
                var version = reader.ReadInt32();
                if (version != PlayerDataStrip.SupportedVersion)
                    throw new InvalidDataException($"player data version {version}, expected {PlayerDataStrip.SupportedVersion}");
                view.MaxHealth = reader.ReadSingle();
                view.Health = reader.ReadSingle();
                view.MaxStamina = reader.ReadSingle();
                view.TimeSinceDeath = reader.ReadSingle();
                // After the Int32 version and four singles, this offset is always 20.
                view.PowerStart = (int)source.Position;
                view.GuardianPower = reader.ReadString();
                view.PowerEnd = (int)source.Position;
                view.GuardianCooldown = reader.ReadSingle();

                ReadInventory(reader, view.Items);
                // Recipes, stations and materials are consumed and only counted.
                view.KnownRecipes = Skip(reader, () => reader.ReadString());
                view.KnownStations = Skip(reader, () => { reader.ReadString(); reader.ReadInt32(); });
                view.KnownMaterials = Skip(reader, () => reader.ReadString());
                Skip(reader, () => reader.ReadString());                       // shownTutorials
                Skip(reader, () => reader.ReadString());                       // uniques
                Read(reader, () => view.Trophies.Add(reader.ReadString()));
                Read(reader, () => view.Biomes.Add(reader.ReadString()));      // known biomes
                Skip(reader, () => { reader.ReadString(); reader.ReadString(); }); // known texts
                reader.ReadString(); reader.ReadString();                      // startSeed, deathPos
                for (var i = 0; i < 6; i++) reader.ReadSingle();
                reader.ReadInt32();                                            // beard
                // Arguments are evaluated left to right, so the name is read before its value, in
                // stored order.
                Read(reader, () => view.Foods.Add(new KeyValuePair<string, float>(reader.ReadString(), reader.ReadSingle())));

                view.SkillsStart = (int)source.Position;
                var skillsVersion = reader.ReadInt32();
                if (skillsVersion != PlayerDataStrip.SkillsVersion) throw new InvalidDataException($"skills version {skillsVersion}");
                // Initializer members run in written order, matching the stored Type, Level,
                // Accumulator.
                Read(reader, () => view.Skills.Add(new SkillInfo
                {
                    Type = reader.ReadInt32(), Level = reader.ReadSingle(), Accumulator = reader.ReadSingle()
                }));
                view.SkillsEnd = (int)source.Position;

                // The key expression is evaluated before the assigned value, so key and value are
                // read in stored order.
                Read(reader, () => view.CustomData[reader.ReadString()] = reader.ReadString());
            }
            return view;
        }

        /// <summary>
        /// A copy of the data with guardianPower replaced and its cooldown reset; null writes an empty power.
        /// </summary>
        public static byte[] WithGuardianPower(byte[] data, string power)
        {
            // Parsing the whole record checks every version and count before splicing, and it
            // yields the offsets.
            var view = Parse(data);
            using (var target = new MemoryStream(data.Length))
            using (var writer = new BinaryWriter(target, Utf8))
            {
                // E.g. with PowerStart 20 and an empty stored power (one prefix byte), PowerEnd is
                // 21, the old cooldown fills bytes 21 to 24, and copying resumes at 25.
                writer.Write(data, 0, view.PowerStart);
                // Written with its own length prefix, so a longer or shorter power shifts
                // everything after it.
                writer.Write(power ?? "");
                writer.Write(0f);                      // a fresh cooldown
                var after = view.PowerEnd + 4;         // past the old cooldown
                writer.Write(data, after, data.Length - after);
                writer.Flush();
                return target.ToArray();
            }
        }

        /// <summary>
        /// A copy of the data with the whole skill list replaced; what comes before and after it is carried over verbatim.
        /// </summary>
        public static byte[] WithSkills(byte[] data, Func<List<SkillInfo>, List<SkillInfo>> change)
        {
            var view = Parse(data);
            // The callback gets a new list of the parsed entries, and whatever list it returns is
            // written. Returning the same list after changing it is fine.
            var skills = change(new List<SkillInfo>(view.Skills));
            using (var target = new MemoryStream(data.Length))
            using (var writer = new BinaryWriter(target, Utf8))
            {
                // Copies everything before the skills version verbatim, then writes a fresh
                // version, count and entries, then copies everything from SkillsEnd on, custom
                // data included.
                writer.Write(data, 0, view.SkillsStart);
                writer.Write(PlayerDataStrip.SkillsVersion);
                writer.Write(skills.Count);
                foreach (var s in skills) { writer.Write(s.Type); writer.Write(s.Level); writer.Write(s.Accumulator); }
                writer.Write(data, view.SkillsEnd, data.Length - view.SkillsEnd);
                writer.Flush();
                return target.ToArray();
            }
        }

        /// <summary>One skill set to a level, the others copied verbatim. 0 removes it from the list.</summary>
        public static byte[] WithSkillLevel(byte[] data, int type, float level)
        {
            // NaN fails every comparison, so it needs its own check.
            if (level < 0f || level > 100f || float.IsNaN(level)) throw new ArgumentOutOfRangeException("level", "0..100");
            return WithSkills(data, list =>
            {
                // Every entry of this type is removed. A level above zero then adds one entry at
                // the end of the list with a zero accumulator.
                list.RemoveAll(s => s.Type == type);
                if (level > 0f) list.Add(new SkillInfo { Type = type, Level = level, Accumulator = 0 });
                return list;
            });
        }

        /// <summary>
        /// Same item layout as PlayerDataStrip.SkipInventory. It keeps position, stack, quality and
        /// the equipped bit, and with bit 64 the Int32 read into PrefabHash.
        /// </summary>
        private static void ReadInventory(BinaryReader reader, List<ItemInfo> items)
        {
            var version = reader.ReadInt32();
            if (version != PlayerDataStrip.InventoryVersion)
                throw new InvalidDataException($"inventory version {version}");
            var count = reader.ReadUInt16();
            for (var i = 0; i < count; i++)
            {
                var item = new ItemInfo { Stack = 1, Quality = 1 };
                reader.ReadInt32();
                item.X = reader.ReadByte();
                item.Y = reader.ReadByte();
                reader.ReadByte();
                var flags = reader.ReadByte();
                item.Equipped = (flags & 2) != 0;
                if ((flags & 4) != 0) item.Quality = reader.ReadUInt16();
                if ((flags & 8) != 0) item.Stack = reader.ReadUInt16();
                if ((flags & 16) != 0) reader.ReadInt32();                     // durability
                if ((flags & 32) != 0) { reader.ReadInt64(); reader.ReadString(); } // crafter
                if ((flags & 64) != 0) item.PrefabHash = reader.ReadInt32();
                // Same one- or two-byte count as PlayerDataStrip.ReadNumItems, inlined.
                var customs = (flags & 128) != 0
                    ? (reader.ReadByte() is var first && (first & 128) != 0 ? ((first & 127) << 8) | reader.ReadByte() : first)
                    : 0;
                for (var j = 0; j < customs; j++) { reader.ReadString(); reader.ReadString(); }
                reader.ReadByte();
                items.Add(item);
            }
        }

        /// <summary>
        /// Identical to Read; the name marks lists whose entries are not kept.
        /// </summary>
        private static int Skip(BinaryReader reader, Action one) { return Read(reader, one); }

        private static int Read(BinaryReader reader, Action one)
        {
            var count = reader.ReadInt32();
            // Same limit as PlayerDataStrip.ReadCount.
            if (count < 0 || count > 1000000) throw new InvalidDataException("implausible count " + count);
            for (var i = 0; i < count; i++) one();
            return count;
        }
    }

    /// <summary>
    /// Frame and Unframe wrap and unwrap the profile data. ReplacePlayerData edits the unframed
    /// data, whose final field is the player data.
    /// </summary>
    public static class ProfileFile
    {
        /// <summary>
        /// Framed profile: Int32 length, data, Int32 hash length, SHA-512 hash.
        /// </summary>
        public const int MaxDataLength = 64 * 1024 * 1024;

        public static byte[] Frame(byte[] data)
        {
            // Empty data is refused, so a framed file always carries a positive length that
            // Unframe accepts.
            if (data == null || data.Length == 0) throw new ArgumentException("empty profile data", "data");
            byte[] hash;
            // SHA-512 yields 64 bytes, so a frame is the data length plus 72 bytes.
            using (var sha = SHA512.Create()) hash = sha.ComputeHash(data);
            using (var memory = new MemoryStream(data.Length + hash.Length + 8))
            using (var writer = new BinaryWriter(memory))
            {
                writer.Write(data.Length);
                writer.Write(data);
                writer.Write(hash.Length);
                writer.Write(hash);
                writer.Flush();
                return memory.ToArray();
            }
        }

        public static byte[] Unframe(byte[] file)
        {
            if (file == null || file.Length < 4) throw new InvalidDataException("profile file too short");
            // Only the length and the data are read; the bytes after the data are left unread.
            var length = BitConverter.ToInt32(file, 0);
            // The length must be positive, at most MaxDataLength, and fit in the remaining bytes.
            // E.g. a 100-byte file allows at most 96.
            if (length <= 0 || length > MaxDataLength || length > file.Length - 4)
                throw new InvalidDataException("implausible profile length " + length);
            var data = new byte[length];
            Buffer.BlockCopy(file, 4, data, 0, length);
            return data;
        }

        /// <summary>
        /// Replaces the player data at the end of the profile data. Without current player data the profile must end
        /// with the "no player data" marker; otherwise its tail must match the current player data exactly.
        /// </summary>
        public static byte[] ReplacePlayerData(byte[] profileData, byte[] currentPlayerData, byte[] newPlayerData)
        {
            if (profileData == null || profileData.Length == 0) throw new ArgumentException("empty profile data", "profileData");
            if (newPlayerData == null || newPlayerData.Length == 0) throw new ArgumentException("empty player data", "newPlayerData");

            int keep;
            // With no current data, the profile must end in a single 0x00 byte, which is dropped.
            if (currentPlayerData == null)
            {
                if (profileData[profileData.Length - 1] != 0x00)
                    throw new InvalidDataException("profile does not end with 'no player data'");
                keep = profileData.Length - 1;
            }
            else
            {
                // E.g. current data of 1000 bytes in a 5000-byte profile gives trailer 1005 and
                // keep 3995. Byte 3995 must then be 0x01, the Int32 at 3996 must be 1000, and
                // bytes 4000 to 4999 must equal the current data.
                var trailerLength = currentPlayerData.Length + 5;   // byte hasData + int32 length + data
                keep = profileData.Length - trailerLength;
                // The checks short-circuit, so a negative keep throws before any array access.
                if (keep < 0 || profileData[keep] != 0x01
                    || BitConverter.ToInt32(profileData, keep + 1) != currentPlayerData.Length
                    || !TailEquals(profileData, keep + 5, currentPlayerData))
                {
                    throw new InvalidDataException("profile tail does not match the loaded player data");
                }
            }

            // The new trailer is 0x01, the Int32 length and then the data. Everything before keep
            // is copied unchanged.
            var result = new byte[keep + 5 + newPlayerData.Length];
            Buffer.BlockCopy(profileData, 0, result, 0, keep);
            result[keep] = 0x01;
            Buffer.BlockCopy(BitConverter.GetBytes(newPlayerData.Length), 0, result, keep + 1, 4);
            Buffer.BlockCopy(newPlayerData, 0, result, keep + 5, newPlayerData.Length);
            return result;
        }

        /// <summary>
        /// Non-empty, within the size limit, a plausible leading version, and no lower version than the stored copy.
        /// </summary>
        public static bool IsPlausiblePlayerData(byte[] stored, byte[] incoming)
        {
            // The size and a version between 1 and 10000 are checked first. A stored copy that is
            // null or shorter than four bytes imposes no version floor.
            if (incoming == null || incoming.Length < 4 || incoming.Length > MaxDataLength) return false;
            var version = BitConverter.ToInt32(incoming, 0);
            if (version <= 0 || version > 10000) return false;
            // E.g. stored version 34 accepts incoming 34 or 35 but rejects 33.
            return stored == null || stored.Length < 4 || version >= BitConverter.ToInt32(stored, 0);
        }

        private static bool TailEquals(byte[] data, int offset, byte[] expected)
        {
            // The offset plus expected.Length always fits, because keep was derived from that same
            // length.
            for (var i = 0; i < expected.Length; i++)
                if (data[offset + i] != expected[i]) return false;
            return true;
        }
    }
}
