/*
 * Drives the plugin's server side through client peers that connect, join and send the real RPCs,
 * then checks the server's replies, its log text and the character files it writes. Each test
 * calls Host.Fresh first, then starts a server and joins peers. Join registers for RpcLoad before
 * joining, so an answer sent in reply to the join is recorded. Joined waits until that answer has
 * arrived. Host.Run polls for asynchronous server results, while Host.Frames lets time pass so
 * that late messages would show up.
 */
using System;
using System.IO;
using System.Linq;
using IxdaRen.Core;
using Xunit;

namespace IxdaRen.Tests
{
    // The plugin on the stand-in dedicated server; the test plays the clients with the real RPCs.
    public class ServerTests
    {
        /// <summary>
        /// Character file key for the default Steam ID and the default character name; the save,
        /// backup and stored-view checks look files up by it.
        /// </summary>
        const string Astrid = "Steam_76561198000000001_astrid";

        /// <summary>
        /// The version defaults to the plugin's own, so a peer passes the greeting check unless a
        /// test passes null or another string. Joins that omit steamId all share one account.
        /// </summary>
        static Host.Peer Join(int port, string name, string steamId = "76561198000000001", string version = Plugin.Version)
        {
            Host.Peer peer = Host.Connect(port, steamId);
            peer.Listen(Transport.RpcLoad);
            peer.Join(name, version);
            return peer;
        }

        /// <summary>
        /// Starts its own server for each call. Returns only after exactly one load answer has
        /// arrived, which callers read as element 0.
        /// </summary>
        static Host.Peer Joined(string name = "Astrid")
        {
            Host.Peer peer = Join(Host.StartServer(), name);
            Assert.True(Host.Run(() => peer.Of(Transport.RpcLoad).Count == 1));
            return peer;
        }

        // S2
        [Fact]
        public void ClientWithoutAMatchingGreetingIsRefusedBeforeItsPeerInfo()
        {
            Host.Fresh();
            int port = Host.StartServer();
            // A null version means the peer sends no greeting; 0.3.0 gives a greeting that differs
            // from Plugin.Version.
            Host.Peer silent = Join(port, "Bjorn", "76561198000000002", null);
            Host.Peer older = Join(port, "Cara", "76561198000000003", "0.3.0");

            Assert.True(Host.Run(() => silent.Errors.Count == 1 && older.Errors.Count == 1));
            // Extra frames give the server time to send anything more, so the empty-received check
            // below would catch a late message.
            Host.Frames(0.2f);
            Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, silent.Errors[0]);
            Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, older.Errors[0]);
            // No "peer info:" log line shows that the refusal came before the server handled the
            // client's peer info.
            Assert.DoesNotContain("peer info:", Host.Log);
            Assert.Empty(silent.Received.Concat(older.Received));
        }

        // S3
        [Fact]
        public void JoiningCharacterGetsTheServerCopy()
        {
            Host.Fresh();
            // These exact bytes must come back unchanged as the load answer's data.
            byte[] copy = Host.Profile("Astrid", firstSpawn: false, worlds: 1);
            Host.WriteCharacter(Astrid, copy);

            Host.Message load = Joined().Of(Transport.RpcLoad)[0];

            // The Sequence field carries the load mode; a delivered copy reports 0.
            Assert.Equal(0, load.Sequence);
            Assert.Equal(copy, load.Data);
        }

        [Fact]
        public void SecondCharacterOfAnAccountIsRefusedUnlessAdmin()
        {
            Host.Fresh();
            // With the option on, the stored file for this account makes a join under another name
            // a second character.
            PluginConfig.OneCharacterPerAccount.Value = true;
            Host.WriteCharacter(Astrid, Host.Profile("Astrid"));
            int port = Host.StartServer();

            // Uses the default steamId, so this is the stored character's account but a different
            // name.
            Host.Peer second = Join(port, "Bjorn");
            Assert.True(Host.Run(() => second.Errors.Count == 1));
            Assert.Equal(Texts.ErrSecondCharacter, second.Errors[0]);
            // The refusal also closes the connection, not just the answer.
            Assert.True(Host.Run(() => !second.Socket.IsConnected()));

            // Listing the account's ID in adminlist.txt lifts the limit. The next join, on the
            // same account under yet another name, gets a Normal load and no error.
            File.WriteAllText(Path.Combine(SaveSystem.SaveDataPath, "adminlist.txt"), "76561198000000001\n");
            Host.Peer admin = Join(port, "Cara");
            Assert.True(Host.Run(() => admin.Of(Transport.RpcLoad).Count == 1));
            Assert.Equal((long)LoadMode.Normal, admin.Of(Transport.RpcLoad)[0].Sequence);
            Assert.Empty(admin.Errors);
        }

        [Fact]
        public void NoCopyAnswerOffersImportWhileTheWindowIsOpen()
        {
            Host.Fresh();
            // Opens the import window one day ahead. With no stored copy, the answer is
            // ImportAllowed with empty data.
            PluginConfig.ImportUntil.Value = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd HH:mm");

            Host.Message load = Joined().Of(Transport.RpcLoad)[0];

            Assert.Equal((long)LoadMode.ImportAllowed, load.Sequence);
            Assert.Empty(load.Data);
        }

        // S4
        [Fact]
        public void FullSaveIsStoredWithADatedBackup()
        {
            Host.Fresh();
            byte[] old = Host.Profile("Astrid");
            Host.WriteCharacter(Astrid, old);
            Host.Peer astrid = Joined();
            // Different stone counts, 3 and 4, let the stored file show which save won.
            byte[] newer = Host.Profile("Astrid", p => p.GetInventory().AddItem("Stone", 3), false, 1);
            byte[] newest = Host.Profile("Astrid", p => p.GetInventory().AddItem("Stone", 4), false, 1);

            // Sequences 1 then 2 rise, so both saves are taken. The log check waits for the size
            // of the second one.
            astrid.Send(Transport.RpcSave, 1, newer);
            astrid.Send(Transport.RpcSave, 2, newest);
            Assert.True(Host.Run(() => Host.Log.Contains(Astrid + ": full save stored (" + newest.Length + " B)")));

            // Stored .fch files are framed, and Unframe strips that before comparing with the raw
            // profile.
            Assert.Equal(newest, ProfileFile.Unframe(File.ReadAllBytes(Host.Characters + Astrid + ".fch")));
            string[] backups = Directory.GetFiles(ServerSide.BackupFolder(Astrid));
            Assert.Single(backups);   // the second save falls within BackupIntervalMinutes
            // The one backup holds the copy from before the first save, and its file name parses
            // as a backup time.
            Assert.Equal(old, ProfileFile.Unframe(File.ReadAllBytes(backups[0])));
            Assert.NotNull(BackupPlan.ParseTime(Path.GetFileNameWithoutExtension(backups[0])));
        }

        [Fact]
        public void FullSavesThatMustNotOverwriteTheCopyAreNotStored()
        {
            Host.Fresh();
            byte[] stored = Host.Profile("Astrid");
            Host.WriteCharacter(Astrid, stored);
            Host.Peer astrid = Joined();
            // Stores the unchanged bytes under sequence 5, which the next sends are measured
            // against.
            astrid.Send(Transport.RpcSave, 5, stored);
            Assert.True(Host.Run(() => Host.Log.Contains("full save stored")));

            // Three saves follow that must all be refused: sequence 4 is below the stored 5,
            // sequence 6 is another character's profile, and sequence 7 is not a loadable profile.
            // The test waits for the last one's log line.
            astrid.Send(Transport.RpcSave, 4, Host.Profile("Astrid", p => p.GetInventory().AddItem("Stone", 1)));
            astrid.Send(Transport.RpcSave, 6, Host.Profile("Bjorn"));
            astrid.Send(Transport.RpcSave, 7, new byte[] { 1, 2, 3 });
            Assert.True(Host.Run(() => Host.Log.Contains("full save refused by the game's loader (3 B)")));

            Assert.Contains(Astrid + ": full save of another character 'bjorn' refused", Host.Log);
            // Exactly one "stored" line, and the file still holds the first bytes.
            Assert.Single(Host.Log.Split('\n'), line => line.Contains("full save stored"));
            Assert.Equal(stored, ProfileFile.Unframe(File.ReadAllBytes(Host.Characters + Astrid + ".fch")));
        }

        // S5
        [Fact]
        public void LiveStateIsWrittenOnWorldSaveAndOnDisconnect()
        {
            Host.Fresh();
            Host.WriteCharacter(Astrid, Host.Profile("Astrid", firstSpawn: false, worlds: 1));
            Host.Peer astrid = Joined();

            astrid.Send(Transport.RpcLive, 1, Host.PlayerData(p => p.GetInventory().AddItem("Stone", 3)));
            // A 5-byte payload is rejected as implausible and must not replace the accepted first
            // update.
            astrid.Send(Transport.RpcLive, 2, new byte[] { 0, 0, 0, 0, 9 });
            Assert.True(Host.Run(() => Host.Log.Contains("implausible live state (5 B) ignored")));
            ZNet.instance.SaveWorld(false);
            Assert.Contains("live state written", Host.Log);
            // Host.Stored reads back the file written by the world save.
            Assert.Equal(2, Host.Stored(Astrid).Items.Count);

            astrid.Send(Transport.RpcLive, 3, Host.PlayerData(p => p.GetInventory().AddItem("Resin", 5)));
            Host.Frames(0.2f);
            // The resin update is only awaited through the disconnect write. The stacks 1 and 5,
            // with no stack of 3, show that it replaced the earlier stone state.
            astrid.Socket.Close();
            Assert.True(Host.Run(() => Host.Log.Contains("disconnect)")));
            Assert.Equal(new[] { 1, 5 }, Host.Stored(Astrid).Items.Select(i => i.Stack));
        }

        // S6
        [Fact]
        public void ImportedCharacterIsStrippedStoredAndSentBack()
        {
            Host.Fresh();
            PluginConfig.ImportUntil.Value = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd HH:mm");
            Host.Peer astrid = Joined();

            // Imports a profile built with Host.Progress. The server strips it, stores it and
            // sends it back as a second load answer.
            astrid.Send(Transport.RpcImport, 1, Host.Profile("Astrid", Host.Progress, false, 2));
            Assert.True(Host.Run(() => astrid.Of(Transport.RpcLoad).Count == 2));

            Host.Message imported = astrid.Of(Transport.RpcLoad)[1];
            Assert.Equal((long)LoadMode.Imported, imported.Sequence);
            // The returned bytes equal the stored file once it is unframed.
            Assert.Equal(imported.Data, ProfileFile.Unframe(File.ReadAllBytes(Host.Characters + Astrid + ".fch")));
            PlayerDataView view = Host.Stored(Astrid);
            Assert.Empty(view.Items);
            Assert.Equal(0, view.KnownRecipes);
            Assert.Equal("", view.GuardianPower);
            Assert.Empty(view.Foods);
            Assert.Equal(20f, view.Skills.Single().Level);
            // Loads the stored file through the game's own PlayerProfile to confirm that stripping
            // set first spawn.
            var profile = new PlayerProfile(Astrid, FileHelpers.FileSource.Local);
            Assert.True(profile.Load());
            Assert.True(profile.m_firstSpawn);
        }

        [Fact]
        public void ImportNotOfferedIsIgnoredAndAFailedOneIsAnswered()
        {
            Host.Fresh();
            int port = Host.StartServer();
            Host.Peer closed = Join(port, "Astrid");
            Assert.True(Host.Run(() => closed.Of(Transport.RpcLoad).Count == 1));
            // This peer joined before any import window was set, so its import is only logged and
            // gets no further load.
            closed.Send(Transport.RpcImport, 1, Host.Profile("Astrid", Host.Progress, false, 2));
            Assert.True(Host.Run(() => Host.Log.Contains("import not offered on this connection, ignored")));

            // Opening the window affects only the later join; the earlier peer still holds a
            // single answer.
            PluginConfig.ImportUntil.Value = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd HH:mm");
            Host.Peer open = Join(port, "Bjorn", "76561198000000002");
            Assert.True(Host.Run(() => open.Of(Transport.RpcLoad).Count == 1));
            // A profile whose name differs from the joined character's gets an ImportFailed
            // answer, and no .fch file is written at all.
            open.Send(Transport.RpcImport, 1, Host.Profile("Erik", Host.Progress, false, 2));
            Assert.True(Host.Run(() => open.Of(Transport.RpcLoad).Count == 2));

            Assert.Equal((long)LoadMode.ImportFailed, open.Of(Transport.RpcLoad)[1].Sequence);
            Assert.Empty(Directory.GetFiles(Host.Characters, "*.fch"));
            Assert.Single(closed.Of(Transport.RpcLoad));
        }
    }
}
