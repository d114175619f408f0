/*
 * Runs the server side of the admin channel. Register adds a module to the shared registry and
 * tries to claim ownership. Tick, called repeatedly, lets only the owning assembly scan the
 * connected peers about once a second and attach OnRequest to each new connection. OnRequest reads
 * a request, Handle checks readiness, protocol and admin rights before dispatching to the
 * registry, and the reply goes back on the same connection with the request number echoed.
 * CheckFile is a separate path that runs a module handler on text read from a command file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Elralix.Admin
{
    /// <summary>
    /// Транспорт админ-команд на сервере. Клиент шлёт запрос по ZRpc своего соединения.
    /// Модули регистрируются в <see cref="AdminRegistry"/>; ответ уходит прямо отправителю обычным ZRpc.
    /// </summary>
    internal static class AdminChannel
    {
        private const float ScanSeconds = 1f;
        private const float DenialLogSeconds = 30f; // повторные отказы не топят консоль

        /// <summary>
        /// Set by Register and used by every method here that logs, so Register has to run before
        /// Tick or CheckFile.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// True only in the assembly whose name was stored first as owner; other assemblies
        /// carrying this code add modules but never scan or answer.
        /// </summary>
        private static bool _owner;
        private static bool _announced;
        private static float _nextScan;
        /// <summary>
        /// Connections that already have OnRequest attached; pruned to the live peers on each scan,
        /// so a new connection object gets its own handler.
        /// </summary>
        private static readonly HashSet<ZRpc> Registered = new HashSet<ZRpc>();
        private static readonly Dictionary<ZRpc, float> LastDenial = new Dictionary<ZRpc, float>();

        public static void Register(string module, string[] verbs, Func<string, string, string, string> handler,
            ManualLogSource log)
        {
            _log = log;
            bool replaced = AdminRegistry.Shared.Register(module, verbs, handler);
            if (replaced) log.LogWarning("Админ-канал: модуль " + module + " зарегистрирован повторно — обработчик заменён.");
            // ClaimOwner also returns true when the same assembly claims again, so repeated
            // Register calls keep _owner true; any other assembly gets false and leaves _owner
            // unset.
            if (AdminRegistry.Shared.ClaimOwner(typeof(AdminChannel).Assembly.GetName().Name)) _owner = true;
        }

        public static void Tick()
        {
            if (!_owner || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (Time.realtimeSinceStartup < _nextScan) return;
            // The next scan time is set before Scan runs, so a scan that throws is retried only
            // after ScanSeconds, not on every tick.
            _nextScan = Time.realtimeSinceStartup + ScanSeconds;
            try { Scan(); }
            catch (Exception ex) { _log.LogError("Админ-канал: ошибка: " + ex); }
        }

        private static void Scan()
        {
            // The module list is logged once, at the first scan, and shows whatever has been
            // registered by then.
            if (!_announced)
            {
                _announced = true;
                _log.LogInfo("Админ-канал: владелец " + AdminRegistry.Shared.Owner +
                             ", модули: " + string.Join(", ", AdminRegistry.Shared.Modules().ToArray()) + ".");
            }

            // RPC-обработчик вешается однажды на соединение.
            var live = new HashSet<ZRpc>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_rpc == null) continue;
                live.Add(peer.m_rpc);
                // HashSet.Add returns false for a connection seen before, which keeps the handler
                // from being registered twice on it.
                if (!Registered.Add(peer.m_rpc)) continue;
                peer.m_rpc.Register<ZPackage>(AdminProtocol.RequestRpc, OnRequest);
            }
            Registered.RemoveWhere(r => !live.Contains(r));
            // The keys are copied to a list first because removing entries while enumerating the
            // dictionary throws.
            foreach (ZRpc r in new List<ZRpc>(LastDenial.Keys)) if (!live.Contains(r)) LastDenial.Remove(r);
        }

        private static void OnRequest(ZRpc rpc, ZPackage pkg)
        {
            // Stays 0 if reading fails before the number is read, so the Invalid reply then
            // carries request number 0.
            int requestId = 0;
            AdminReply reply;
            try
            {
                int protocol = pkg.ReadInt();
                requestId = pkg.ReadInt();
                string module = pkg.ReadString();
                string line = pkg.ReadString();
                reply = Handle(rpc, protocol, module, line);
            }
            catch (Exception ex)
            {
                // Отвечаем, только если отправитель ещё в игре.
                ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc);
                if (peer == null || !peer.IsReady()) return;
                LogThrottled(rpc, "Админ-канал: неверный запрос от " + AdminProtocol.ForLog(peer.m_playerName) + ": " + AdminProtocol.ForLog(ex.Message));
                reply = new AdminReply(AdminProtocol.Invalid, "неверный запрос");
            }
            // Null comes from Handle when the sender is gone or not ready; nothing is sent then.
            if (reply == null) return;

            // The reply mirrors the request layout: version, echoed request number, result code,
            // then text cut to MaxReply.
            var answer = new ZPackage();
            answer.Write(AdminProtocol.Version);
            answer.Write(requestId);
            answer.Write(reply.Code);
            answer.Write(AdminProtocol.Truncate(reply.Text));
            rpc.Invoke(AdminProtocol.ReplyRpc, answer);
        }

        private static void LogThrottled(ZRpc rpc, string message)
        {
            float now = Time.realtimeSinceStartup;
            float last;
            // Within 30 seconds of the last logged warning for this connection the message is
            // dropped, and only a logged warning moves the timestamp; for example, denials at 0,
            // 10 and 35 seconds are logged at 0 and 35.
            if (LastDenial.TryGetValue(rpc, out last) && now - last < DenialLogSeconds) return;
            LastDenial[rpc] = now;
            _log.LogWarning(message);
        }

        private static AdminReply Handle(ZRpc rpc, int protocol, string module, string line)
        {
            ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc);
            if (peer == null || !peer.IsReady()) return null;

            // Протокол проверяется первым.
            AdminReply refused = AdminProtocol.Check(protocol, module, line);
            if (refused != null) return refused;

            string who = AdminProtocol.ForLog(peer.m_playerName);
            string peerHost = AdminProtocol.ForLog(peer.m_socket.GetHostName());
            string shown = AdminProtocol.ForLog(AdminProtocol.Shown(module, line));
            bool noCharacter = peer.m_characterID.IsNone();
            // Admin rights need both a character in the world and the peer's host name accepted by
            // the server's admin check; the character is tested first so the denial text can name
            // the reason.
            bool admin = !noCharacter && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
            if (!admin)
            {
                LogThrottled(rpc, "Админ-канал: отказано " + who + " (" + peerHost + "): " + shown);
                // Персонаж сейчас не в мире: ещё не вошёл или погиб.
                string why = noCharacter
                    ? "отказано: персонаж не в мире (ещё не вошёл или погиб)"
                    : "отказано: нужны права администратора";
                return new AdminReply(AdminProtocol.Denied, why);
            }

            Exception error;
            // Handler failures come back as a Failed reply together with the exception in error,
            // which is logged here with its stack trace.
            AdminReply reply = AdminRegistry.Shared.Dispatch(module, line, peer.m_playerName, peer.m_socket.GetHostName(), out error);
            if (error != null)
                _log.LogError("Админ-канал: " + who + " (" + peerHost + ") → " + shown +
                              ": " + AdminProtocol.ForLog(error.Message) + Environment.NewLine + error.StackTrace);
            else
                _log.LogInfo("Админ-канал: " + who + " (" + peerHost + ") → " + shown +
                             ": " + AdminProtocol.ForLog(AdminProtocol.FirstLine(reply.Text)));
            return reply;
        }

        /// <summary>
        /// Файловый канал: файл «&lt;guid&gt;.command» в папке конфигурации BepInEx читается, удаляется
        /// и отдаётся обработчику модуля.
        /// </summary>
        public static void CheckFile(string guid, string logPrefix, Func<string, string, string, string> handler)
        {
            string path = Path.Combine(Paths.ConfigPath, guid + ".command");
            if (!File.Exists(path)) return;
            string text;
            try
            {
                text = File.ReadAllText(path).Trim();
                // The file is deleted right after reading and before the handler runs, so a
                // failing command is not run again on the next check; if reading or deleting
                // throws, the method warns and runs nothing.
                File.Delete(path);
            }
            catch (Exception ex)
            {
                _log.LogWarning(logPrefix + ": файл команды не прочитан: " + ex.Message);
                return;
            }

            _log.LogInfo(logPrefix + ": команда «" + AdminProtocol.ForLog(text) + "».");
            // The handler gets the trimmed text, a source label in place of an admin name and an
            // empty id; newlines in its result are replaced so the log entry stays on one line.
            try { _log.LogInfo(logPrefix + ": " + handler(text, "файл команд", "").Replace("\n", "; ")); }
            catch (Exception ex) { _log.LogError(logPrefix + ": ошибка команды: " + ex); }
        }
    }
}
