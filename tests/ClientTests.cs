/*
 * Drives the plugin's client side through a join. Each test writes a local character file, starts
 * the client against a peer the test controls, and waits for the WaitingServer state. It then
 * sends the server's RpcLoad answer and checks what the client stored, logged, refused or sent
 * back. Waiting calls Host.Fresh first, so a test that calls it twice starts a new join each time.
 * A refusal is checked three ways: by the connection status, by the start-screen log text and by
 * the absence of a local player.
 */
using System.IO;
using System.Linq;
using IxdaRen.Core;
using Xunit;

namespace IxdaRen.Tests
{
    // The plugin in the stand-in player's game; the test plays the server with the real RPCs.
    public class ClientTests
    {
        /// <summary>
        /// The file that Waiting writes and that Stored reads back.
        /// </summary>
        static string LocalFile { get { return Host.Characters + "astrid.fch"; } }

        /// <summary>
        /// The test fails here if WaitingServer is not reached within Host.Run's default ten
        /// seconds of frames.
        /// </summary>
        static Host.Peer Waiting(byte[] local)
        {
            Host.Fresh();
            Host.WriteCharacter("astrid", local);
            Host.Peer server = Host.StartClient("astrid");
            Assert.True(Host.Run(() => ClientSide.Current == ClientSide.State.WaitingServer));
            return server;
        }

        /// <summary>
        /// The refusal is reached over frames, so this first waits for the start-screen log line.
        /// The code must then match both ZNet's connection status and the logged text.
        /// </summary>
        static void AssertRefused(int code)
        {
            Assert.True(Host.Run(() => Host.Log.Contains("start screen")));
            Assert.Equal(code, (int)ZNet.GetConnectionStatus());
            Assert.Contains("start screen: " + Texts.ForCode(code), Host.Log);
            Assert.Null(Player.m_localPlayer);
        }

        /// <summary>
        /// Unframe strips the framing that WriteCharacter added, so the result compares directly
        /// with raw profile bytes.
        /// </summary>
        static byte[] Stored()
        {
            return ProfileFile.Unframe(File.ReadAllBytes(LocalFile));
        }

        // C1
        [Fact]
        public void SpawnWaitsForTheServerAndFailsWithoutAnAnswer()
        {
            Host.Peer server = Waiting(Host.Profile("Astrid"));
            // After 0.3 s of frames with no answer, no player has spawned and exactly one hello,
            // carrying the plugin version, has reached the server.
            Host.Frames(0.3f);
            Assert.Null(Player.m_localPlayer);
            Assert.Equal(Plugin.Version, System.Text.Encoding.UTF8.GetString(server.Of(Transport.RpcHello).Single().Data));

            Host.Set(typeof(ClientSide), "_waitingSince", -100f);   // ServerCopyTimeoutSeconds have passed
            // With the wait start moved back, the refusal must carry the timeout code.
            AssertRefused(Texts.ErrTimeout);
        }

        // C2
        [Fact]
        public void ServerCopyReplacesTheLocalFileAndLoads()
        {
            // With firstSpawn false and one world that has a logout point, the local character
            // counts as already played.
            byte[] local = Host.Profile("Astrid", firstSpawn: false, worlds: 1);
            Host.Peer server = Waiting(local);
            // The server copy differs from the local file by nine stones, so the assertions can
            // tell which one was stored.
            byte[] copy = Host.Profile("Astrid", p => p.GetInventory().AddItem("Stone", 9), false, 1);

            // For RpcLoad, the sequence field carries the LoadMode. Here it is 0, and the copy is
            // the payload.
            server.Send(Transport.RpcLoad, 0, copy);
            Assert.True(Host.Run(() => Player.m_localPlayer != null));

            // The copy becomes the local file, the old file is kept framed beside it, and no probe
            // files are left behind.
            Assert.Equal(copy, Stored());
            Assert.Equal(ProfileFile.Frame(local), File.ReadAllBytes(LocalFile + ".beforeelralix"));
            Assert.Contains("server copy loaded (" + copy.Length + " B) for 'Astrid'", Host.Log);
            Assert.Empty(Directory.GetFiles(Host.Characters, "elralix-probe_*"));
        }

        [Fact]
        public void CopyTheLoaderRefusesOrAFailedImportEndsTheJoin()
        {
            byte[] local = Host.Profile("Astrid", firstSpawn: false, worlds: 1);
            // Three bytes are not a loadable profile, so the join is refused and the local file
            // stays as it was.
            Waiting(local).Send(Transport.RpcLoad, 0, new byte[] { 1, 2, 3 });
            AssertRefused(Texts.ErrServerCopyBroken);
            Assert.Equal(local, Stored());

            // This is a fresh join, because Waiting resets the host; ImportFailed without data
            // ends the join with its own code.
            Waiting(local).Send(Transport.RpcLoad, (long)LoadMode.ImportFailed, new byte[0]);
            AssertRefused(Texts.ErrImportFailed);
        }

        [Fact]
        public void CharacterWithProgressIsImportedWhenOffered()
        {
            byte[] local = Host.Profile("Astrid", Host.Progress, false, 1);
            Host.Peer server = Waiting(local);

            // ImportAllowed makes the client send its whole local profile on RpcImport and stay
            // unspawned until the server answers again.
            server.Send(Transport.RpcLoad, (long)LoadMode.ImportAllowed, new byte[0]);
            Assert.True(Host.Run(() => server.Of(Transport.RpcImport).Count == 1));
            Assert.Equal(local, server.Of(Transport.RpcImport)[0].Data);
            Assert.Null(Player.m_localPlayer);

            // The server's answer is a profile whose player data is the stripped progress, sent
            // with LoadMode.Imported.
            byte[] stripped = PlayerDataStrip.Strip(Host.PlayerData(Host.Progress));
            server.Send(Transport.RpcLoad, (long)LoadMode.Imported, Host.Profile("Astrid", p => p.Load(new ZPackage(stripped))));
            Assert.True(Host.Run(() => Host.Log.Contains("[Center] " + Texts.Imported)));
            Assert.Contains("server copy loaded", Host.Log);
            // The newest logged inventory line must show a single torch.
            Assert.EndsWith("inventory: Torch x1", Host.Log.Split('\n').Last(line => line.StartsWith("inventory:")).Trim());
        }

        // C3
        [Fact]
        public void NewCharacterIsSavedToTheServerAfterSpawnOnSaveAndOnQuit()
        {
            Host.Peer server = Waiting(Host.Profile("Astrid"));
            // Normal mode with no data, for a character without progress, is accepted as a new
            // character.
            server.Send(Transport.RpcLoad, (long)LoadMode.Normal, new byte[0]);
            Assert.True(Host.Run(() => Host.Log.Contains("no server copy, new character accepted")));

            // The first save follows the spawn on its own, and it matches the local file byte for
            // byte.
            Assert.True(Host.Run(() => server.Of(Transport.RpcSave).Count == 1));
            Assert.Contains("new character: first save to the server", Host.Log);
            Assert.Equal(Stored(), server.Of(Transport.RpcSave)[0].Data);

            Game.instance.SavePlayerProfile(true, false);
            Assert.True(Host.Run(() => server.Of(Transport.RpcSave).Count == 2));

            // A change made just before logout must still reach the server. The log shows the
            // logout blocking and waiting for the socket to close.
            Player.m_localPlayer.GetInventory().AddItem("Resin", 3);
            Game.instance.Logout(true, false);
            Assert.Contains("), blocking", Host.Log);
            Assert.Contains("socket close: waited", Host.Log);
            Assert.True(Host.Run(() => server.Of(Transport.RpcSave).Count == 3));
            Assert.Equal(Stored(), server.Of(Transport.RpcSave)[2].Data);
            // Saves are numbered from 1 in the order they are sent.
            Assert.Equal(new long[] { 1, 2, 3 }, server.Of(Transport.RpcSave).Select(m => m.Sequence));
        }

        [Fact]
        public void LiveStatesFollowChangesAndAPeriodicFullSaveFollows()
        {
            Host.Peer server = Waiting(Host.Profile("Astrid", firstSpawn: false, worlds: 1));
            server.Send(Transport.RpcLoad, 0, Host.Profile("Astrid", firstSpawn: false, worlds: 1));
            Assert.True(Host.Run(() => Player.m_localPlayer != null));

            // A change of inventory sends a live state without any timer having to pass.
            Player.m_localPlayer.GetInventory().AddItem("Stone", 2);
            Assert.True(Host.Run(() => server.Of(Transport.RpcLive).Count == 1));
            Assert.Equal(new[] { 1, 2 }, PlayerDataView.Parse(server.Of(Transport.RpcLive)[0].Data).Items.Select(i => i.Stack));

            Player.m_localPlayer.GetSkills().RaiseSkill(Skills.SkillType.Swords, 7f);
            Host.Set(typeof(ClientSide), "_lastLive", -100f);   // SkillSendSeconds have passed
            Assert.True(Host.Run(() => server.Of(Transport.RpcLive).Count == 2));
            // The live state carries a single skill, at the raised level of 7.
            Assert.Equal(7f, PlayerDataView.Parse(server.Of(Transport.RpcLive)[1].Data).Skills.Single().Level);

            // With FullSaveMinutes set to 1 and the last full save moved back, a full save
            // follows. It is numbered after the second live state.
            PluginConfig.FullSaveMinutes.Value = 1;
            Host.Set(typeof(ClientSide), "_lastFullSave", -100f);   // a minute has passed
            Assert.True(Host.Run(() => server.Of(Transport.RpcSave).Count == 1));
            Assert.True(server.Of(Transport.RpcSave)[0].Sequence > server.Of(Transport.RpcLive)[1].Sequence);
        }

        // C4
        [Fact]
        public void RefusedCharacterIsNeverSavedLocallyAndTheReasonIsShown()
        {
            byte[] local = Host.Profile("Astrid", Host.Progress, false, 1);
            Host.Peer server = Waiting(local);

            // Normal mode for a character with progress is refused. A game save made afterwards
            // must be skipped, leaving the file unchanged and the server without any save.
            server.Send(Transport.RpcLoad, (long)LoadMode.Normal, new byte[0]);
            AssertRefused(Texts.ErrHasProgress);
            Game.instance.SavePlayerProfile(true, false);

            Assert.Contains("save skipped: the server refused this character", Host.Log);
            Assert.Equal(local, Stored());
            Assert.Empty(server.Of(Transport.RpcSave));
        }
    }
}
