// Stand-in for Valheim's ZNet (plain stand-in, no sockets): this machine's uid, server or client, its peers, player list, net time.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet
{
    public static ZNet instance;
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
    }
    internal bool m_isServer = true;
    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    internal double m_netTime = -Time.timeAsDouble;

    public static long GetUID() { return ZDOMan.GetSessionID(); }
    public bool IsServer() { return m_isServer; }
    /// <summary>
    /// This stub always answers false, while the game's ZNet reports whether it is running as a
    /// dedicated server.
    /// </summary>
    public bool IsDedicated() { return false; }
    public ZNetPeer GetPeer(long uid) { return m_peers.Find(p => p.m_uid == uid); }
    public ZNetPeer GetServerPeer() { return m_isServer ? null : m_peers.Find(p => p.m_server); }
    public List<ZNetPeer> GetPeers() { return new List<ZNetPeer>(m_peers); }
    public List<PlayerInfo> GetPlayerList()
    {
        List<PlayerInfo> list = new List<PlayerInfo>();
        ZNetView view = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) list.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_host = "local", m_characterID = view.GetZDO().m_uid });
        foreach (ZNetPeer peer in m_peers)
            list.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = "peer " + peer.m_uid, m_characterID = peer.m_characterID });
        return list;
    }
    public double GetTimeSeconds() { return m_netTime + Time.timeAsDouble; }
    public DateTime GetTime() { return new DateTime((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond)); }
}
