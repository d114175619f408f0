/*
 * Runs only on a dedicated server and keeps one server-side character file per connecting account
 * and character name. A client must first announce a compatible version through OnHello, and
 * MayProceed refuses any connection that has not. OnPeerInfo enforces the one-character rule,
 * opens a Session keyed by the connection, and either sends the stored copy or a LoadMode saying
 * there is none and whether import is open. Full saves, live player-data states and imports arrive
 * in parts and are reassembled per connection. Full saves and imports are checked by loading them
 * with the game's own PlayerProfile under a temporary name before they replace the real file. Live
 * states wait in the session's LiveLedger until Flush splices them into the file on disconnect or
 * world save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using IxdaRen.Core;

namespace IxdaRen
{
    /// <summary>
    /// Server half. Sends each joining character its server copy, takes full saves and live states from the
    /// connected clients and writes them into the character files, keeping dated backups.
    /// </summary>
    internal static class ServerSide
    {
        /// <summary>
        /// Staging name for incoming files. A file X is first written as elralix-incoming_X.fch
        /// next to the real one, and IsTemporary recognises such names.
        /// </summary>
        private const string IncomingPrefix = "elralix-incoming_";
        private const string Extension = ".fch";

        /// <summary>true only on a dedicated server.</summary>
        public static bool Active
        {
            // A listen-server host fails this check even though it is a server.
            get { return ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated(); }
        }

        /// <summary>
        /// Binds the four handlers on this peer's own ZRpc, so each handler receives the connection
        /// that keys Sessions, Greeted and the reassembler.
        /// </summary>
        public static void Register(ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(Transport.RpcSave, OnSave);
            peer.m_rpc.Register<ZPackage>(Transport.RpcLive, OnLive);
            peer.m_rpc.Register<string>(Transport.RpcHello, OnHello);
            peer.m_rpc.Register<ZPackage>(Transport.RpcImport, OnImport);
        }

        // Peer + character name + player data of the server's copy + what the server has already taken back.
        private sealed class Session
        {
            public ZNetPeer Peer;
            /// <summary>
            /// Character file name without extension, as built by CharacterFileName.For. It is the
            /// key for PathOf and BackupFolder.
            /// </summary>
            public string FileName;
            /// <summary>Player data of the server's copy — used to rebuild the file around a live state.</summary>
            public byte[] StoredPlayerData;
            /// <summary>
            /// False until StoredPlayerData reflects the file on disk. Flush then reloads the file
            /// before splicing.
            /// </summary>
            public bool StoredKnown;
            /// <summary>
            /// Tracks the order of full saves and live states for this session, so that an older
            /// message cannot overwrite newer play.
            /// </summary>
            public readonly LiveLedger Ledger = new LiveLedger();
            /// <summary>Whether this connection was offered an import and the answer is still open; single use.</summary>
            public bool ImportOffered;
        }

        // Keyed by the connection.
        private static readonly Dictionary<ZRpc, Session> Sessions = new Dictionary<ZRpc, Session>();

        // Greeting: connections whose client announced a matching version.
        private static readonly HashSet<ZRpc> Greeted = new HashSet<ZRpc>();

        /// <summary>
        /// Gate for joining connections. Only connections that have already sent a matching hello
        /// pass; any other gets the ErrorVersion error and false.
        /// </summary>
        public static bool MayProceed(ZRpc rpc)
        {
            if (Greeted.Contains(rpc)) return true;
            var name = rpc.GetSocket()?.GetHostName() ?? "?";
            Plugin.Log.LogWarning("refused " + name + ": no IxdaRen " + Plugin.Version + " on the client");
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            return false;
        }

        private static void OnHello(ZRpc rpc, string version)
        {
            // A mismatching version is only logged. The connection stays out of Greeted, so
            // MayProceed later refuses it.
            if (VersionsMatch(version, Plugin.Version)) { Greeted.Add(rpc); return; }
            Plugin.Log.LogWarning(rpc.GetSocket()?.GetHostName() + ": client has IxdaRen " + version + ", server " + Plugin.Version);
        }

        // Resource-only changes keep the transfer format and need no install from players.
        private static bool VersionsMatch(string a, string b)
        {
            // Only the first two dot-separated parts must match. "1.4.0" and "1.4.7" pass, "1.4"
            // and "1.5" do not, and null or a one-part string never matches.
            var x = (a ?? "").Split('.');
            var y = (b ?? "").Split('.');
            return x.Length >= 2 && y.Length >= 2 && x[0] == y[0] && x[1] == y[1];
        }

        /// <summary>A peer has introduced itself: refuse a second character of the account, otherwise open its
        /// session and send it the server copy, or tell it that there is none.</summary>
        public static void OnPeerInfo(ZNet net, ZRpc rpc)
        {
            // A peer that has no uid or player name yet gets no session, and nothing is sent to
            // it.
            var peer = net.GetPeers().FirstOrDefault(p => p != null && p.m_rpc == rpc);
            if (peer == null || peer.m_uid == 0L || string.IsNullOrEmpty(peer.m_playerName)) return;
            var hostName = peer.m_socket.GetHostName();
            // The same host name and player name always yield the same file, so a reconnect finds
            // its earlier copy.
            var fileName = CharacterFileName.For(hostName, peer.m_playerName);
            var path = PathOf(fileName);
            try
            {
                Directory.CreateDirectory(Transport.CharacterFolder);
                // Having a server copy marks a reconnect, which the rule below always admits, and
                // it also picks which answer is sent.
                var hasServerCopy = File.Exists(path);
                var existing = Directory.GetFiles(Transport.CharacterFolder, "*" + Extension).Select(Path.GetFileNameWithoutExtension);
                if (Admission.IsSecondCharacter(PluginConfig.OneCharacterPerAccount.Value, net.IsAdmin(hostName), hasServerCopy,
                    CharacterFileName.Account(hostName), existing))
                {
                    Plugin.Log.LogInfo("refused " + fileName + ": the account already has a character");
                    rpc.Invoke("Error", Texts.ErrSecondCharacter);
                    // No session is created for a refused peer, so its disconnect has nothing to
                    // flush.
                    net.Disconnect(peer);
                    return;
                }
                var session = new Session { Peer = peer, FileName = fileName };
                // A second peer-info message on the same connection replaces the earlier session
                // and its ledger.
                Sessions[rpc] = session;
                if (!hasServerCopy)
                {
                    // The import offer is decided once, at join time. If the window closes later,
                    // the offer already made on this connection stands.
                    session.ImportOffered = ImportOpen();
                    var mode = session.ImportOffered ? LoadMode.ImportAllowed : LoadMode.Normal;
                    // With no copy, the sequence field carries the LoadMode and the payload is
                    // null. Transport then sends one empty part.
                    Transport.SendAsync(peer, Transport.RpcLoad, (int)mode, null);
                    Plugin.Log.LogInfo(fileName + ": no server copy, a new character may join" + (session.ImportOffered ? ", import open" : ""));
                    return;
                }
                // The client receives the file without its container framing. A sequence of 0
                // equals LoadMode.Normal.
                var copy = ProfileFile.Unframe(File.ReadAllBytes(path));
                Transport.SendAsync(peer, Transport.RpcLoad, 0L, copy);
                Plugin.Log.LogInfo(fileName + ": sent the server copy (" + copy.Length + " B)");
            }
            catch (Exception e) { Plugin.Log.LogError("join of " + fileName + ": " + e); }
        }

        /// <summary>Writes the leaving player's pending state and closes the session.</summary>
        public static void OnDisconnect(ZNetPeer peer)
        {
            if (peer?.m_rpc == null) return;
            // The greeting is dropped even for connections that never got a session.
            Greeted.Remove(peer.m_rpc);
            Session session;
            if (!Sessions.TryGetValue(peer.m_rpc, out session)) return;
            // Pending live state is written before the session is removed. The reassembler then
            // forgets this connection's unfinished parts.
            Flush(session, "disconnect");
            Sessions.Remove(peer.m_rpc);
            Reassembler.Forget(SenderOf(peer.m_rpc));
        }

        /// <summary>The connected session of a character name, or null.</summary>
        internal static ZNetPeer OnlinePeer(string fileName)
        {
            // Stale sessions whose socket is gone are skipped. The first connected match wins.
            var session = Sessions.Values.FirstOrDefault(x => x.FileName == fileName && x.Peer?.m_socket != null && x.Peer.m_socket.IsConnected());
            return session?.Peer;
        }

        internal static void Kick(ZNetPeer peer)
        {
            // Sending the error may throw on a dying connection. It is ignored so that Disconnect
            // still runs.
            try { peer.m_rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorDisconnected); }
            catch (Exception) { }
            ZNet.instance.Disconnect(peer);
        }

        /// <summary>Администрирование: меняет сохранённую копию персонажа средствами самой игры.
        /// При любой ошибке файл остаётся прежним.</summary>
        internal static void RewriteWithGame(string fileName, Action<PlayerProfile> change)
        {
            // The edit is applied to a staged copy, so the game's loader and writer never touch
            // the real file. The original is replaced only after Save succeeds and the result is
            // re-read, and any exception propagates with the staged files cleaned up.
            var path = PathOf(fileName);
            var temp = IncomingPrefix + fileName;
            var tempPath = PathOf(temp);
            try
            {
                File.Copy(path, tempPath, true);
                var profile = new PlayerProfile(temp, FileHelpers.FileSource.Local);
                if (!profile.Load()) throw new InvalidDataException("refused by the game's loader");
                change(profile);
                CreateBackupRef(profile) = false;                                 // своих копий игра не делает
                if (!profile.Save()) throw new IOException("the game's writer failed");
                ProfileFile.Unframe(File.ReadAllBytes(tempPath));                 // перечитать и сверить контейнер
                Transport.MoveOver(tempPath, path);
            }
            finally
            {
                // The game's writer may leave a .old file and _backup files under the staged name.
                // All of them are removed whatever the outcome.
                TryDelete(tempPath);
                TryDelete(tempPath + ".old");
                foreach (var leftover in Directory.GetFiles(Transport.CharacterFolder, temp + "_backup*")) TryDelete(leftover);
            }
        }

        /// <summary>Администрирование: меняет данные игрока в сохранённой копии без перезаписи остального файла.</summary>
        internal static void RewritePlayerData(string fileName, Func<byte[], byte[]> change)
        {
            // Loads the real file with the game's loader to obtain the current player data and
            // hands it to change. The returned bytes replace the old ones inside the unframed
            // file, which is then framed again and written through a .tmp file. Throws when the
            // profile has no player data.
            var path = PathOf(fileName);
            var profile = new PlayerProfile(fileName, FileHelpers.FileSource.Local);
            if (!profile.Load()) throw new InvalidDataException("server file refused by the game's loader");
            var oldData = PlayerDataRef(profile);
            if (oldData == null) throw new InvalidDataException("the character has no player data yet");
            var raw = ProfileFile.Unframe(File.ReadAllBytes(path));
            var newData = change(oldData);
            var spliced = ProfileFile.ReplacePlayerData(raw, oldData, newData);
            Transport.WriteFileAtomic(path, ProfileFile.Frame(spliced));
        }

        /// <summary>
        /// Reach the private m_playerData and m_createBackupBeforeSaving fields of PlayerProfile.
        /// </summary>
        internal static readonly AccessTools.FieldRef<PlayerProfile, byte[]> PlayerDataRef = AccessTools.FieldRefAccess<PlayerProfile, byte[]>("m_playerData");
        private static readonly AccessTools.FieldRef<PlayerProfile, bool> CreateBackupRef = AccessTools.FieldRefAccess<PlayerProfile, bool>("m_createBackupBeforeSaving");

        private static void OnSave(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                Session session;
                if (!Sessions.TryGetValue(rpc, out session)) return;            // no session on this connection
                byte[] data;
                long sequence;
                // Each call adds one part. Nothing is stored until the last part of the message
                // has arrived.
                if (!Transport.Receive(Reassembler, SenderOf(rpc), pkg, out data, out sequence)) return;
                StoreFullSave(session, data, sequence);
            }
            catch (Exception e) { Plugin.Log.LogError("full save: " + e); }
        }

        private static void OnImport(ZRpc rpc, ZPackage pkg)
        {
            Session session;
            if (!Sessions.TryGetValue(rpc, out session)) return;
            try
            {
                byte[] data;
                long sequence;
                if (!Transport.Receive(Reassembler, SenderOf(rpc), pkg, out data, out sequence)) return;
                // The offer is checked only after the whole message arrives. It is cleared before
                // Import runs, so a failed import cannot be retried on the same connection.
                if (!session.ImportOffered) { Plugin.Log.LogWarning(session.FileName + ": import not offered on this connection, ignored"); return; }
                session.ImportOffered = false;
                var profile = Import(session, data, sequence);
                // On success the client receives LoadMode.Imported together with the cleaned,
                // unframed profile.
                Transport.SendAsync(session.Peer, Transport.RpcLoad, (int)LoadMode.Imported, profile);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(session.FileName + ": import failed: " + e.Message);
                // Any failure, including a refused profile, answers ImportFailed with no payload.
                Transport.SendAsync(session.Peer, Transport.RpcLoad, (int)LoadMode.ImportFailed, null);
            }
        }

        /// <summary>Cleans a character that played in other worlds and writes it as the server's first copy;
        /// returns the clean profile.</summary>
        private static byte[] Import(Session session, byte[] data, long sequence)
        {
            if (data.Length == 0) throw new InvalidDataException("empty profile");
            lock (FileLock)
            {
                var path = PathOf(session.FileName);
                // An import never replaces an existing copy, for example one stored by a full save
                // after the join.
                if (File.Exists(path)) throw new InvalidOperationException("the server already has a copy");
                var temp = IncomingPrefix + session.FileName;
                var tempPath = PathOf(temp);
                try
                {
                    File.WriteAllBytes(tempPath, ProfileFile.Frame(data));
                    var profile = new PlayerProfile(temp, FileHelpers.FileSource.Local);
                    if (!profile.Load()) throw new InvalidDataException("refused by the game's loader");
                    // The profile must be the admitted character's.
                    var claimed = (profile.GetName() ?? "").ToLowerInvariant();
                    // Names are compared case-insensitively, so "Ren" may import a profile named
                    // "ren".
                    if (claimed != session.Peer.m_playerName.ToLowerInvariant()) throw new InvalidDataException("profile of another character '" + claimed + "'");
                    var oldData = PlayerDataRef(profile);
                    // The stripped player data is put back into the loaded profile before saving,
                    // so the game writes the cleaned state.
                    var cleanData = PlayerDataStrip.Strip(oldData);
                    PlayerDataRef(profile) = cleanData;
                    // The profile is marked as a first spawn and its per-world data is cleared, so
                    // the saved copy records no visited worlds.
                    profile.m_firstSpawn = true;
                    Traverse.Create(profile).Field("m_worldData").GetValue<System.Collections.IDictionary>().Clear();
                    CreateBackupRef(profile) = false;                             // no existing copy to save aside
                    if (!profile.Save()) throw new IOException("the game's writer failed");
                    // The returned bytes are what the game actually wrote, re-read and unframed,
                    // not the client's upload.
                    var cleanFile = ProfileFile.Unframe(File.ReadAllBytes(tempPath));
                    Transport.MoveOver(tempPath, path);                           // the imported copy is the name's first file
                    // The import counts as a full save at this sequence. Caching the clean data
                    // lets a later Flush splice without reloading the file.
                    session.Ledger.OnFullSave(sequence);
                    session.StoredPlayerData = cleanData;
                    session.StoredKnown = true;
                    Plugin.Log.LogInfo(session.FileName + ": imported, player data " + oldData.Length + " B -> " + cleanData.Length + " B "
                        + "(items, recipes, power, food reset; skills kept)");
                    return cleanFile;
                }
                finally
                {
                    TryDelete(tempPath);
                    TryDelete(tempPath + ".old");                                // the game's writer may leave one behind on failure
                    foreach (var leftover in Directory.GetFiles(Transport.CharacterFolder, temp + "_backup*")) TryDelete(leftover);
                }
            }
        }

        /// <summary>Is the import window open on this server right now, judged by the server's clock?
        /// A bad ImportUntil is logged and treated as closed.</summary>
        private static bool ImportOpen()
        {
            // Judged by the server's local clock. Only a FormatException from ParseUntil is caught
            // and turned into closed.
            try { return ImportWindow.IsOpen(ImportWindow.ParseUntil(PluginConfig.ImportUntil.Value), DateTime.Now); }
            catch (FormatException e) { Plugin.Log.LogError(e.Message + "; import stays closed"); return false; }
        }

        private static void OnLive(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                Session session;
                if (!Sessions.TryGetValue(rpc, out session)) return;            // no session on this connection
                byte[] playerData;
                long sequence;
                if (!Transport.Receive(Reassembler, SenderOf(rpc), pkg, out playerData, out sequence)) return;
                // A live state is compared with the session's stored player data before it is
                // queued. States judged implausible are dropped with a warning.
                if (!ProfileFile.IsPlausiblePlayerData(session.StoredPlayerData, playerData))
                {
                    Plugin.Log.LogWarning(session.FileName + ": implausible live state (" + playerData.Length
                        + " B) ignored");
                    return;
                }
                // Live states are only queued here. The file is written later by Flush.
                session.Ledger.OnLive(new LiveSnapshot(sequence, playerData));
            }
            catch (Exception e) { Plugin.Log.LogError("live state: " + e); }
        }

        // --- working with character files -------------------------------------------------------------------

        private static void StoreFullSave(Session session, byte[] data, long sequence)
        {
            if (data.Length == 0) return; // never write an empty file
            lock (FileLock)
            {
                var temp = IncomingPrefix + session.FileName;
                var tempPath = PathOf(temp);
                try
                {
                    // The upload is framed and staged under the temporary name, so the real file
                    // is untouched if the game's loader refuses it.
                    File.WriteAllBytes(tempPath, ProfileFile.Frame(data));
                    // Let the game's own loader check the contents.
                    var profile = new PlayerProfile(temp, FileHelpers.FileSource.Local);
                    if (!profile.Load())
                    {
                        Plugin.Log.LogWarning(session.FileName + ": full save refused by the game's loader (" + data.Length + " B)");
                        return;
                    }
                    // A full save whose profile names another character is refused, compared
                    // case-insensitively, just as an import is.
                    var claimed = (profile.GetName() ?? "").ToLowerInvariant();
                    if (claimed != session.Peer.m_playerName.ToLowerInvariant())
                    {
                        Plugin.Log.LogWarning(session.FileName + ": full save of another character '" + claimed + "' refused");
                        return;
                    }
                    if (!session.Ledger.OnFullSave(sequence)) return;   // a late flush must not overwrite newer play
                    var path = PathOf(session.FileName);
                    // The previous contents are backed up, subject to the interval, before the
                    // staged file replaces them.
                    Backup(session.FileName, path);
                    Transport.MoveOver(tempPath, path);
                    // The stored player data is taken from the profile just loaded, so the next
                    // Flush splices against exactly these bytes.
                    session.StoredPlayerData = PlayerDataRef(profile);
                    session.StoredKnown = true;
                    Plugin.Log.LogInfo(session.FileName + ": full save stored (" + data.Length + " B)");
                }
                finally { TryDelete(tempPath); }
            }
        }

        /// <summary>Writes the session's newest pending state into its server file and drops it if that fails.</summary>
        private static void Flush(Session session, string reason)
        {
            // Null when nothing is queued, and then the file is not touched.
            var pending = session.Ledger.TakePending();
            if (pending == null) return;
            lock (FileLock)
            {
                var path = PathOf(session.FileName);
                try
                {
                    // A live state carries only player data and needs an existing file to splice
                    // into. Before the first full save or import it is dropped.
                    if (!File.Exists(path))
                    {
                        Plugin.Log.LogInfo(session.FileName + ": no server file yet, live state dropped (" + reason + ")");
                        session.Ledger.Drop(pending);
                        return;
                    }
                    // The file on disk is reloaded whenever the cached player data is not known to
                    // match it, for example after a failed write.
                    if (!session.StoredKnown)
                    {
                        var stored = new PlayerProfile(session.FileName, FileHelpers.FileSource.Local);
                        if (!stored.Load()) throw new InvalidDataException("server file refused by the game's loader");
                        session.StoredPlayerData = PlayerDataRef(stored);
                        session.StoredKnown = true;
                    }
                    var raw = ProfileFile.Unframe(File.ReadAllBytes(path));
                    // The bytes of the old player data inside the file are swapped for the pending
                    // ones. This only works while StoredPlayerData equals what the file holds,
                    // which is why the cache is updated right after the write.
                    var spliced = ProfileFile.ReplacePlayerData(raw, session.StoredPlayerData, pending.PlayerData);
                    Backup(session.FileName, path);
                    Transport.WriteFileAtomic(path, ProfileFile.Frame(spliced));
                    session.StoredPlayerData = pending.PlayerData;
                    // Tells the ledger the state reached disk, as opposed to Drop on the failure
                    // paths.
                    session.Ledger.MarkApplied(pending);
                    Plugin.Log.LogInfo(session.FileName + ": live state written (" + pending.PlayerData.Length + " B, " + reason + ")");
                }
                catch (Exception e)
                {
                    session.StoredKnown = false;                        // next write re-reads the file
                    session.Ledger.Drop(pending);
                    Plugin.Log.LogError(session.FileName + ": live state not written (" + reason + "): " + e.Message);
                }
            }
        }

        /// <summary>World save: write all pending states.</summary>
        public static void OnWorldSave()
        {
            // Iterates a snapshot of the sessions. Each session's failure is handled inside Flush.
            foreach (var session in Sessions.Values.ToList()) Flush(session, "world save");
        }

        // --- dated backups --------------------------------------------------------------------------------------

        /// <summary>Before a character file is rewritten, keeps its previous contents in
        /// characters_local/backups/&lt;file&gt;/. A failed copy is logged and the rewrite goes ahead;
        /// only a forced copy throws.</summary>
        internal static string Backup(string fileName, string path, bool force = false)
        {
            // With no file there is nothing to keep, and the result is null.
            if (!File.Exists(path)) return null;
            try
            {
                var folder = BackupFolder(fileName);
                Directory.CreateDirectory(folder);
                var names = Directory.GetFiles(folder, "*" + Extension)
                    .Select(p => Path.GetFileNameWithoutExtension(p)).ToList();
                // Existing copy names are checked against the interval setting, which limits
                // unforced copies. A forced copy skips this check.
                if (!force && !BackupPlan.IsDue(names, DateTime.Now, PluginConfig.BackupIntervalMinutes.Value)) return null;
                var name = BackupPlan.NameFor(DateTime.Now, names);
                File.Copy(path, Path.Combine(folder, name + Extension));
                // The new name is counted before pruning, so with BackupsToKeep at 25 and 25
                // copies present, ToDelete sees 26 names.
                names.Add(name);
                foreach (var old in BackupPlan.ToDelete(names, PluginConfig.BackupsToKeep.Value)) TryDelete(Path.Combine(folder, old + Extension));
                return name;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(fileName + ": backup failed: " + e.Message);
                // An unforced failure returns null and the caller's rewrite proceeds. A forced one
                // rethrows.
                if (force) throw;
                return null;
            }
        }

        internal static string BackupFolder(string fileName)
        {
            // A file X gets its copies in the folder backups/X inside the character folder.
            return Path.Combine(Path.Combine(Transport.CharacterFolder, "backups"), fileName);
        }

        internal static string PathOf(string fileName)
        {
            // Plain concatenation with no Path.Combine, so this relies on CharacterFolder ending
            // in a separator.
            return Transport.CharacterFolder + fileName + Extension;
        }

        internal static bool IsTemporary(string fileName) { return fileName.StartsWith(IncomingPrefix, StringComparison.Ordinal); }

        // Key of the connection in the reassembler.
        private static string SenderOf(ZRpc rpc) { return rpc.GetHashCode().ToString(); }
        // Per message per connection.
        private static readonly Reassembler Reassembler = new Reassembler();
        /// <summary>
        /// Shared with other internal code that touches character files.
        /// </summary>
        internal static readonly object FileLock = new object();

        internal static void TryDelete(string path)
        {
            // Missing files and delete errors are both ignored, so cleanup never throws.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception) { }
        }
    }
}
