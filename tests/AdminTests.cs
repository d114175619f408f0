using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Elralix.Admin;
using HarmonyLib;
using IxdaRen.Core;
using Xunit;

namespace IxdaRen.Tests
{
    // The admin channel on the stand-in dedicated server, and the chars verbs through AdminRegistry.
    public class AdminTests
    {
        /// <summary>
        /// The file name of the stored character. Its Steam id part matches the id that A1 writes
        /// to adminlist.txt and that the peers connect with.
        /// </summary>
        const string Astrid = "Steam_76561198000000001_astrid";

        /// <summary>
        /// This sends a non-zero CharacterID, so the server sees a character in the world. Without
        /// it, the admin channel would not answer this peer. The reply handler skips the first two
        /// ints of a reply and records "code:text".
        /// </summary>
        static Host.Peer InWorld(int port, string name, string steamId, List<string> replies)
        {
            Host.Peer peer = Host.Connect(port, steamId);
            peer.Join(name);
            peer.Rpc.Invoke("CharacterID", 5L);
            peer.Rpc.Register<ZPackage>(AdminProtocol.ReplyRpc, (rpc, reply) =>
            {
                reply.ReadInt();
                reply.ReadInt();
                replies.Add(reply.ReadInt() + ":" + reply.ReadString());
            });
            return peer;
        }

        /// <summary>
        /// Request layout: protocol, the int 1, module, line. Passing a protocol other than
        /// AdminProtocol.Version makes the server answer Invalid.
        /// </summary>
        static void Request(Host.Peer peer, string module, string line, int protocol = AdminProtocol.Version)
        {
            var pkg = new ZPackage();
            pkg.Write(protocol);
            pkg.Write(1);
            pkg.Write(module);
            pkg.Write(line);
            peer.Rpc.Invoke(AdminProtocol.RequestRpc, pkg);
        }

        /// <summary>A stored character, progressed, on a running server.</summary>
        static int Stored()
        {
            Host.Fresh();
            Host.WriteCharacter(Astrid, Host.Profile("Astrid", Host.Progress, false, 1));
            return Host.StartServer();
        }

        /// <summary>
        /// Calls the shared registry directly, without the RPC, as admin "Админ" with id "1". The
        /// assert fails the test if the handler threw.
        /// </summary>
        static string Chars(string line)
        {
            AdminReply reply = AdminRegistry.Shared.Dispatch("chars", line, "Админ", "1", out Exception error);
            Assert.Null(error);
            return reply.Text;
        }

        // A1
        [Fact]
        public void RpcRequestsAreAnsweredForAdminsInTheWorldOnly()
        {
            Host.Fresh();
            int port = Host.StartServer();
            // IsAdmin compares each trimmed line with the peer's host name. For an accepted
            // socket, that name is the Steam id sent in the first package. So Astrid's peer is an
            // admin and Bjorn's is not.
            File.WriteAllText(Path.Combine(SaveSystem.SaveDataPath, "adminlist.txt"), "76561198000000001\n");
            var adminReplies = new List<string>();
            var playerReplies = new List<string>();
            Host.Peer admin = InWorld(port, "Astrid", "76561198000000001", adminReplies);
            Host.Peer player = InWorld(port, "Bjorn", "76561198000000002", playerReplies);
            Host.Frames(1.2f);   // the channel takes new connections once a second

            Request(admin, "chars", "list");
            // This relies on 2 not being AdminProtocol.Version.
            Request(admin, "chars", "list", 2);
            Request(admin, "mine", "status");
            Request(player, "chars", "list");
            // Four requests go out: three from the admin and one from the player. Each is answered
            // once.
            Assert.True(Host.Run(() => adminReplies.Count == 3 && playerReplies.Count == 1));

            // No character was stored after Host.Fresh, so the list is empty.
            Assert.Equal(AdminProtocol.Done + ":персонажей на сервере нет", adminReplies[0]);
            Assert.StartsWith(AdminProtocol.Invalid + ":неверный запрос: обновите Elralix Admin", adminReplies[1]);
            Assert.Equal(AdminProtocol.NoModule + ":модуля mine нет на сервере; есть: chars", adminReplies[2]);
            Assert.Equal(AdminProtocol.Denied + ":отказано: нужны права администратора", playerReplies[0]);
        }

        // A2
        [Fact]
        public void CommandFileIsReadDeletedAndAnswered()
        {
            Host.Fresh();
            Host.StartServer();
            string command = Path.Combine(Paths.ConfigPath, "elralix.Characters.command");
            File.WriteAllText(command, "status\n");

            Assert.True(Host.Run(() => Host.Log.Contains("Персонажи: персонажей на сервере 0, в сети 0, резервных копий 0; перенос закрыт")));
            Assert.False(File.Exists(command));
            Assert.Contains("Персонажи: команда «status».", Host.Log);
        }

        // A3
        [Fact]
        public void ReadingVerbs()
        {
            Stored();
            Assert.Equal("персонажей на сервере 1, в сети 0, резервных копий 0; перенос закрыт", Chars("status"));
            Assert.Contains("restore <персонаж> <копия|last>", Chars("help"));
            Assert.StartsWith(Astrid + " — не в сети, сохранён ", Chars("list"));
            Assert.StartsWith("ui=1\nchar=" + Astrid + ";astrid;0;", Chars("ui"));
            Assert.StartsWith("неизвестное действие «fly»; есть: status, help", Chars("fly"));

            string info = Chars("info Astrid");
            Assert.Contains("Astrid (" + Astrid + "), не в сети", info);
            Assert.Contains("сила Форсакена: GP_Eikthyr", info);
            Assert.Contains("вещей 2: Факел, Дерево ×20", info);
            Assert.Contains("навыки: Run 20", info);
            Assert.Contains("еда: Жареное мясо кабана (10 мин)", info);
            Assert.Contains("рецептов 1", info);
        }

        [Fact]
        public void BackupVerbsSnapshotListAndRestore()
        {
            Stored();
            // The reply reads "<id>: копия <time>". Cutting the prefix leaves the time, which
            // BackupPlan.ParseTime must accept.
            string snapshot = Chars("snapshot astrid").Substring((Astrid + ": копия ").Length);
            Assert.NotNull(BackupPlan.ParseTime(snapshot));
            Chars("strip astrid");
            Assert.Empty(Host.Stored(Astrid).Items);

            // There are two copies after one explicit snapshot, so strip makes a copy of its own.
            Assert.StartsWith(Astrid + ": копий 2 (новые сверху)\n", Chars("backups astrid"));
            Assert.Contains("backup=" + Astrid + ";" + snapshot + ";2;20", Chars("ui @" + Astrid));
            Assert.StartsWith(Astrid + ": копии «1999» нет", Chars("restore astrid 1999"));
            // "last" restores the copy made just before strip, which brings back the two items.
            Assert.Contains("восстановлен из копии", Chars("restore astrid last"));
            Assert.Equal(2, Host.Stored(Astrid).Items.Count);
        }

        [Fact]
        public void ChangeVerbsAndTheirRefusals()
        {
            Stored();
            // The skill name matches regardless of case. A skill the character lacks is added
            // after the existing Run 20, giving the levels 20 then 55.
            Assert.Contains("навык Swords = 55", Chars("skill astrid swords 55"));
            Assert.Equal(new[] { 20f, 55f }, Host.Stored(Astrid).Skills.Select(s => s.Level));
            Assert.StartsWith("навык «Flying» не найден; навыки: Swords", Chars("skill astrid Flying 5"));
            // 101 is just above the accepted range of 0 to 100.
            Assert.Equal("уровень — число от 0 до 100", Chars("skill astrid Swords 101"));
            Assert.StartsWith("не хватает аргументов", Chars("skill astrid"));
            Assert.Equal("персонаж «erik» не найден", Chars("clearpower erik"));

            Chars("clearpower astrid");
            Assert.Equal("", Host.Stored(Astrid).GuardianPower);
            // resetskills removes every skill but keeps the food. Only strip clears the food as
            // well as the items.
            Chars("resetskills astrid");
            Assert.Empty(Host.Stored(Astrid).Skills);
            Assert.Single(Host.Stored(Astrid).Foods);

            Chars("strip astrid");
            PlayerDataView stripped = Host.Stored(Astrid);
            Assert.Empty(stripped.Items);
            Assert.Empty(stripped.Foods);
        }

        [Fact]
        public void UnstuckForgetsThisWorldsLogoutPoint()
        {
            Stored();
            var profile = new PlayerProfile(Astrid, FileHelpers.FileSource.Local);
            profile.Load();
            // Reads the private world map. The later check reads this same dictionary after Load,
            // so it relies on Load refilling it rather than replacing it.
            var worlds = Traverse.Create(profile).Field("m_worldData").GetValue<Dictionary<long, PlayerProfile.WorldPlayerData>>();
            worlds[ZNet.instance.GetWorldUID()] = new PlayerProfile.WorldPlayerData { m_haveLogoutPoint = true };
            profile.Save();

            Assert.Contains("точка выхода в этом мире забыта", Chars("unstuck astrid"));

            profile.Load();
            Assert.False(worlds[ZNet.instance.GetWorldUID()].m_haveLogoutPoint);
            // World 1's logout point comes from the stored profile and must be left alone. Only
            // the current world's point is forgotten.
            Assert.True(worlds[1].m_haveLogoutPoint);
            Assert.Equal(2, Host.Stored(Astrid).Items.Count);
            // The items are untouched, and the folder holds only the .fch file. Host.Characters
            // ends with a separator, so the full path from GetFiles matches.
            Assert.Equal(new[] { Host.Characters + Astrid + ".fch" }, Directory.GetFiles(Host.Characters));
        }

        [Fact]
        public void OnlinePlayerIsDisconnectedBeforeAChange()
        {
            // Stored returns the server's port.
            Host.Peer astrid = Host.Connect(Stored(), "76561198000000001");
            // Listen comes before Join, so the server's RpcLoad answer is recorded.
            astrid.Listen(Transport.RpcLoad);
            astrid.Join("Astrid");
            Assert.True(Host.Run(() => astrid.Of(Transport.RpcLoad).Count == 1));

            Assert.Contains("Игрок был в сети — отключён.", Chars("clearpower astrid"));
            Assert.True(Host.Run(() => astrid.Errors.Count == 1));
            // The kicked player receives the Error RPC with ErrorDisconnected, and the server
            // drops the peer.
            Assert.Equal((int)ZNet.ConnectionStatus.ErrorDisconnected, astrid.Errors[0]);
            Assert.Empty(ZNet.instance.GetPeers());
        }

        [Fact]
        public void ArchiveAndImportWindowVerbs()
        {
            Stored();
            Assert.Contains("убран в архив characters_local/archive/", Chars("archive astrid"));
            Assert.Equal("персонажей на сервере нет", Chars("list"));
            // The reply names only the archive/ prefix, so the file is searched for in every
            // subfolder.
            Assert.Single(Directory.GetFiles(Path.Combine(Host.Characters, "archive"), Astrid + ".fch", SearchOption.AllDirectories));

            string cfg = Path.Combine(Paths.ConfigPath, "elralix.Characters.cfg");
            Assert.Equal("перенос открыт до 2099-01-31 23:59 (записано в cfg)", Chars("import until 2099-01-31 23:59"));
            Assert.Contains("ImportUntil = 2099-01-31 23:59", File.ReadAllText(cfg));
            Assert.Equal("перенос открыт до 2099-01-31 23:59", Chars("import"));
            Assert.StartsWith("дата «tomorrow» не разобрана", Chars("import until tomorrow"));
            Assert.Equal("перенос закрыт (ImportUntil пуст, записано в cfg)", Chars("import close"));
            // Removing "\r" keeps the check valid whether the cfg is written with CRLF or LF line
            // ends.
            Assert.Contains("ImportUntil = \n", File.ReadAllText(cfg).Replace("\r", ""));
        }
    
        [Fact]
        public void CommandLinesParse()
        {
            // The verb is lowercased. Quotes keep a name with a space as one argument, and
            // repeated blanks are ignored.
            AdminCommand command = AdminCommand.Parse("  SKILL \"Old Astrid\"  Swords   55 ");
            Assert.Equal("skill", command.Verb);
            Assert.Equal(new[] { "Old Astrid", "Swords", "55" }, command.Args);
            // A quoted empty string still gives one, empty, token.
            Assert.Equal(new[] { "" }, AdminCommand.Tokens("\"\""));
            Assert.Equal("", AdminCommand.Parse(null).Verb);
            Assert.True(AdminCommand.TryId(" @ Steam_1_a", out string id));
            Assert.Equal("Steam_1_a", id);
            // "@" followed only by blanks is not an id.
            Assert.False(AdminCommand.TryId("@ ", out _));
        }

        [Fact]
        public void ProtocolChecksAndTexts()
        {
            Assert.Null(AdminProtocol.Check(AdminProtocol.Version, "chars", "list"));
            Assert.Equal(AdminProtocol.Invalid, AdminProtocol.Check(AdminProtocol.Version, null, "list").Code);
            // 250 characters is the longest line accepted; 251 is Invalid.
            Assert.Equal(AdminProtocol.Invalid, AdminProtocol.Check(AdminProtocol.Version, "chars", new string('x', 251)).Code);
            Assert.Null(AdminProtocol.Check(AdminProtocol.Version, "chars", new string('x', 250)));
            Assert.Equal("help", AdminProtocol.Shown(" ", "list"));
            Assert.Equal(AdminProtocol.MaxReply, AdminProtocol.Truncate(new string('x', 5000)).Length);
            Assert.Equal("a b", AdminProtocol.ForLog("a\nb"));
            Assert.Equal("first", AdminProtocol.FirstLine("first\r\nsecond"));
            // Lines without "name:" are dropped. A capitalised name is dropped too, both as a verb
            // ("Bad") and as a whole module ("X").
            Dictionary<string, string[]> help = AdminProtocol.ParseHelp("chars: list, info, Bad\nnot a module line\nX: y");
            Assert.Equal(new[] { "chars" }, help.Keys);
            Assert.Equal(new[] { "list", "info" }, help["chars"]);
            Assert.Equal("укажите действие; есть: a", AdminProtocol.Unknown("", new[] { "a" }));
        }

        [Fact]
        public void UiRowsAreSafeAndTheReplyStaysWithinItsLimit()
        {
            // ";" becomes "," and a tab becomes a space, so a row's fields stay split by ";" only.
            Assert.Equal("note=a,b c", AdminUi.Row("note", "a;b\tc"));
            // Booleans are written as 1 and 0.
            Assert.Equal("char=1;0;2.5", AdminUi.Row("char", true, false, 2.5));
            // A row key with capitals is refused.
            Assert.Throws<ArgumentException>(() => AdminUi.Row("Char", 1));
            // 100 rows of "row=" plus 100 x's are offered. The 37 that fit are kept, and the
            // remaining 63 are counted in a final "more" row.
            string text = AdminUi.Text(Enumerable.Repeat(AdminUi.Row("row", new string('x', 100)), 100));
            Assert.True(text.Length <= AdminProtocol.MaxReply);
            Assert.EndsWith("\nmore=63", text);
            Assert.Equal("ui=1\nnote=нет", AdminUi.Note("нет"));
        }

        [Fact]
        public void RegistryRegistersDispatchesAndReportsFailures()
        {
            // A unique name keeps this registry apart from AdminRegistry.Shared and from other
            // runs.
            var registry = new AdminRegistry("elralix.Admin.tests." + Guid.NewGuid().ToString("N"));
            Assert.Equal("на сервере нет модулей Elralix Admin", registry.Dispatch("", "", "a", "1", out _).Text);
            // A digit in a module name, or a capital in a verb, throws.
            Assert.Throws<ArgumentException>(() => registry.Register("Chars2", new[] { "list" }, (l, a, i) => l));
            Assert.Throws<ArgumentException>(() => registry.Register("chars", new[] { "List" }, (l, a, i) => l));
            // " Echo " is stored as "echo". The second registration under that name returns true
            // and replaces the handler: dispatching "ECHO" reaches the throwing one.
            Assert.False(registry.Register(" Echo ", new[] { "say" }, (line, admin, id) => admin + ":" + line));
            Assert.True(registry.Register("echo", new[] { "say" }, (line, admin, id) => throw new InvalidOperationException("сломано")));
            registry.Register("quiet", new string[0], (line, admin, id) => "");

            // The handler's exception is caught. It comes back through the out argument and as a
            // Failed reply carrying its message.
            AdminReply failed = registry.Dispatch("ECHO", "say hi", "a", "1", out Exception error);
            Assert.Equal(AdminProtocol.Failed, failed.Code);
            Assert.Equal("ошибка: сломано", failed.Text);
            Assert.IsType<InvalidOperationException>(error);
            // An empty handler reply is shown as "готово".
            Assert.Equal("готово", registry.Dispatch("quiet", "", "a", "1", out _).Text);
            // A blank module lists every module with its verbs, one per line.
            Assert.Equal("echo: say\nquiet: ", registry.Dispatch(" ", "", "a", "1", out _).Text);
            // Only the first claim of ownership succeeds.
            Assert.True(registry.ClaimOwner("First"));
            Assert.False(registry.ClaimOwner("Second"));
            Assert.Equal("First", registry.Owner);
        }
    }
}
