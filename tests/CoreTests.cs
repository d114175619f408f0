/*
 * Checks, one area per test, the pure rules under the server and client jobs: backup naming, due
 * times and pruning; parsing of the import window; the live ledger's choice of which state to
 * keep; chunked, deflated transport and its reassembly; profile framing and player-data splicing;
 * stripping and in-place edits of player data; character file names and lookups; and admission
 * decisions. Tests that touch the save folder or the transport call Host.Fresh first. SlowSocket
 * models a send queue that drains over real time, for the blocking send.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IxdaRen.Core;
using Xunit;

namespace IxdaRen.Tests
{
    // The rules the server and client jobs rest on.
    public class CoreTests
    {
        /// <summary>
        /// The fixed moment that the time-based rules are measured from.
        /// </summary>
        static readonly DateTime Noon = new DateTime(2026, 12, 10, 12, 0, 0);

        [Fact]
        public void BackupPlanNamesDueTimesAndPruning()
        {
            var existing = new List<string> { "2026-12-10T12-00-00" };
            // A name already taken for the same second gets a -2 suffix.
            Assert.Equal("2026-12-10T12-00-00-2", BackupPlan.NameFor(Noon, existing));
            // A backup is due once the interval has passed since the newest one: 29 minutes is not
            // enough, 30 is.
            Assert.False(BackupPlan.IsDue(existing, Noon.AddMinutes(29), 30));
            Assert.True(BackupPlan.IsDue(existing, Noon.AddMinutes(30), 30));
            Assert.True(BackupPlan.IsDue(existing, Noon.AddMinutes(-5), 30));      // the clock went back
            // Names that are not timestamps are ignored, so a folder holding only such names is
            // due.
            Assert.True(BackupPlan.IsDue(new[] { "notes" }, Noon, 30));
            var names = new[] { "2026-12-10T12-00-02", "2026-12-10T12-00-00", "notes", "2026-12-10T12-00-01" };
            // Non-timestamp names are skipped and the rest are ordered oldest first. Keeping 1
            // deletes the two oldest, and keeping 0 gives the same list, so the newest backup
            // survives.
            Assert.Equal(new[] { "2026-12-10T12-00-00", "2026-12-10T12-00-01" }, BackupPlan.ToDelete(names, 1));
            Assert.Equal(new[] { "2026-12-10T12-00-00", "2026-12-10T12-00-01" }, BackupPlan.ToDelete(names, 0));
        }

        [Fact]
        public void ImportWindowIsOpenUpToItsMomentAndClosedWithoutOne()
        {
            // Surrounding spaces are trimmed. The window includes its own end moment and is closed
            // one second later.
            DateTime? until = ImportWindow.ParseUntil(" 2026-12-10 12:00 ");
            Assert.True(ImportWindow.IsOpen(until, Noon));
            Assert.False(ImportWindow.IsOpen(until, Noon.AddSeconds(1)));
            // An empty setting means there is no window.
            Assert.False(ImportWindow.IsOpen(ImportWindow.ParseUntil(""), Noon));
            // Any other format throws FormatException instead of reading as closed.
            Assert.Throws<FormatException>(() => ImportWindow.ParseUntil("10.12.2026"));
        }

        [Fact]
        public void LiveLedgerKeepsOnlyTheNewestUnstoredState()
        {
            var ledger = new LiveLedger();
            Assert.True(ledger.OnLive(new LiveSnapshot(3, new byte[4])));
            // A live state older than the one already held is rejected.
            Assert.False(ledger.OnLive(new LiveSnapshot(2, new byte[4])));      // reordered
            // A full save at sequence 3 covers the pending state and clears it. Repeating the
            // save, or sending a live state at that sequence, is then rejected.
            Assert.True(ledger.OnFullSave(3));
            Assert.Null(ledger.Pending);
            Assert.False(ledger.OnFullSave(3));
            Assert.False(ledger.OnLive(new LiveSnapshot(3, new byte[4])));
            var pending = new LiveSnapshot(5, new byte[4]);
            ledger.OnLive(pending);
            // Dropping a different snapshot object with the same sequence leaves the pending one
            // in place.
            ledger.Drop(new LiveSnapshot(5, new byte[4]));
            Assert.Same(pending, ledger.TakePending());
            // Applying the taken snapshot raises StoredSequence to 5, and nothing stays pending.
            ledger.MarkApplied(pending);
            Assert.Equal(5, ledger.StoredSequence);
            Assert.Null(ledger.TakePending());
        }

        [Fact]
        public void ChunksReassembleInAnyOrderWithinTheirLimits()
        {
            byte[] data = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            List<byte[]> parts = Chunks.Split(data, 300);
            // 1000 bytes split at 300 give three full parts and a 100-byte remainder.
            Assert.Equal(new[] { 300, 300, 300, 100 }, parts.Select(p => p.Length));
            var reassembler = new Reassembler();
            // Add takes a key, a message id, an index, a count, the part and a time. It returns
            // the data only when the last missing part of that key's message arrives. A part under
            // another key never mixes in.
            Assert.Null(reassembler.Add("a", 1, 3, 4, parts[3], 0));
            Assert.Null(reassembler.Add("b", 1, 0, 4, parts[0], 0));
            Assert.Null(reassembler.Add("a", 1, 0, 4, parts[0], 0));
            Assert.Null(reassembler.Add("a", 1, 2, 4, parts[2], 0));
            Assert.Equal(data, reassembler.Add("a", 1, 1, 4, parts[1], 0));
            reassembler.Forget("b");
            Assert.Equal(0, reassembler.Count);
            // A part added at time ExpirySeconds + 1 evicts c's older part, so only d remains.
            reassembler.Add("c", 2, 0, 2, parts[0], 0);
            reassembler.Add("d", 2, 0, 2, parts[0], Reassembler.ExpirySeconds + 1);   // c's part has expired
            Assert.Equal(1, reassembler.Count);
            // A part that claims a different count for a message already started throws.
            Assert.Throws<InvalidDataException>(() => reassembler.Add("d", 2, 1, 3, parts[1], 0));
            // An index equal to the count is out of range.
            Assert.Throws<InvalidDataException>(() => reassembler.Add("e", 1, 4, 4, parts[1], 0));
            Assert.Equal(data, Chunks.Inflate(Chunks.Deflate(data)));
            // A limit of 999 rejects output that inflates to 1000 bytes.
            Assert.Throws<InvalidDataException>(() => Chunks.Inflate(Chunks.Deflate(data), 999));
        }

        [Fact]
        public void SendGoesOnWhileTheQueueKeepsDrainingPastTheTimeout()
        {
            Host.Fresh();
            var data = new byte[700_000];
            new Random(1).NextBytes(data);   // four parts that do not deflate, queued over some 33 s
            var socket = new SlowSocket();
            // SendBlocking must return only after every part has gone to the socket, even though
            // draining outlasts its timeout. Replaying the recorded packages must rebuild the
            // data.
            Transport.SendBlocking(new ZNetPeer(socket), Transport.RpcSave, 1, data);
            var reassembler = new Reassembler();
            byte[] received = null;
            foreach (ZPackage pkg in socket.Sent)
            {
                // Skips the leading string that comes before each payload package.
                pkg.ReadString();
                Transport.Receive(reassembler, "slow", pkg.ReadPackage(), out received, out long sequence);
            }
            Assert.Equal(data, received);
        }

        /// <summary>A connection whose send queue drains steadily at 15 kB/s.</summary>
        sealed class SlowSocket : ISocket
        {
            readonly Stopwatch m_clock = Stopwatch.StartNew();
            /// <summary>
            /// The number of bytes waiting, and the clock time of the last drain.
            /// </summary>
            double m_queued;
            double m_drainedAt;
            public readonly List<ZPackage> Sent = new List<ZPackage>();

            public bool IsConnected() { return true; }
            public string GetHostName() { return "slow"; }
            /// <summary>
            /// Drains before reporting, so the size falls as real time passes.
            /// </summary>
            public int GetSendQueueSize() { Drain(); return (int)m_queued; }
            public void Flush() { }
            public ZPackage Recv() { return null; }
            public void Close() { }

            public void Send(ZPackage pkg)
            {
                Drain();
                m_queued += pkg.GetArray().Length;
                Sent.Add(new ZPackage(pkg.GetArray()));
            }

            void Drain()
            {
                double now = m_clock.Elapsed.TotalSeconds;
                // Removes 15,000 bytes per elapsed second, never going below zero. For example,
                // 300,000 queued and 2 s later leaves 270,000.
                m_queued = Math.Max(0, m_queued - (now - m_drainedAt) * 15_000);
                m_drainedAt = now;
            }
        }

        [Fact]
        public void ProfileFileFramesAndSplicesPlayerData()
        {
            Host.Fresh();
            byte[] profile = Host.Profile("Astrid");
            Assert.Equal(profile, ProfileFile.Unframe(ProfileFile.Frame(profile)));
            // A 4-byte length of 100 followed by only 10 bytes is rejected.
            Assert.Throws<InvalidDataException>(() => ProfileFile.Unframe(BitConverter.GetBytes(100).Concat(new byte[10]).ToArray()));

            var loaded = new PlayerProfile("x", FileHelpers.FileSource.Local);
            Host.WriteCharacter("x", profile);
            Assert.True(loaded.Load());
            byte[] current = ServerSide.PlayerDataRef(loaded);
            byte[] spliced = ProfileFile.ReplacePlayerData(profile, current, new byte[] { 34, 0, 0, 0 });
            // The result keeps the profile up to the old data's 4-byte length. It then appends the
            // new length, 4, and the four new bytes.
            Assert.Equal(profile.Take(profile.Length - current.Length - 4).Concat(new byte[] { 4, 0, 0, 0, 34, 0, 0, 0 }), spliced);
            // The current bytes must match those actually in the profile.
            Assert.Throws<InvalidDataException>(() => ProfileFile.ReplacePlayerData(profile, new byte[] { 1, 2, 3, 4 }, current));
            // With flag 0x00 and no current data, the flag becomes 0x01, and a length of 1 and the
            // byte are appended.
            byte[] empty = ProfileFile.ReplacePlayerData(new byte[] { 7, 0x00 }, null, new byte[] { 1 });
            Assert.Equal(new byte[] { 7, 0x01, 1, 0, 0, 0, 1 }, empty);
            // A flag that is already set, with no current data, throws.
            Assert.Throws<InvalidDataException>(() => ProfileFile.ReplacePlayerData(new byte[] { 7, 0x01 }, null, new byte[] { 1 }));

            Assert.False(ProfileFile.IsPlausiblePlayerData(current, new byte[] { 33, 0, 0, 0 }));   // older version
            // Without current data to compare against, the data passes.
            Assert.True(ProfileFile.IsPlausiblePlayerData(null, current));
        }

        [Fact]
        public void StripResetsProgressButKeepsSkillsAndCustomData()
        {
            byte[] data = Host.PlayerData(Host.Progress);
            // Strip empties items, recipes, power and foods, and resets max health to BaseHealth.
            // The skill at 20 survives.
            PlayerDataView view = PlayerDataView.Parse(PlayerDataStrip.Strip(data));
            Assert.Empty(view.Items);
            Assert.Equal(0, view.KnownRecipes);
            Assert.Equal("", view.GuardianPower);
            Assert.Empty(view.Foods);
            Assert.Equal(PlayerDataStrip.BaseHealth, view.MaxHealth);
            Assert.Equal(20f, view.Skills.Single().Level);
            // Data that starts with 33 is refused.
            Assert.Throws<InvalidDataException>(() => PlayerDataStrip.Strip(new byte[] { 33, 0, 0, 0, 0 }));
        }

        [Fact]
        public void PlayerDataViewReplacesPowerAndSkillsInPlace()
        {
            byte[] data = Host.PlayerData(Host.Progress);
            PlayerDataView view = PlayerDataView.Parse(data);
            Assert.Equal("GP_Eikthyr", view.GuardianPower);
            Assert.Equal(new[] { 1, 20 }, view.Items.Select(i => i.Stack));
            Assert.Equal("CookedMeat", view.Foods.Single().Key);

            // A null power is cleared to an empty string, and the items are left alone.
            PlayerDataView cleared = PlayerDataView.Parse(PlayerDataView.WithGuardianPower(data, null));
            Assert.Equal("", cleared.GuardianPower);
            Assert.Equal(view.Items.Count, cleared.Items.Count);

            // Setting Swords to 55 adds it after Run, and the recipe count is unchanged.
            PlayerDataView skilled = PlayerDataView.Parse(PlayerDataView.WithSkillLevel(data, (int)Skills.SkillType.Swords, 55f));
            Assert.Equal(new[] { 20f, 55f }, skilled.Skills.Select(s => s.Level));
            Assert.Equal(1, skilled.KnownRecipes);
            // Setting a skill to 0 removes it entirely.
            Assert.Empty(PlayerDataView.Parse(PlayerDataView.WithSkillLevel(data, (int)Skills.SkillType.Run, 0f)).Skills);
            // Levels above 100 throw.
            Assert.Throws<ArgumentOutOfRangeException>(() => PlayerDataView.WithSkillLevel(data, 1, 101f));
        }

        [Fact]
        public void CharacterFilesNamesAndQueries()
        {
            // The name is lowercased, dots and slashes become underscores, and the id prefix is
            // added.
            Assert.Equal("Steam_765_a_b_c", CharacterFileName.For("765", "A.B/C"));
            Assert.Equal("host_1", CharacterFileName.Account("host:1"));
            // The account must be followed directly by an underscore, and backup-suffixed names
            // are excluded.
            Assert.True(CharacterFileName.BelongsTo("Steam_765_astrid", "Steam_765"));
            Assert.False(CharacterFileName.BelongsTo("Steam_7650_astrid", "Steam_765"));
            Assert.False(CharacterFileName.BelongsTo("Steam_765_astrid_backup_1", "Steam_765"));

            var files = new[] { "Steam_1_astrid", "Steam_2_astrid", "Steam_3_bjorn" };
            // A name matches without regard to case, and '@' selects an exact file name.
            Assert.Equal("Steam_3_bjorn", CharacterQuery.Resolve(files, "Bjorn", out _));
            Assert.Equal("Steam_2_astrid", CharacterQuery.Resolve(files, "@Steam_2_astrid", out _));
            // A name matching two files resolves to null with an error, as does a bare '@'.
            Assert.Null(CharacterQuery.Resolve(files, "astrid", out string error));
            Assert.Contains("несколько", error);
            Assert.Null(CharacterQuery.Resolve(files, "@", out error));
            Assert.Equal("не указан персонаж", error);
            Assert.Equal("Steam_1", CharacterQuery.AccountOf("Steam_1_astrid"));
            // The account part depends on the prefix: two segments for the Steam form and three
            // for the host form. The rest is the name, underscores included.
            Assert.Equal("a_b_c", CharacterQuery.NameOf("Steam_765_a_b_c"));
            Assert.Equal("alice_astrid", CharacterQuery.Resolve(new[] { "alice_astrid", "host_x_y_bjorn" }, "Astrid", out _));
            Assert.Equal("host_x_y_bjorn", CharacterQuery.Resolve(new[] { "alice_astrid", "host_x_y_bjorn" }, "Bjorn", out _));
            Assert.Equal("host_x_y", CharacterQuery.AccountOf("host_x_y_bjorn"));
        }

        [Fact]
        public void AdmissionRules()
        {
            string[] files = { "Steam_1_astrid" };
            // Only the first flag alone, with a file already under the account, counts as a second
            // character.
            Assert.True(Admission.IsSecondCharacter(true, false, false, "Steam_1", files));
            Assert.False(Admission.IsSecondCharacter(true, true, false, "Steam_1", files));
            Assert.False(Admission.IsSecondCharacter(true, false, true, "Steam_1", files));
            Assert.False(Admission.IsSecondCharacter(false, false, false, "Steam_1", files));

            // A server copy is always used. Without one, Normal mode accepts when the count is 0
            // and refuses at 1, and ImportAllowed leads to an import.
            Assert.Equal(JoinDecision.UseServerCopy, Admission.OnServerAnswer(true, LoadMode.Normal, false, 3));
            Assert.Equal(JoinDecision.AcceptNew, Admission.OnServerAnswer(false, LoadMode.Normal, true, 0));
            Assert.Equal(JoinDecision.RefuseHasProgress, Admission.OnServerAnswer(false, LoadMode.Normal, true, 1));
            Assert.Equal(JoinDecision.Import, Admission.OnServerAnswer(false, LoadMode.ImportAllowed, false, 0));
        }
    }
}
