// Stand-in for the game's networking and main menu, which no registry serves:
// only the members that the MiviTra plugin and the start program call, carried
// over TCP between a server and a client on this machine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using TMPro;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(string value)
    {
        m_writer.Write(value);
    }

    public void Write(int value)
    {
        m_writer.Write(value);
    }

    public void Write(long value)
    {
        m_writer.Write(value);
    }

    public void Write(ZPackage value)
    {
        byte[] data = value.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public string ReadString()
    {
        return m_reader.ReadString();
    }

    public int ReadInt()
    {
        return m_reader.ReadInt32();
    }

    public long ReadLong()
    {
        return m_reader.ReadInt64();
    }

    public ZPackage ReadPackage()
    {
        return new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}

/// <summary>
/// Named calls over one TCP connection. Calls arrive on a reader thread and
/// run on the caller's thread in Update; a name with no handler is ignored.
/// </summary>
public class ZRpc
{
    private readonly TcpClient m_client;
    private readonly BinaryWriter m_output;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_handlers = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    private volatile bool m_connected = true;

    public ZRpc(TcpClient client)
    {
        m_client = client;
        m_output = new BinaryWriter(client.GetStream());
        new Thread(Receive) { IsBackground = true }.Start();
    }

    public void Register(string name, Action<ZRpc> handler)
    {
        m_handlers[name] = (rpc, pkg) => handler(rpc);
    }

    public void Register<T>(string name, Action<ZRpc, T> handler)
    {
        // Only int and ZPackage arguments are decoded here; any other T is read as a package and
        // the cast throws. The game's ZRpc supports many more parameter types.
        m_handlers[name] = (rpc, pkg) => handler(rpc, (T)(typeof(T) == typeof(int) ? (object)pkg.ReadInt() : pkg.ReadPackage()));
    }

    public void Invoke(string method, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        // The call travels under its plain name here, whereas the game's ZRpc sends a hash of the
        // name.
        pkg.Write(method);
        foreach (object parameter in parameters)
        {
            // Every argument that is not an int is cast to ZPackage, so a string or bool argument
            // throws here, unlike in the game's ZRpc.
            if (parameter is int) pkg.Write((int)parameter);
            else pkg.Write((ZPackage)parameter);
        }

        byte[] data = pkg.GetArray();
        lock (m_output)
        {
            m_output.Write(data.Length);
            m_output.Write(data);
            m_output.Flush();
        }
    }

    public bool IsConnected()
    {
        return m_connected;
    }

    public void Update()
    {
        ZPackage pkg;
        while (m_received.TryDequeue(out pkg))
        {
            Action<ZRpc, ZPackage> handler;
            if (m_handlers.TryGetValue(pkg.ReadString(), out handler)) handler(this, pkg);
        }
    }

    public void Dispose()
    {
        m_connected = false;
        m_client.Close();
    }

    private void Receive()
    {
        try
        {
            BinaryReader input = new BinaryReader(m_client.GetStream());
            while (true) m_received.Enqueue(new ZPackage(input.ReadBytes(input.ReadInt32())));
        }
        catch (Exception)
        {
            m_connected = false;
        }
    }
}

public class ZNetPeer
{
    public ZNetPeer(ZRpc rpc)
    {
        m_rpc = rpc;
    }

    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName;
}

/// <summary>
/// The game's network manager: a dedicated server listening on this machine,
/// or a client with one connection to it.
/// </summary>
public class ZNet
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorDisconnected,
        ErrorConnectFailed,
        ErrorKicked
    }

    public static ZNet instance;
    private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly long m_uid = new Random().Next(1, int.MaxValue);
    private string m_playerName = "Server";
    private TcpListener m_listener;

    public ZNet()
    {
        instance = this;
    }

    public void StartServer(int port)
    {
        // The server accepts only TCP connections on the loopback address, so only this machine
        // can reach it, unlike the game's networking.
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        Console.WriteLine("ZNet: server listening on port " + port);
    }

    public void Connect(string host, int port, string playerName)
    {
        m_playerName = playerName;
        m_connectionStatus = ConnectionStatus.Connecting;
        TcpClient client;
        try
        {
            client = new TcpClient(host, port);
        }
        catch (SocketException ex)
        {
            m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
            Console.WriteLine("ZNet: could not connect: " + ex.Message);
            return;
        }

        ZNetPeer peer = new ZNetPeer(new ZRpc(client));
        OnNewConnection(peer);
        SendPeerInfo(peer.m_rpc);
    }

    public bool IsServer()
    {
        return m_listener != null;
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }

    public static ConnectionStatus GetConnectionStatus()
    {
        return m_connectionStatus;
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.m_rpc.Dispose();
        Console.WriteLine("ZNet: disconnected peer " + peer.m_uid + "/" + peer.m_playerName);
        if (m_connectionStatus == ConnectionStatus.Connecting || m_connectionStatus == ConnectionStatus.Connected)
            m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register("Disconnect", rpc => Disconnect(peer));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        if (IsServer())
        {
            Console.WriteLine("ZNet: peer " + peer.m_uid + "/" + peer.m_playerName + " joined");
            SendPeerInfo(rpc);
        }
        else
        {
            m_connectionStatus = ConnectionStatus.Connected;
            Console.WriteLine("ZNet: connected to server");
        }
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        Console.WriteLine("ZNet: connection status " + m_connectionStatus);
    }

    private void SendPeerInfo(ZRpc rpc)
    {
        ZPackage info = new ZPackage();
        info.Write(m_uid);
        info.Write(m_playerName);
        rpc.Invoke("PeerInfo", info);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        while (m_listener != null && m_listener.Pending())
        {
            OnNewConnection(new ZNetPeer(new ZRpc(m_listener.AcceptTcpClient())));
        }

        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            // Read before dispatching: every call that came before the close runs.
            bool connected = peer.m_rpc.IsConnected();
            peer.m_rpc.Update();
            if (!connected) Disconnect(peer);
        }
    }
}

/// <summary>The game's main menu: its disconnect dialog.</summary>
public class FejdStartup
{
    public TMP_Text m_connectionFailedError = new TMP_Text();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError()
    {
        // Sets fixed English text for three cases. The game's menu shows localized messages for
        // each status and opens its failure panel.
        switch (ZNet.GetConnectionStatus())
        {
            case ZNet.ConnectionStatus.ErrorKicked:
                m_connectionFailedError.text = "Kicked from the server.";
                break;
            case ZNet.ConnectionStatus.ErrorConnectFailed:
                m_connectionFailedError.text = "Could not connect to the server.";
                break;
            default:
                m_connectionFailedError.text = "Disconnected from the server.";
                break;
        }
    }
}
