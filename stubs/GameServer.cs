// Stand-in for the game server's network manager and the parts of it the plugin reads: a ZNet
// that is a server when the host says so, its live list of peers, the admin list in the
// save-data folder, and the handshake, character and disconnect calls that the plugin patches.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    /// <summary>Set by the host before a ZNet wakes: whether it runs as the server.</summary>
    public static bool StartAsServer;
    private static long _lastUid;
    private bool m_isServer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_isServer = StartAsServer; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(peer => peer.m_rpc == rpc);

    public bool IsAdmin(string hostName)
    {
        string path = Path.Combine(Utils.GetSaveDataPath(default), "adminlist.txt");
        return File.Exists(path) && File.ReadAllLines(path).Any(line => line.Trim() == hostName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) peer.m_uid = ++_lastUid;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) peer.m_characterID = characterID;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);
}

public class ZNetPeer
{
    public long m_uid;
    public ISocket m_socket;
    public ZRpc m_rpc = new ZRpc();
    public ZDOID m_characterID;
    public ZNetPeer(ISocket socket) { m_socket = socket; }
}

public class ZRpc { }

public readonly struct ZDOID
{
    private readonly long m_id;
    public ZDOID(long id) { m_id = id; }
    public bool IsNone() => m_id == 0;
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>A connection whose host name is the one it was made with.</summary>
public class NamedSocket : ISocket
{
    private readonly string m_hostName;
    public NamedSocket(string hostName) { m_hostName = hostName; }
    public string GetHostName() => m_hostName;
}

public static class FileHelpers
{
    public enum FileSource { }
}

public static class Utils
{
    /// <summary>Set by the host: the server's save-data folder.</summary>
    public static string SaveDataPath = "";

    public static string GetSaveDataPath(FileHelpers.FileSource source) => SaveDataPath;
}
