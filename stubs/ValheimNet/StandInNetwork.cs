// Stand-in only (not a Valheim name): the host's handle on the plain network stand-in and the main menu scene.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

public static partial class StandInNetwork
{
    public struct RoutedCall
    {
        public long Target;
        public string Name;
        public object[] Args;
        public override string ToString()
        {
            List<string> parts = new List<string> { "rpc ->", Target.ToString(), Name };
            foreach (object a in Args) parts.Add(a is bool ? a.ToString().ToLowerInvariant() : Convert.ToString(a, CultureInfo.InvariantCulture));
            return string.Join(" ", parts);
        }
    }

    public static long LocalUid = 1L;
    public static string GameFolder = ".";
    public static bool Echo = true;
    public static readonly List<RoutedCall> Sent = new List<RoutedCall>();
    public static readonly List<string> Joins = new List<string>();

    public static void Reset()
    {
        ZNet.instance = null; ZRoutedRpc.instance = null; ZDOMan.instance = null;
        Sent.Clear(); Joins.Clear(); Groups.API.LeaveGroup();
    }

    public static void StartServer() { Session(true); }

    public static void JoinAsClient(long serverUid, string serverName = "Host")
    {
        Session(false);
        AddPeer(serverUid, serverName).m_server = true;
    }

    static void Session(bool server)
    {
        if (ZDOMan.instance == null) ZDOMan.instance = new ZDOMan();
        if (ZNet.instance != null) foreach (ZNetPeer peer in ZNet.instance.GetPeers()) RemovePeer(peer.m_uid);
        ZNet.instance = new ZNet { m_isServer = server };
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    static ZNet Net()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) throw new InvalidOperationException("no network: enter the world first");
        return ZNet.instance;
    }

    public static ZNetPeer AddPeer(long uid, string name)
    {
        ZNet net = Net();
        if (uid == LocalUid || uid == 0L || net.GetPeer(uid) != null) throw new ArgumentException("uid " + uid + " is taken");
        ZNetPeer peer = new ZNetPeer(uid, name, false);
        peer.m_characterID = ZDOMan.instance.CreateNewZDO(uid).m_uid;
        net.m_peers.Add(peer);
        return peer;
    }

    public static void RemovePeer(long uid)
    {
        ZNet net = Net();
        ZNetPeer peer = net.GetPeer(uid);
        if (peer == null) throw new ArgumentException("no peer " + uid);
        net.m_peers.Remove(peer);
        Groups.API.SetGroup(Groups.API.GroupPlayers().FindAll(m => m.peerId != uid));
        ZDOMan.instance.DestroyZDO(ZDOMan.instance.GetZDO(peer.m_characterID));
    }

    public static ZDO CharacterZDO(long uid)
    {
        ZNet net = Net();
        ZNetPeer peer = net.GetPeer(uid);
        if (peer == null) throw new ArgumentException("no peer " + uid);
        return ZDOMan.instance.GetZDO(peer.m_characterID);
    }

    public static void SetInBed(long uid, bool inBed)
    {
        if (uid != LocalUid) CharacterZDO(uid).Set(ZDOVars.s_inBed, inBed);
        else if (Player.m_localPlayer != null) Player.m_localPlayer.SetSleeping(inBed);
        else throw new InvalidOperationException("no local player");
    }

    public static void Deliver(long sender, string name, object[] args)
    {
        Net();
        if (!ZRoutedRpc.instance.IsRegistered(name)) throw new ArgumentException("no handler registered here for " + name);
        ZRoutedRpc.instance.HandleRoutedRPC(sender, name, args);
    }

    internal static void RecordSent(long target, string name, object[] args)
    {
        RoutedCall call = new RoutedCall { Target = target, Name = name, Args = args };
        Sent.Add(call);
        if (Echo) Console.WriteLine(call.ToString());
    }

    internal static string ServerListPath(string name) { return Path.Combine(GameFolder ?? ".", "serverlist_" + name + ".txt"); }

    public static void AddFavorite(string address)
    {
        string path = ServerListPath("favorite");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.AppendAllText(path, address.Trim() + "\n");
    }
}
