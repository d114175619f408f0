// The start: the host's part around the plugin, as BepInEx and the game do it, on the stand-ins in ../stubs.
//   server -savedir DIR -world NAME -port N                                   (typed: save, quit)
//   client -savedir DIR -name NAME -steamid ID -connect HOST:PORT             (typed: take ITEM [n], skill SKILL [n],
//                                                                              save, admin MODULE LINE..., quit)
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using BepInEx;
using Elralix.Admin;
using UnityEngine;

/// <summary>
/// Drives the plugin outside the game. One process is either the server or one client, and it steps
/// frames on the main thread.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        string mode = args.Length > 0 ? args[0] : "";
        // Returns the value after "-name", or null when the flag is absent or is the last word.
        string Arg(string name)
        {
            int i = Array.IndexOf(args, "-" + name);
            // Index 0 is the mode word, so a flag there is never read as an option.
            return i > 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
        bool server = mode == "server" && Arg("world") != null && Arg("port") != null;
        bool client = mode == "client" && Arg("name") != null && Arg("steamid") != null && Arg("connect") != null;
        // Both modes need -savedir. An incomplete command line exits with code 2 before anything
        // is created.
        if (Arg("savedir") == null || !server && !client)
        {
            Console.Error.WriteLine("usage: server -savedir DIR -world NAME -port N\n" +
                "       client -savedir DIR -name NAME -steamid ID -connect HOST:PORT");
            return 2;
        }
        SaveSystem.SaveDataPath = Arg("savedir");
        Paths.ConfigPath = Path.Combine(Arg("savedir"), "BepInEx", "config");
        new GameObject("IxdaRen").AddComponent<IxdaRen.Plugin>();
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        if (server)
        {
            new GameObject("ZNet").AddComponent<ZNet>().StartServer(Arg("world"), int.Parse(Arg("port")));
        }
        else
        {
            StartGame(Arg("name"));
            string[] address = Arg("connect").Split(':');
            new GameObject("ZNet").AddComponent<ZNet>().Connect(address[0], int.Parse(address[1]), Arg("steamid"));
            // The reply packet follows AdminProtocol's order: version, request number, code, text.
            ZNet.instance.GetServerPeer().m_rpc.Register<ZPackage>(AdminProtocol.ReplyRpc, (rpc, reply) =>
            {
                // Version and request number are read only to reach the code. This client sends
                // number 1 every time.
                reply.ReadInt();
                reply.ReadInt();
                int code = reply.ReadInt();
                Console.WriteLine("admin reply (" + code + "):\n" + reply.ReadString());
            });
        }

        var typed = new BlockingCollection<string>();
        new Thread(() =>
        {
            // Console reads block, so they run on a background thread that cannot keep the process
            // alive. Lines reach the frame loop through the collection.
            for (string line; (line = Console.ReadLine()) != null;) typed.Add(line);
        }) { IsBackground = true }.Start();
        while (true)
        {
            MonoBehaviour.StepFrame();
            // All lines typed since the last frame are handled before the next step. The 20 ms
            // sleep caps the loop near 50 frames a second.
            while (typed.TryTake(out string line))
            {
                string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit")
                {
                    if (server)
                    {
                        // The world is saved before shutdown so the final state lands on disk.
                        ZNet.instance.SaveWorld(true);
                        ZNet.instance.Shutdown();
                    }
                    else
                    {
                        Game.instance.Logout(true, false);
                    }
                    return 0;
                }
                if (server ? !ServerCommand(words) : !ClientCommand(words, line)) Console.WriteLine("unknown command: " + line);
            }
            Thread.Sleep(20);
        }
    }

    /// <summary>The start screen's choice: the character's file, made first for a new character with the starting kit.</summary>
    static void StartGame(string name)
    {
        // The file name is the lowercased name, so "Bob" and "bob" share one character file.
        string file = name.ToLowerInvariant();
        var profile = new PlayerProfile(file, FileHelpers.FileSource.Local);
        // An existing file is reused as it is. The starting kit goes only into a new one.
        if (!File.Exists(profile.GetPath()))
        {
            profile.SetName(name);
            var player = new Player();
            player.GiveDefaultItems();
            profile.SavePlayerData(player);
            profile.Save();
            Console.WriteLine("new character " + name);
        }
        Game.SetProfile(file, FileHelpers.FileSource.Local);
        new GameObject("Game").AddComponent<Game>();
    }

    static bool ServerCommand(string[] words)
    {
        if (words[0] != "save") return false;
        ZNet.instance.SaveWorld(false);
        return true;
    }

    /// <summary>
    /// Returns false for an unknown word or an unmet condition, and Main reports that as an unknown
    /// command.
    /// </summary>
    static bool ClientCommand(string[] words, string line)
    {
        Player player = Player.m_localPlayer;
        // The count defaults to 1 when absent or not a number: "take Wood x" takes 1.
        int amount = words.Length > 2 && int.TryParse(words[2], out int n) ? n : 1;
        switch (words[0])
        {
            case "take" when words.Length > 1 && player != null:
                if (!player.GetInventory().AddItem(words[1], amount)) Console.WriteLine("no such item: " + words[1]);
                return true;
            case "skill" when words.Length > 1 && player != null && Enum.TryParse(words[1], true, out Skills.SkillType skill):
                player.GetSkills().RaiseSkill(skill, amount);
                return true;
            case "save":
                Game.instance.SavePlayerProfile(true, false);
                return true;
            // Needs a module name and a server connection. The line is sent with no local check.
            case "admin" when words.Length > 1 && ZNet.instance.GetServerPeer() != null:
                var request = new ZPackage();
                request.Write(AdminProtocol.Version);
                request.Write(1);
                request.Write(words[1]);
                // Strips "admin" and the module name: "admin  give  Wood 5" sends module "give"
                // and line "Wood 5".
                request.Write(line.Trim().Substring(5).Trim().Substring(words[1].Length).Trim());
                ZNet.instance.GetServerPeer().m_rpc.Invoke(AdminProtocol.RequestRpc, request);
                return true;
            default:
                return false;
        }
    }
}
