// Stand-in for Valheim's networking (assembly_valheim): packages, RPCs, peers and ZNet, over a loopback
// TCP socket in place of Steam's. The server runs with ZNet.StartServer, a player's game with ZNet.Connect.
// Methods that IxdaRen patches are kept out of line, so that Harmony's patches run wherever they are called.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ZPackage
{
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    readonly MemoryStream m_stream = new MemoryStream();
    internal readonly BinaryWriter m_writer;
    internal readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Utf8);
        m_reader = new BinaryReader(m_stream, Utf8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public byte[] GetArray() { return m_stream.ToArray(); }

    public void Write(int data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data); }

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { return m_reader.ReadBytes(m_reader.ReadInt32()); }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
}

public interface ISocket
{
    bool IsConnected();
    string GetHostName();
    int GetSendQueueSize();
    void Flush();
    void Send(ZPackage pkg);
    ZPackage Recv();
    void Close();
}

/// <summary>A connection as packages of [Int32 length][bytes]. What the OS does not take at once waits in the
/// send queue until a later Flush; Close drops whatever still waits there.</summary>
public class ZSteamSocket : ISocket
{
    readonly Socket m_socket;
    readonly Queue<byte[]> m_sendQueue = new Queue<byte[]>();
    readonly List<byte> m_received = new List<byte>();
    readonly byte[] m_buffer = new byte[65536];
    int m_sendOffset;
    int m_queued;
    bool m_closed;
    string m_hostName;

    /// <summary>An accepted socket: the first package that arrives is the Steam id of the other side.</summary>
    public ZSteamSocket(Socket socket, string hostName)
    {
        m_socket = socket;
        m_socket.NoDelay = true;
        m_socket.Blocking = false;
        m_hostName = hostName;
    }

    public static ZSteamSocket Connect(string host, int port, string steamId)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(host, port);
        var connection = new ZSteamSocket(socket, host + ":" + port);
        connection.Send(new ZPackage(Encoding.UTF8.GetBytes(steamId)));
        return connection;
    }

    public bool IsConnected() { return !m_closed; }

    public string GetHostName() { return m_hostName ?? ""; }

    public int GetSendQueueSize() { return m_queued; }

    public void Send(ZPackage pkg)
    {
        if (m_closed) return;
        byte[] data = pkg.GetArray();
        m_sendQueue.Enqueue(BitConverter.GetBytes(data.Length));
        m_sendQueue.Enqueue(data);
        m_queued += 4 + data.Length;
        Flush();
    }

    public void Flush()
    {
        while (!m_closed && m_sendQueue.Count > 0)
        {
            byte[] head = m_sendQueue.Peek();
            int sent = m_socket.Send(head, m_sendOffset, head.Length - m_sendOffset, SocketFlags.None, out SocketError error);
            if (error == SocketError.WouldBlock) return;
            if (error != SocketError.Success)
            {
                m_closed = true;
                return;
            }
            m_sendOffset += sent;
            m_queued -= sent;
            if (m_sendOffset == head.Length)
            {
                m_sendQueue.Dequeue();
                m_sendOffset = 0;
            }
        }
    }

    public ZPackage Recv()
    {
        Flush();
        while (!m_closed && m_socket.Available > 0)
        {
            int read = m_socket.Receive(m_buffer, 0, m_buffer.Length, SocketFlags.None, out SocketError error);
            if (error != SocketError.Success) break;
            m_received.AddRange(new ArraySegment<byte>(m_buffer, 0, read));
        }
        if (!m_closed && m_socket.Poll(0, SelectMode.SelectRead) && m_socket.Available == 0)
        {
            m_closed = true;    // the other side has gone; what it sent before is still handed out
        }
        if (m_received.Count < 4) return null;
        int length = BitConverter.ToInt32(m_received.GetRange(0, 4).ToArray(), 0);
        if (m_received.Count < 4 + length) return null;
        byte[] data = m_received.GetRange(4, length).ToArray();
        m_received.RemoveRange(0, 4 + length);
        if (m_hostName != null) return new ZPackage(data);
        m_hostName = Encoding.UTF8.GetString(data);
        return Recv();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close()
    {
        if (m_closed) return;
        m_closed = true;
        m_sendQueue.Clear();
        m_received.Clear();
        m_queued = 0;
        try
        {
            while (m_socket.Available > 0) m_socket.Receive(m_buffer);   // unread bytes would turn the close into a reset
            m_socket.Shutdown(SocketShutdown.Both);
        }
        catch (SocketException)
        {
        }
        m_socket.Close();
    }
}

public class ZRpc
{
    readonly ISocket m_socket;
    readonly Dictionary<string, Action<ZPackage>> m_functions = new Dictionary<string, Action<ZPackage>>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public ISocket GetSocket() { return m_socket; }

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        m_functions[name] = pkg => f(this, (T)Read(typeof(T), pkg));
    }

    public void Invoke(string method, params object[] parameters)
    {
        if (!m_socket.IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method);
        foreach (object parameter in parameters)
        {
            switch (parameter)
            {
                case int i: pkg.Write(i); break;
                case long l: pkg.Write(l); break;
                case string s: pkg.Write(s); break;
                case ZPackage p: pkg.Write(p); break;
                default: throw new ArgumentException("no RPC form for " + parameter?.GetType());
            }
        }
        m_socket.Send(pkg);
    }

    /// <summary>Hands every package that has arrived to its registered function; unknown ones are dropped.</summary>
    public void Update()
    {
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
        {
            if (m_functions.TryGetValue(pkg.ReadString(), out Action<ZPackage> function)) function(pkg);
        }
    }

    static object Read(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(string)) return pkg.ReadString();
        return pkg.ReadPackage();
    }
}

public struct ZDOID
{
    public ZDOID(long userID) { UserID = userID; }

    public long UserID { get; }

    public bool IsNone() { return UserID == 0; }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID;

    public ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }

    public bool IsReady() { return m_uid != 0; }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected }

    public static ZNet instance;
    static ConnectionStatus m_connectionStatus;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly long m_uid = new System.Random().Next(1, int.MaxValue);
    TcpListener m_listener;
    bool m_isServer;
    string m_worldName = "";
    long m_worldUID;

    void Awake() { instance = this; }

    public static ConnectionStatus GetConnectionStatus() { return m_connectionStatus; }

    public bool IsServer() { return m_isServer; }

    /// <summary>The host runs the server only as a dedicated one.</summary>
    public bool IsDedicated() { return m_isServer; }

    public List<ZNetPeer> GetPeers() { return m_peers; }

    public ZNetPeer GetServerPeer() { return m_isServer ? null : m_peers.FirstOrDefault(); }

    public long GetWorldUID() { return m_worldUID; }

    public bool IsAdmin(string hostName)
    {
        string path = Path.Combine(SaveSystem.SaveDataPath, "adminlist.txt");
        return File.Exists(path) && File.ReadAllLines(path).Any(line => line.Trim() == hostName);
    }

    /// <summary>The dedicated server of a world; listens on loopback and returns its port.</summary>
    public int StartServer(string worldName, int port)
    {
        m_isServer = true;
        m_worldName = worldName;
        m_worldUID = Encoding.UTF8.GetBytes(worldName).Aggregate(17L, (hash, b) => hash * 31 + b);
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
        Console.WriteLine("server of world " + worldName + " on port " + port);
        return port;
    }

    /// <summary>A player's game: connects to the server, announcing its Steam id, and introduces itself.</summary>
    public void Connect(string host, int port, string steamId)
    {
        m_connectionStatus = ConnectionStatus.Connecting;
        var peer = new ZNetPeer(ZSteamSocket.Connect(host, port, steamId));
        m_peers.Add(peer);
        OnNewConnection(peer);
        SendPeerInfo(peer.m_rpc);
    }

    void Update()
    {
        while (m_listener != null && m_listener.Pending())
        {
            var peer = new ZNetPeer(new ZSteamSocket(m_listener.AcceptSocket(), null));
            m_peers.Add(peer);
            OnNewConnection(peer);
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (peer.m_socket.IsConnected() || !m_peers.Contains(peer)) continue;
            Disconnect(peer);
            if (!m_isServer && m_connectionStatus == ConnectionStatus.Connected)
            {
                m_connectionStatus = ConnectionStatus.ErrorDisconnected;
                Game.instance?.Logout();
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (m_isServer)
        {
            peer.m_rpc.Register<long>("CharacterID", (rpc, id) => peer.m_characterID = new ZDOID(id));
        }
        else
        {
            peer.m_rpc.Register<int>("Error", RPC_Error);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SendPeerInfo(ZRpc rpc)
    {
        var pkg = new ZPackage();
        pkg.Write(m_uid);
        if (m_isServer)
        {
            pkg.Write(m_worldName);
            pkg.Write(m_worldUID);
        }
        else
        {
            pkg.Write(Game.instance.GetPlayerProfile().GetName());
        }
        rpc.Invoke("PeerInfo", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        peer.m_uid = pkg.ReadLong();
        if (m_isServer)
        {
            peer.m_playerName = pkg.ReadString();
            Console.WriteLine("peer info: " + peer.m_playerName + " (" + peer.m_socket.GetHostName() + ")");
            SendPeerInfo(rpc);
            return;
        }
        m_worldName = pkg.ReadString();
        m_worldUID = pkg.ReadLong();
        m_connectionStatus = ConnectionStatus.Connected;
        Console.WriteLine("connected to world " + m_worldName);
    }

    void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        Console.WriteLine("connection error " + m_connectionStatus);
        Game.instance?.Logout();
    }

    /// <summary>The player's character is in the world: the server learns its id.</summary>
    internal void SetCharacterID()
    {
        GetServerPeer()?.m_rpc.Invoke("CharacterID", m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        peer.m_socket.Close();
    }

    /// <summary>
    /// Only logs here. Valheim's SaveWorld writes the world's data to disk.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        Console.WriteLine("world " + m_worldName + " saved");
    }

    /// <summary>Closes every connection, and the server's listener.</summary>
    public void Shutdown()
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        m_listener?.Stop();
        m_listener = null;
    }
}
