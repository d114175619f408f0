// The host's part for the tests: the plugin is loaded once per process, as BepInEx does, before the
// game's objects; each test gets a clean save folder and steps frames until what it waits for is there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using HarmonyLib;
using IxdaRen.Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdaRen.Tests
{
    /// <summary>
    /// Shared by all tests; its static state is why the tests run one at a time.
    /// </summary>
    static class Host
    {
        static readonly StringWriter Output = new StringWriter();
        static readonly List<Peer> Peers = new List<Peer>();
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ixdaren-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string LoadLog;

        static Host()
        {
            // The paths are set before the plugin starts, so its config and saves land under Root.
            Paths.ConfigPath = Path.Combine(Root, "BepInEx", "config");
            SaveSystem.SaveDataPath = Path.Combine(Root, "start");
            // Console output is captured before the plugin loads, so LoadLog holds what it wrote
            // at start.
            Console.SetOut(Output);
            // The plugin comes before ObjectDB, as BepInEx loads it before the game's objects.
            new GameObject("IxdaRen").AddComponent<Plugin>();
            new GameObject("ObjectDB").AddComponent<ObjectDB>();
            LoadLog = Output.ToString();
        }

        public static string Log { get { return Output.ToString(); } }

        public static string Characters { get { return SaveSystem.GetCharacterFolderPath(FileHelpers.FileSource.Local); } }

        /// <summary>A new save folder, an empty log and the settings as bound.</summary>
        public static void Fresh()
        {
            // Logging out a game already shutting down is skipped.
            if (Game.instance != null && !Game.instance.IsShuttingDown()) Game.instance.Logout(false, false);
            ZNet.instance?.Shutdown();
            // Earlier peers are closed and forgotten, so none of them reaches the next test's
            // server.
            foreach (Peer peer in Peers) peer.Socket.Close();
            Peers.Clear();
            // A new folder per test, so no character file or backup carries over.
            SaveSystem.SaveDataPath = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Characters);
            // Cleared so log checks see only this test's lines.
            Output.GetStringBuilder().Clear();
            // Tests change these settings; each test starts from the same values.
            PluginConfig.OneCharacterPerAccount.Value = false;
            PluginConfig.ImportUntil.Value = "";
            PluginConfig.BackupIntervalMinutes.Value = 30;
            PluginConfig.BackupsToKeep.Value = 25;
            PluginConfig.FullSaveMinutes.Value = 10;
            PluginConfig.ServerCopyTimeoutSeconds.Value = 30f;
        }

        /// <summary>Steps frames, and the tests' own peers, until the condition holds or the time is up.</summary>
        public static bool Run(Func<bool> until, float seconds = 10f)
        {
            // Real time, not game time, so the limit holds however frames are stepped.
            float end = Time.realtimeSinceStartup + seconds;
            while (!until())
            {
                if (Time.realtimeSinceStartup > end) return false;
                MonoBehaviour.StepFrame();
                // A copy, since an update may create a Peer, which adds itself to Peers.
                foreach (Peer peer in Peers.ToArray()) peer.Rpc.Update();
                // Gives the sockets time to deliver between steps.
                Thread.Sleep(5);
            }
            return true;
        }

        public static void Frames(float seconds)
        {
            // The condition never holds, so this steps frames for the whole time.
            Run(() => false, seconds);
        }

        public static int StartServer(string world = "A")
        {
            // Port 0 lets the server pick a free port, which is returned.
            return new GameObject("ZNet").AddComponent<ZNet>().StartServer(world, 0);
        }

        /// <summary>A player's game with this character file, connecting to a test server that it returns.</summary>
        public static Peer StartClient(string file, string steamId = "76561198000000001")
        {
            // Port 0 takes a free loopback port for the test's side of the connection.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Game.SetProfile(file, FileHelpers.FileSource.Local);
            new GameObject("Game").AddComponent<Game>();
            new GameObject("ZNet").AddComponent<ZNet>().Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, steamId);
            // Blocks until the game's ZNet connects; only this one connection is taken.
            var server = new Peer(new ZSteamSocket(listener.AcceptSocket(), null));
            listener.Stop();
            // The test answers the game's peer info, so the client's join can go on.
            server.Rpc.Register<ZPackage>("PeerInfo", (rpc, pkg) =>
            {
                var answer = new ZPackage();
                answer.Write(7L);
                answer.Write("B");
                answer.Write(7L);
                rpc.Invoke("PeerInfo", answer);
            });
            // Collects what the client's plugin sends to the server.
            server.Listen(Transport.RpcHello, Transport.RpcSave, Transport.RpcLive, Transport.RpcImport);
            return server;
        }

        /// <summary>Profile data as the game writes it: the player as made by setup, with its starting kit.</summary>
        public static byte[] Profile(string name, Action<Player> setup = null, bool firstSpawn = true, int worlds = 0)
        {
            // A unique file name, so made profiles never meet; the file is deleted once read.
            var profile = new PlayerProfile("made_" + Guid.NewGuid().ToString("N"), FileHelpers.FileSource.Local);
            profile.SetName(name);
            profile.m_firstSpawn = firstSpawn;
            profile.SavePlayerData(NewPlayer(setup));
            var worldData = Traverse.Create(profile).Field("m_worldData").GetValue<System.Collections.IDictionary>();
            // World ids run from 1 to worlds, each with a logout point.
            for (long world = 1; world <= worlds; world++) worldData[world] = new PlayerProfile.WorldPlayerData { m_haveLogoutPoint = true };
            profile.Save();
            // The file's frame is removed, giving the profile bytes as the plugin sends them.
            byte[] data = ProfileFile.Unframe(File.ReadAllBytes(profile.GetPath()));
            File.Delete(profile.GetPath());
            return data;
        }

        /// <summary>Player data as the game's Player.Save writes it.</summary>
        public static byte[] PlayerData(Action<Player> setup = null)
        {
            var pkg = new ZPackage();
            NewPlayer(setup).Save(pkg);
            return pkg.GetArray();
        }

        static Player NewPlayer(Action<Player> setup)
        {
            var player = new Player();
            player.GiveDefaultItems();
            setup?.Invoke(player);
            return player;
        }

        /// <summary>What a character gains by playing: items, a recipe, a guardian power, food and a skill.</summary>
        public static void Progress(Player player)
        {
            player.GetInventory().AddItem("Wood", 20);
            player.GetSkills().RaiseSkill(Skills.SkillType.Run, 20f);
            Traverse.Create(player).Field("m_knownRecipes").GetValue<List<string>>().Add("Recipe_Club");
            Traverse.Create(player).Field("m_guardianPower").SetValue("GP_Eikthyr");
            Traverse.Create(player).Field("m_foods").GetValue<Dictionary<string, float>>()["CookedMeat"] = 600f;
        }

        /// <summary>The player data stored in a character file.</summary>
        public static PlayerDataView Stored(string file)
        {
            var profile = new PlayerProfile(file, FileHelpers.FileSource.Local);
            Assert.True(profile.Load());
            return PlayerDataView.Parse(ServerSide.PlayerDataRef(profile));
        }

        /// <summary>Writes a character file, as the game's own saving would.</summary>
        public static void WriteCharacter(string file, byte[] data)
        {
            // Framed as the game's files are, so ProfileFile.Unframe and the game's loader read it
            // back.
            File.WriteAllBytes(Characters + file + ".fch", ProfileFile.Frame(data));
        }

        /// <summary>Sets a private field of the plugin's or the game's, as the passing of time would.</summary>
        public static void Set(Type type, string field, object value)
        {
            // Traverse on a type reaches a static field.
            Traverse.Create(type).Field(field).SetValue(value);
        }

        public static Peer Connect(int port, string steamId)
        {
            return new Peer(ZSteamSocket.Connect("127.0.0.1", port, steamId));
        }

        /// <summary>The other side of a connection, played by the test with the real RPCs.</summary>
        public sealed class Peer
        {
            /// <summary>
            /// Each peer has its own reassembler, so parts of different peers never mix.
            /// </summary>
            readonly Reassembler m_parts = new Reassembler();
            long m_messageId;
            public readonly ZSteamSocket Socket;
            public readonly ZRpc Rpc;
            public readonly List<int> Errors = new List<int>();
            public readonly List<Message> Received = new List<Message>();

            public Peer(ZSteamSocket socket)
            {
                Socket = socket;
                Rpc = new ZRpc(socket);
                Rpc.Register<int>("Error", (rpc, code) => Errors.Add(code));
                // Listed, so Run steps its RPCs and Fresh closes it.
                Peers.Add(this);
            }

            /// <summary>Collects the messages of these RPCs as the plugin's transport sends them.</summary>
            public void Listen(params string[] rpcs)
            {
                foreach (string name in rpcs)
                {
                    if (name == Transport.RpcHello)
                    {
                        // The greeting is a plain string, not in part form; it is kept as UTF-8
                        // with sequence 0.
                        Rpc.Register<string>(name, (rpc, version) => Received.Add(new Message(name, 0, System.Text.Encoding.UTF8.GetBytes(version))));
                        continue;
                    }
                    Rpc.Register<ZPackage>(name, (rpc, pkg) =>
                    {
                        // Only completed messages are recorded; single parts are held in the
                        // reassembler.
                        if (Transport.Receive(m_parts, "peer", pkg, out byte[] data, out long sequence)) Received.Add(new Message(name, sequence, data));
                    });
                }
            }

            public List<Message> Of(string rpc)
            {
                return Received.FindAll(m => m.Rpc == rpc);
            }

            /// <summary>A client's greeting and peer info, as the plugin and the game send them.</summary>
            public void Join(string name, string version = Plugin.Version, long uid = 42)
            {
                // A null version sends no greeting, like a client without the plugin.
                if (version != null) Rpc.Invoke(Transport.RpcHello, version);
                var info = new ZPackage();
                info.Write(uid);
                info.Write(name);
                Rpc.Invoke("PeerInfo", info);
            }

            /// <summary>A message in the plugin's transport form: deflated parts, or one empty part of none.</summary>
            public void Send(string rpc, long sequence, byte[] data)
            {
                // Empty data is sent as one package with a count of 0, not as no package.
                List<byte[]> parts = data.Length == 0 ? new List<byte[]>() : Chunks.Split(Chunks.Deflate(data));
                // A new id per message, so the receiver never merges parts of two messages.
                m_messageId++;
                // The i == 0 term forces one pass when there are no parts: index 0, count 0, empty
                // bytes.
                for (int i = 0; i < parts.Count || i == 0; i++)
                {
                    var pkg = new ZPackage();
                    pkg.Write(m_messageId);
                    pkg.Write(sequence);
                    pkg.Write(i);
                    pkg.Write(parts.Count);
                    pkg.Write(parts.Count == 0 ? new byte[0] : parts[i]);
                    Rpc.Invoke(rpc, pkg);
                }
            }
        }

        public sealed class Message
        {
            public readonly string Rpc;
            public readonly long Sequence;
            public readonly byte[] Data;

            public Message(string rpc, long sequence, byte[] data)
            {
                Rpc = rpc;
                Sequence = sequence;
                Data = data;
            }
        }
    }
}
