using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using HarmonyLib;
using IxdaRen.Core;
namespace IxdaRen
{
    // What the server sends stops here; the game never sees half a copy.
    static class ClientSide
    {
        static readonly AccessTools.FieldRef<PlayerProfile, IDictionary> WorldDataRef =
            AccessTools.FieldRefAccess<PlayerProfile, IDictionary>("m_worldData");
        static readonly Reassembler Reassembler = new Reassembler();

        internal enum State { Idle, WaitingServer, Importing, Ready, Refused }
        internal static State Current = State.Idle;
        static float _waitingSince;
        static float _lastPush = -1e9f;
        static long _sequence;

        static bool _inventoryDirty;
        static bool _skillsDirty;
        static bool _changedSinceFullSave;
        static bool _firstSaveDue;
        static float _lastLive;
        static float _lastFullSave;
        static float _spawnedAt = -1f;
        // Every freshly imported character gets the game's starting kit.
        static bool _giveDefaultItems;
        static bool _importNoticeDue;

        const float FirstSaveDelaySeconds = 5f;

        // The handshake in miniature: once per connection, before anybody set spawn.
        public static void Register(ZNetPeer serverPeer)
        {
            Reset();
            serverPeer.m_rpc.Register<ZPackage>(Transport.RpcLoad, OnLoad);
        }

        public static void SayHello(ZRpc rpc)
        {
            rpc.Invoke(Transport.RpcHello, Plugin.Version);
        }

        // The peer-info exchange means the connection is usable.
        public static void OnPeerInfo()
        {
            if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected)
            {
                return;
            }
            if (Current != State.Idle)
            {
                return;
            }
            Current = State.WaitingServer;
            _waitingSince = Time.realtimeSinceStartup;
            Plugin.Log.LogInfo("connected, waiting for the server copy of the character");
        }

        // Comes before any other respawn work. True means nothing is imposed.
        public static bool MaySpawn()
        {
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return true;
            }
            if (Current != State.WaitingServer && Current != State.Importing)
            {
                return true;
            }
            if (Time.realtimeSinceStartup - _waitingSince > PluginConfig.ServerCopyTimeoutSeconds.Value)
            {
                Plugin.Log.LogError("the server did not send the character in " +
                    PluginConfig.ServerCopyTimeoutSeconds.Value.ToString("0") + " s");
                Fail(Texts.ErrTimeout);
            }
            return false;
        }

        // A refused character must not save: that would store what the origin world rejected,
        // exactly what this mod exists to prevent.
        public static bool MaySaveLocally(PlayerProfile profile)
        {
            return Current != State.Refused ||
                ZNet.instance == null ||
                ZNet.instance.IsServer() ||
                Game.instance == null ||
                profile != Game.instance.GetPlayerProfile();
        }

        public static void OnSaved(PlayerProfile profile, bool saved)
        {
            if (!saved || !IsReadyClient() || profile != Game.instance.GetPlayerProfile())
            {
                return;
            }
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (!Transport.Connected(peer))
            {
                return;
            }
            byte[] data = ReadLocalProfile(profile);
            bool blocking = Game.instance.IsShuttingDown() ||
                ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected;
            if (blocking)
            {
                // SavePlayerProfile(true, false) is synchronous by design; this bounds how
                // long a quit can be held: one RPC, whose completion is flushed below.
                Transport.SendBlocking(peer, Transport.RpcSave, ++_sequence, data);
            }
            else
            {
                Transport.SendAsync(peer, Transport.RpcSave, ++_sequence, data);
            }
            _lastPush = _lastFullSave = Time.realtimeSinceStartup;
            _changedSinceFullSave = false;
            _firstSaveDue = false;
            Plugin.Log.LogInfo("full save sent (" + data.Length + " B)" + (blocking ? ", blocking" : ""));
        }

        // A dirty mark that precedes a save only costs one extra full save.
        public static void OnInventoryChanged(Inventory inventory)
        {
            if (Player.m_localPlayer != null && inventory == Player.m_localPlayer.GetInventory() && IsReadyClient())
            {
                _inventoryDirty = _changedSinceFullSave = true;
            }
        }

        public static void OnSkillsChanged(Skills skills)
        {
            if (Player.m_localPlayer != null && skills == Player.m_localPlayer.GetSkills() && IsReadyClient())
            {
                _skillsDirty = _changedSinceFullSave = true;
            }
        }

        // Content only: recorded motion is overwritten by the first real move anyway.
        public static void Tick()
        {
            if (!IsReadyClient() || Player.m_localPlayer == null || Game.instance.IsShuttingDown() ||
                ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected)
            {
                if (Player.m_localPlayer == null)
                {
                    _spawnedAt = -1f;   // so a new body is timed from its spawn, not reconnect time
                }
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (_spawnedAt < 0f)
            {
                _spawnedAt = now;
            }

            if (_giveDefaultItems)
            {
                _giveDefaultItems = false;
                Player.m_localPlayer.GiveDefaultItems();
            }
            if (_importNoticeDue && !Game.instance.InIntro(false))
            {
                _importNoticeDue = false;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Texts.Imported);
            }

            if (_firstSaveDue && now - _spawnedAt >= FirstSaveDelaySeconds)
            {
                _firstSaveDue = false;
                _lastFullSave = now;
                Plugin.Log.LogInfo("new character: first save to the server");
                Game.instance.SavePlayerProfile(true, false);   // synchronous by design
                return;
            }
            int fullMinutes = PluginConfig.FullSaveMinutes.Value;
            if (fullMinutes > 0 && _changedSinceFullSave && now - _lastFullSave >= fullMinutes * 60f)
            {
                _changedSinceFullSave = false;
                _lastFullSave = now;
                Game.instance.SavePlayerProfile(true, false);   // synchronous by design
                return;
            }
            float sincePush = now - _lastLive;
            if ((_inventoryDirty && sincePush >= PluginConfig.InventorySendSeconds.Value) ||
                (_skillsDirty && sincePush >= PluginConfig.SkillSendSeconds.Value) ||
                sincePush >= PluginConfig.IdleSendSeconds.Value)
            {
                SendLive(now);
            }
        }

        // Whatever was written is on the wire before the socket goes away; no protocol change,
        // no new guarantee beyond the game's.
        public static void BeforeSocketClose(ISocket socket)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || Current == State.Idle)
            {
                return;
            }
            if (Time.realtimeSinceStartup - _lastPush > 30f)
            {
                return;     // no RPC of ours to wait for
            }
            Stopwatch watch = Stopwatch.StartNew();
            Transport.TryFlush(socket);
            while (socket.GetSendQueueSize() > 0 && watch.ElapsedMilliseconds < 3000)
            {
                Thread.Sleep(20);
                Transport.TryFlush(socket);
            }
            Plugin.Log.LogInfo("socket close: waited " + watch.ElapsedMilliseconds + " ms, " +
                socket.GetSendQueueSize() + " B left");
        }

        static void SendLive(float now)
        {
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (!Transport.Connected(peer))
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            Player.m_localPlayer.Save(pkg);     // content only; no network side effect
            Transport.SendAsync(peer, Transport.RpcLive, ++_sequence, pkg.GetArray());
            _lastLive = _lastPush = now;
            _inventoryDirty = _skillsDirty = false;
        }

        // A transfer that stops on the server side leaves no partial file anywhere.
        static void OnLoad(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                if (!Transport.Receive(Reassembler, "server", pkg, out byte[] data, out long mode))
                {
                    return;
                }
                Apply(rpc, data, (LoadMode)mode);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("server copy: " + ex);
                Fail(Texts.ErrServerCopyBroken);
            }
        }

        static void Apply(ZRpc rpc, byte[] data, LoadMode mode)
        {
            if (Current != State.WaitingServer && Current != State.Idle && Current != State.Importing)
            {
                Plugin.Log.LogWarning("server copy ignored in state " + Current);
                return;
            }
            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            if (profile == null)
            {
                Plugin.Log.LogWarning("server copy arrived without a local profile");
                return;
            }
            if (mode == LoadMode.ImportFailed)
            {
                Plugin.Log.LogInfo("the server could not import this character");
                Fail(Texts.ErrImportFailed);
                return;
            }
            int worldDataCount = WorldDataRef(profile)?.Count ?? 0;
            switch (Admission.OnServerAnswer(data.Length != 0, mode, profile.m_firstSpawn, worldDataCount))
            {
                case JoinDecision.Import:
                    SendImport(rpc, profile);
                    return;
                case JoinDecision.AcceptNew:
                    BecomeReady();
                    _firstSaveDue = true;
                    Plugin.Log.LogInfo("no server copy, new character accepted");
                    return;
                case JoinDecision.RefuseHasProgress:
                    Plugin.Log.LogInfo("no server copy and the character has progress elsewhere: refused");
                    Fail(Texts.ErrHasProgress);
                    return;
            }

            // Probe first: the game's own loader either fully parses the arrived bytes or says no.
            string probeName = "elralix-probe_" + profile.GetFilename();
            string probePath = Transport.CharacterFolder + probeName + ".fch";
            try
            {
                Directory.CreateDirectory(Transport.CharacterFolder);
                WriteProfile(probePath, data, FileHelpers.FileSource.Legacy);
                PlayerProfile probe = new PlayerProfile(probeName, FileHelpers.FileSource.Legacy);
                if (!probe.Load() || !string.Equals(probe.GetName(), profile.GetName(),
                    StringComparison.OrdinalIgnoreCase))
                {
                    Plugin.Log.LogError("server copy refused by the game's loader (" + data.Length +
                        " B); local file untouched");
                    Fail(Texts.ErrServerCopyBroken);
                    return;
                }

                string path = profile.GetPath();
                FileHelpers.FileSource source = profile.m_fileSource;
                // Only a character with world data keeps its own local file before it is replaced.
                if (worldDataCount > 0)
                {
                    KeepOriginal(profile);
                }
                WriteProfile(path + ".new", data, source);
                FileHelpers.ReplaceOldFile(path, path + ".new", path + ".old",
                    CloudStorageFileGrouping.Profiles, source);
                if (!profile.Load())
                {
                    Plugin.Log.LogError("server copy written but the profile did not load");
                    Fail(Texts.ErrServerCopyBroken);
                    return;
                }
                BecomeReady();
                if (mode == LoadMode.Imported)
                {
                    _giveDefaultItems = _importNoticeDue = true;
                    Traverse.Create(Game.instance).Field("m_queuedIntro").SetValue(profile.m_firstSpawn);
                }
                Plugin.Log.LogInfo("server copy loaded (" + data.Length + " B) for '" + profile.GetName() + "'" +
                    (mode == LoadMode.Imported ? ", imported" : ""));
            }
            finally
            {
                try
                {
                    if (File.Exists(probePath))
                    {
                        File.Delete(probePath);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        // The character with progress goes out for import; the answer arrives as a normal LOAD.
        static void SendImport(ZRpc rpc, PlayerProfile profile)
        {
            ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p => p != null && p.m_rpc == rpc);
            if (!Transport.Connected(peer))
            {
                Plugin.Log.LogError("import offered, but the server connection is gone");
                Fail(Texts.ErrImportFailed);
                return;
            }
            byte[] data = ReadLocalProfile(profile);
            Current = State.Importing;
            _waitingSince = Time.realtimeSinceStartup;
            Transport.SendAsync(peer, Transport.RpcImport, ++_sequence, data);
            Plugin.Log.LogInfo("character with progress sent for import (" + data.Length + " B)");
        }

        // First time only, and never replaces an earlier kept copy.
        static void KeepOriginal(PlayerProfile profile)
        {
            string path = Transport.CharacterFolder + profile.GetFilename() + ".fch.beforeelralix";
            if (File.Exists(path))
            {
                return;
            }
            try
            {
                byte[] bytes;
                using (FileReader reader = new FileReader(profile.GetPath(), profile.m_fileSource))
                {
                    bytes = reader.m_binary.ReadBytes((int)reader.m_binary.BaseStream.Length);
                }
                Directory.CreateDirectory(Transport.CharacterFolder);
                File.WriteAllBytes(path, bytes);
                Plugin.Log.LogInfo("kept the original local file as " + path);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("could not keep the original local file: " + ex.Message);
            }
        }

        static void BecomeReady()
        {
            Current = State.Ready;
            _lastLive = _lastFullSave = Time.realtimeSinceStartup;
        }

        // Refused before it can save (so nothing leaves a laptop's state), shown by the
        // launcher, and the Game logs back out into the main menu.
        static void Fail(int code)
        {
            Current = State.Refused;
            SetStatus(code);
            try
            {
                Game.instance?.Logout(false, true);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("logout: " + ex.Message);
            }
            SetStatus(code);
        }

        static void SetStatus(int code)
        {
            Traverse.Create(typeof(ZNet)).Field("m_connectionStatus").SetValue((ZNet.ConnectionStatus)code);
        }

        static bool IsReadyClient()
        {
            return Current == State.Ready && ZNet.instance != null && !ZNet.instance.IsServer() &&
                Game.instance != null;
        }

        static void Reset()
        {
            Current = State.Idle;
            _sequence = 0;
            _firstSaveDue = _changedSinceFullSave = _skillsDirty = _inventoryDirty = false;
            _giveDefaultItems = _importNoticeDue = false;
            _spawnedAt = -1f;
        }

        static byte[] ReadLocalProfile(PlayerProfile profile)
        {
            using (FileReader reader = new FileReader(profile.GetPath(), profile.m_fileSource))
            {
                int length = reader.m_binary.ReadInt32();
                if (length <= 0 || length > ProfileFile.MaxDataLength)
                {
                    throw new IOException("implausible profile length " + length);
                }
                return reader.m_binary.ReadBytes(length);
            }
        }

        static void WriteProfile(string path, byte[] data, FileHelpers.FileSource source)
        {
            byte[] file = ProfileFile.Frame(data);
            FileWriter writer = new FileWriter(path, CloudStorageFileGrouping.Profiles,
                source: source);
            writer.m_binary.Write(file);
            writer.Finish();
            if (writer.Status != FileWriter.WriterStatus.CloseSucceeded)
            {
                throw new IOException("FileWriter status " + writer.Status + " for " + path);
            }
        }
    }
}
