// Stand-in for the game's ZNet (the network session: host or client over loopback TCP), for running the plug-in outside the game.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // session mode chosen by the host program before the ZNet object starts
    private static int s_listenPort = -1;
    private static string s_connectHost;
    private static int s_connectPort;

    private bool m_isServer = true;
    private bool m_started;
    private TcpListener m_listener;
    private bool m_everConnected;
    private double m_nextConnectTry;
    private readonly Stopwatch m_clock = Stopwatch.StartNew();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;

    // the port the host listens on (useful when StubListen was given 0), -1 when not listening
    public int StubBoundPort { get; private set; } = -1;

    // host: accept clients on loopback at port (0 picks a free one)
    public static void StubListen(int port) { s_listenPort = port; s_connectHost = null; instance?.ApplyMode(); }
    // client: connect to host (null or empty means loopback) at port; retried every second until the first connection
    public static void StubConnect(string host, int port)
    {
        s_connectHost = string.IsNullOrEmpty(host) ? IPAddress.Loopback.ToString() : host;
        s_connectPort = port; s_listenPort = -1; instance?.ApplyMode();
    }
    // single player host without sockets (the default)
    public static void StubSolo() { s_listenPort = -1; s_connectHost = null; instance?.ApplyMode(); }

    private void Awake()
    {
        instance = this;
        m_isServer = s_connectHost == null;
        m_zdoMan = new ZDOMan();
        m_routedRpc = new ZRoutedRpc(m_isServer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_started = true;
        OpenSockets();
    }

    private void ApplyMode()
    {
        m_isServer = s_connectHost == null;
        m_routedRpc = new ZRoutedRpc(m_isServer);
        if (m_started) OpenSockets();
    }

    private void OpenSockets()
    {
        if (m_isServer && s_listenPort >= 0 && m_listener == null)
        {
            // The host listens only on loopback TCP. The game's ZNet makes its connections through
            // its platform socket layers, not through a plain loopback listener.
            m_listener = new TcpListener(IPAddress.Loopback, s_listenPort);
            m_listener.Start();
            StubBoundPort = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            Debug.Log("ZNet: hosting on port " + StubBoundPort);
        }
        else if (!m_isServer) TryConnect();
    }

    private void TryConnect()
    {
        m_nextConnectTry = m_clock.Elapsed.TotalSeconds + 1.0;
        var client = new TcpClient();
        try { client.Connect(s_connectHost, s_connectPort); }
        catch (SocketException) { client.Close(); return; }
        m_everConnected = true;
        Debug.Log("ZNet: connected to " + s_connectHost + ":" + s_connectPort);
        AddPeer(client.Client, true);
    }

    private void AddPeer(Socket socket, bool isServerPeer)
    {
        var peer = new ZNetPeer(new ZRpc(socket), isServerPeer);
        m_peers.Add(peer);
        OnNewConnection(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        // Only these two RPCs are registered per connection. The game's ZNet registers many more.
        // It also runs a handshake with version and password checks, and it hands each peer to
        // ZDOMan for object sync.
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (r, p) => ZRoutedRpc.instance?.RPC_RoutedRPC(r, p));
        if (!m_isServer) SendPeerInfo(peer.m_rpc);
    }

    private void SendPeerInfo(ZRpc rpc)
    {
        var p = new ZPackage();
        p.Write(GetUID());
        p.Write((m_isServer ? "host " : "client ") + GetUID());
        rpc.Invoke("PeerInfo", p);
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage p)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = p.ReadLong();
        peer.m_playerName = p.ReadString();
        Debug.Log("ZNet: peer " + peer.m_playerName + " ready");
        if (m_isServer) SendPeerInfo(rpc);
    }

    private void Update()
    {
        if (m_listener != null)
            while (m_listener.Pending()) AddPeer(m_listener.AcceptSocket(), false);
        if (!m_isServer && m_started && !m_everConnected && m_clock.Elapsed.TotalSeconds >= m_nextConnectTry) TryConnect();
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (!peer.m_rpc.Update()) Disconnect(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.Dispose();
        Debug.Log("ZNet: peer " + (peer.m_playerName.Length > 0 ? peer.m_playerName : "(unknown)") + " disconnected");
    }

    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers) peer.Dispose();
        m_peers.Clear();
        m_listener?.Stop();
        m_listener = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public long GetUID() => ZDOMan.GetSessionID();
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
}
