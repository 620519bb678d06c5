// Stand-in for the game's ZRpc, ZNetPeer and ZRoutedRpc (named calls over a TCP connection), for running the plug-in outside the game.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using UnityEngine;

// one connection: each call is a length-prefixed frame holding the method hash and the arguments;
// frames are read and dispatched only from Update, which ZNet.Update calls on the main thread
public class ZRpc : IDisposable
{
    private readonly Socket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();
    private byte[] m_buf = new byte[4096];
    private int m_len;
    private bool m_closed;

    public ZRpc(Socket socket) { m_socket = socket; m_socket.NoDelay = true; }

    public Socket GetSocket() => m_socket;
    public bool IsConnected() => !m_closed;

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = (r, p) => f(r);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = (r, p) => f(r, (T)p.ReadObject(typeof(T)));
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (r, p) => { T a = (T)p.ReadObject(typeof(T)); f(r, a, (U)p.ReadObject(typeof(U))); };
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] args)
    {
        if (m_closed) return;
        var p = new ZPackage();
        p.Write(method.GetStableHashCode());
        p.WriteArgs(args);
        byte[] d = p.GetArray();
        byte[] frame = new byte[d.Length + 4];
        BitConverter.GetBytes(d.Length).CopyTo(frame, 0);
        Buffer.BlockCopy(d, 0, frame, 4, d.Length);
        try { m_socket.Send(frame); } catch (Exception) { m_closed = true; }
    }

    // reads what has arrived, runs every complete call; false once the connection is gone
    public bool Update()
    {
        // There is no heartbeat or timeout here: a peer that stops answering stays connected until
        // the socket itself fails or closes. The game's ZRpc instead pings and drops a silent
        // peer.
        try
        {
            int avail;
            while (!m_closed && (avail = m_socket.Available) > 0)
            {
                if (m_buf.Length - m_len < avail) Array.Resize(ref m_buf, Math.Max(m_buf.Length * 2, m_len + avail));
                m_len += m_socket.Receive(m_buf, m_len, avail, SocketFlags.None);
            }
            if (!m_closed && m_socket.Poll(0, SelectMode.SelectRead) && m_socket.Available == 0) m_closed = true;
        }
        catch (Exception) { m_closed = true; }
        int off = 0;
        while (m_len - off >= 4)
        {
            int n = BitConverter.ToInt32(m_buf, off);
            if (m_len - off - 4 < n) break;
            byte[] data = new byte[n];
            Buffer.BlockCopy(m_buf, off + 4, data, 0, n);
            off += 4 + n;
            Dispatch(new ZPackage(data));
        }
        if (off > 0) { Buffer.BlockCopy(m_buf, off, m_buf, 0, m_len - off); m_len -= off; }
        return !m_closed;
    }

    private void Dispatch(ZPackage p)
    {
        int hash = p.ReadInt();
        if (!m_functions.TryGetValue(hash, out var f)) return;   // nobody registered this name here
        try { f(this, p); }
        catch (Exception e) { Debug.LogError("ZRpc: handler failed: " + e); }
    }

    public void Dispose()
    {
        m_closed = true;
        try { m_socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
        m_socket.Close();
    }
}

public class ZNetPeer : IDisposable
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
    public bool m_server;
    public Vector3 m_refPos;

    public ZNetPeer(ZRpc rpc, bool server) { m_rpc = rpc; m_server = server; }
    public bool IsReady() => m_uid != 0L;
    public ZRpc GetRpc() => m_rpc;
    public void Dispose() => m_rpc.Dispose();
}

// calls addressed to a peer id (or everybody) on a network object; delivered in this process
// when the target is here, forwarded over the peers otherwise (the host relays between clients)
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly bool m_server;

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }

    public void InvokeRoutedRPC(long target, ZDOID targetZDO, string method, params object[] args)
    {
        var p = new ZPackage();
        p.WriteArgs(args);
        Route(ZDOMan.GetSessionID(), target, targetZDO, method.GetStableHashCode(), p.GetArray(), null);
    }

    internal void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        long sender = pkg.ReadLong(), target = pkg.ReadLong();
        ZDOID zdo = pkg.ReadZDOID();
        int hash = pkg.ReadInt();
        byte[] args = pkg.ReadByteArray();
        ZNetPeer from = ZNet.instance != null ? ZNet.instance.GetPeer(rpc) : null;
        Route(sender, target, zdo, hash, args, from);
    }

    private void Route(long sender, long target, ZDOID zdo, int hash, byte[] args, ZNetPeer from)
    {
        long me = ZDOMan.GetSessionID();
        if (target == Everybody || target == me)
        {
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindView(zdo) : null;
            if (view != null) view.HandleRoutedRPC(sender, hash, new ZPackage(args));
            if (target == me) return;
        }
        if (ZNet.instance == null) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray())
        {
            if (peer == from) continue;
            bool send = target == Everybody ? (m_server || peer.m_server) : peer.m_uid == target || (!m_server && peer.m_server);
            if (!send) continue;
            var p = new ZPackage();
            p.Write(sender); p.Write(target); p.Write(zdo); p.Write(hash); p.Write(args);
            peer.m_rpc.Invoke("RoutedRPC", p);
        }
    }
}
