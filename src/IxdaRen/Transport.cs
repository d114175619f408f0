using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

namespace IxdaRen
{
    /// <summary>Sends messages as deflated parts of up to 200 kB and puts them back together on arrival.</summary>
    internal static class Transport
    {
        public const string RpcLoad = "IxdaRen_Load";
        public const string RpcSave = "IxdaRen_Save";
        public const string RpcLive = "IxdaRen_Live";
        public const string RpcHello = "IxdaRen_Hello";
        public const string RpcImport = "IxdaRen_Import";

        private const int MaxMessageSize = 64 * 1024 * 1024;
        private const int SendQueueLimit = 100000;           // bytes queued before the next part waits
        private const float SendTimeoutSeconds = 30f;        // a queue that never drains gives up on the peer

        /// <summary>
        /// Seeding from the clock keeps a restarted process from reusing message ids that an
        /// earlier run already sent.
        /// </summary>
        private static long _messageId = DateTime.UtcNow.Ticks;

        public static string CharacterFolder { get { return SaveSystem.GetCharacterFolderPath(FileHelpers.FileSource.Local); } }

        // --- sending ------------------------------------------------------------------------------------------

        /// <summary>Yields whenever a part cannot be queued right now: the caller continues on later frames and files go out over several seconds. Never blocks.</summary>
        public static IEnumerable<bool> Send(ZNetPeer peer, string rpc, long sequence, byte[] payload)
        {
            // Each message gets its own id, so the receiver can keep apart the parts of messages
            // sent back to back.
            var id = ++_messageId;
            var chunks = payload == null || payload.Length == 0
                ? new List<byte[]>()
                : Core.Chunks.Split(Core.Chunks.Deflate(payload), Core.Chunks.PartSize);
            // A null or empty payload still goes out as a single part with total 0, so the
            // receiver gets an empty message instead of nothing.
            if (chunks.Count == 0) { Invoke(peer, rpc, id, sequence, 0, 0, new byte[0]); yield return true; yield break; }
            var deadline = Time.realtimeSinceStartup + SendTimeoutSeconds;
            // Starting at int.MaxValue makes the first wait count as draining, so the deadline
            // restarts from there.
            var lastQueueSize = int.MaxValue;
            for (var i = 0; i < chunks.Count; i++)
            {
                while (Connected(peer) && peer.m_socket.GetSendQueueSize() > SendQueueLimit)
                {
                    var queueSize = peer.m_socket.GetSendQueueSize();
                    // The timeout only runs out after 30 s in which the queue never shrank. A
                    // queue stuck at 150000 bytes gives up, but one that drains slowly keeps
                    // going.
                    if (queueSize < lastQueueSize) deadline = Time.realtimeSinceStartup + SendTimeoutSeconds;   // still draining
                    lastQueueSize = queueSize;
                    if (Time.realtimeSinceStartup > deadline)
                    {
                        Plugin.Log.LogWarning(rpc + ": send queue did not drain in " + SendTimeoutSeconds.ToString("0") + " s, stopped at " + i + "/" + chunks.Count);
                        yield break;
                    }
                    // False means nothing was queued this step. True means one part went out.
                    yield return false;
                }
                // The wait loop also ends on disconnect, so this check tells a lost peer apart
                // from a queue that drained.
                if (!Connected(peer)) { Plugin.Log.LogWarning(rpc + ": peer gone after " + i + "/" + chunks.Count + " parts"); yield break; }
                Invoke(peer, rpc, id, sequence, i, chunks.Count, chunks[i]);
                yield return true;
            }
        }

        /// <summary>Non-blocking send: the parts go out over later frames as the send queue drains.</summary>
        public static void SendAsync(ZNetPeer peer, string rpc, long sequence, byte[] payload)
        {
            ZNet.instance.StartCoroutine(Run(Send(peer, rpc, sequence, payload)));
        }

        /// <summary>Blocking variant, for when there is no frame left to wait for.</summary>
        public static void SendBlocking(ZNetPeer peer, string rpc, long sequence, byte[] payload)
        {
            foreach (var queued in Send(peer, rpc, sequence, payload))
            {
                // No frames pass here, so flushing is what lets the queue shrink while the thread
                // sleeps.
                if (!queued) { TryFlush(peer.m_socket); Thread.Sleep(10); }
            }
            TryFlush(peer.m_socket);
        }

        // --- receiving ----------------------------------------------------------------------------------------

        /// <summary>Adds one arriving part; true with the payload once the message is complete.</summary>
        public static bool Receive(Core.Reassembler reassembler, string sender, ZPackage pkg, out byte[] payload, out long sequence)
        {
            // The field order must match Invoke: id, sequence, index, total, part.
            var id = pkg.ReadLong();
            sequence = pkg.ReadLong();
            var index = pkg.ReadInt();
            var total = pkg.ReadInt();
            var chunk = pkg.ReadByteArray();
            var compressed = reassembler.Add(sender, id, index, total, chunk, Time.realtimeSinceStartup);
            // Inflating is capped at MaxMessageSize (64 MB), however small the compressed message
            // was.
            payload = compressed == null ? null : compressed.Length == 0 ? new byte[0] : Core.Chunks.Inflate(compressed, MaxMessageSize);
            return payload != null;
        }

        // --- util ---------------------------------------------------------------------------------------------

        public static bool Connected(ZNetPeer peer) { return peer != null && peer.m_socket != null && peer.m_socket.IsConnected(); }
        public static void TryFlush(ISocket socket) { try { if (socket != null) socket.Flush(); } catch (Exception) { } }

        public static void WriteFileAtomic(string path, byte[] bytes)
        {
            // The temp file sits beside the target, so the move stays within one folder.
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            MoveOver(temp, path);
        }

        /// <summary>Replaces any existing file. File.Replace is tried first; where the platform refuses it,
        /// the complete new file is copied over the old one instead.</summary>
        public static void MoveOver(string source, string target)
        {
            // File.Replace needs an existing destination, so a first write is a plain move.
            if (!File.Exists(target)) { File.Move(source, target); return; }
            // A null backup name means no copy of the old file is kept.
            try { File.Replace(source, target, null); }
            catch (Exception e) when (e is PlatformNotSupportedException || e is NotSupportedException || e is IOException)
            {
                File.Copy(source, target, true);
                File.Delete(source);
            }
        }

        private static void Invoke(ZNetPeer peer, string rpc, long id, long sequence, int index, int total, byte[] part)
        {
            var pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(sequence);
            pkg.Write(index);
            pkg.Write(total);
            pkg.Write(part);
            peer.m_rpc.Invoke(rpc, pkg);
        }

        private static IEnumerator Run(IEnumerable<bool> steps)
        {
            // A frame passes only when a part could not be queued, so every part that fits goes
            // out in the same frame.
            foreach (var queued in steps) if (!queued) yield return null;
        }
    }
}
