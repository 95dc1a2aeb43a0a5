// Stand-in for the game's network classes ZNet, ZNetPeer, ZRpc, ZPackage and ISocket (plain replacement; the game cannot be had here).
// One process plays both ends: a loopback socket pair joins two ZRpc ends, and each call is delivered by the frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour {
    // The current network (set by Awake); switchable, and set to the receiving end's ZNet while an RPC handler runs.
    public static ZNet instance;
    public bool m_isServer = true;
    public readonly List<ZNetPeer> m_peers = new();

    public void Awake() => instance = this;

    public void OnDestroy() {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) {
        m_peers.Add(peer);
        peer.m_rpc.m_net = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer) {
        m_peers.Remove(peer);
        peer.m_socket.Close();
    }

    // As the game does each frame: a peer whose connection closed (e.g. by the other end) is disconnected.
    public void Update() {
        foreach (ZNetPeer peer in m_peers.ToArray()) {
            if (!peer.m_socket.IsConnected()) Disconnect(peer);
        }
    }
}

public class ZNetPeer {
    public ISocket m_socket;
    public ZRpc m_rpc;

    public ZNetPeer(ISocket socket, bool server) {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }
}

public interface ISocket {
    string GetHostName();
    bool IsConnected();
    void Send(ZPackage pkg);
    void Close();
}

// One end of an in-process connection; what it sends reaches the other end's ZRpc at the next frame (dropped if closed by then).
public class LoopbackSocket : ISocket {
    public LoopbackSocket m_other;
    public ZRpc m_rpc;
    public string m_hostName;
    public bool m_connected = true;

    public LoopbackSocket(string hostName) => m_hostName = hostName;

    public static void CreatePair(out LoopbackSocket a, out LoopbackSocket b, string aHostName, string bHostName) {
        a = new LoopbackSocket(aHostName);
        b = new LoopbackSocket(bHostName);
        a.m_other = b;
        b.m_other = a;
    }

    public string GetHostName() => m_hostName;
    public bool IsConnected() => m_connected;

    public void Send(ZPackage pkg) {
        byte[] data = pkg.GetArray();
        LoopbackSocket other = m_other;
        StandIns.Engine.Post(() => {
            if (m_connected) other.m_rpc?.Receive(new ZPackage(data));
        });
    }

    public void Close() => m_connected = m_other.m_connected = false;
}

public class ZRpc {
    public ISocket m_socket;
    // The ZNet this end belongs to (set by ZNet.OnNewConnection); it is ZNet.instance while this end's handlers run.
    public ZNet m_net;
    public readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new();

    public ZRpc(ISocket socket) {
        m_socket = socket;
        if (socket is LoopbackSocket loopback) loopback.m_rpc = this;
    }

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, pkg) => f(rpc, (T)Read(pkg, typeof(T)));

    public void Invoke(string method, params object[] parameters) {
        var pkg = new ZPackage();
        pkg.Write(method);
        foreach (object p in parameters) Write(pkg, p);
        m_socket.Send(pkg);
    }

    public void Receive(ZPackage pkg) {
        if (!m_functions.TryGetValue(pkg.ReadString(), out Action<ZRpc, ZPackage> f)) return;
        ZNet previous = ZNet.instance;
        if (m_net != null) ZNet.instance = m_net;
        try {
            f(this, pkg);
        } finally {
            ZNet.instance = previous;
        }
    }

    private static void Write(ZPackage pkg, object p) {
        switch (p) {
            case int i: pkg.Write(i); break;
            case long l: pkg.Write(l); break;
            case float f: pkg.Write(f); break;
            case bool b: pkg.Write(b); break;
            case string s: pkg.Write(s); break;
            case ZPackage z: pkg.Write(z); break;
            case byte[] a: pkg.Write(a); break;
            default: throw new ArgumentException("ZRpc cannot send " + p?.GetType());
        }
    }

    private static object Read(ZPackage pkg, Type t) {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        throw new ArgumentException("ZRpc cannot receive " + t);
    }
}

public class ZPackage {
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this() {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(string data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);

    public void Write(byte[] data) {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public float ReadSingle() => m_reader.ReadSingle();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new(ReadByteArray());
}
