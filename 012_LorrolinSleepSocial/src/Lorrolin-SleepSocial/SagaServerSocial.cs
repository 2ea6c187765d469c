/*
 * Shows online players' sleep status, the order they lay down in, and chat notices when someone
 * leaves. Each client stamps its character's ZDO with the server time when it enters bed. Once a
 * second the server reads every player's ZDO, rebuilds the roster, announces departures and sends
 * the roster to subscribed peers, while clients send requests and then rank and draw what arrives.
 * A host with a local player draws its own roster directly.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

[BepInPlugin("local.daltelix.serversocial", "Saga Sleep and Server Notices", "3.0.0")]
[BepInDependency("local.daltelix.panelui", BepInDependency.DependencyFlags.HardDependency)]
public sealed class SagaServerSocial : BaseUnityPlugin
{
    /// <summary>
    /// One roster row: Entered holds server time ticks of entering bed, or 0 when not in bed, and
    /// Rank is computed by whoever displays it and is never sent.
    /// </summary>
    private sealed class Entry
    {
        public string ID;
        public string Name;
        public bool Bed;
        public bool Known;
        public long Entered;
        public int Rank;
    }

    private readonly Dictionary<string, Entry> roster = new Dictionary<string, Entry>();
    /// <summary>
    /// Peers that asked for the roster receive it on every poll until their peer disappears.
    /// </summary>
    private readonly HashSet<long> subscribers = new HashSet<long>();
    private readonly Dictionary<long, float> requested = new Dictionary<long, float>();
    private readonly List<Entry> display = new List<Entry>();
    private ZRoutedRpc rpc;
    /// <summary>
    /// received starts far in the past so the waiting text shows until a first roster arrives.
    /// </summary>
    private float poll, received = -100f;
    private bool wasInBed, serverSeeded;
    private float lastInBed = -100f;
    private ZDOID character;
    private SagaPanelWindow window;

    private ConfigEntry<bool> show, notices, teasing, onlyInBed;
    private ConfigEntry<float> hideDelay;

    private void Awake()
    {
        window = new SagaPanelWindow(Config, "Bed roster");
        window.MinimumWidth = 240f; window.MinimumHeight = 80f;
        show = Config.Bind("Display", "Enabled", true, "Display online player sleep status.");
        onlyInBed = Config.Bind("Display", "Only While In Bed", true,
            "Disable to keep the roster visible while awake.");
        hideDelay = Config.Bind("Display", "Hide Delay", 3f,
            new ConfigDescription("Seconds to keep the roster after leaving bed.",
                new AcceptableValueRange<float>(0f, 120f)));
        notices = Config.Bind("Chat", "Disconnect Notices", true,
            "Show a local chat notice when a player leaves. Requires the server component.");
        teasing = Config.Bind("Display", "Playful Labels", true,
            "Highlight first to bed and gently tease the last when everyone is in bed.");
    }

    private void Update()
    {
        if (!show.Value) { display.Clear(); window.Hide(); return; }
        if (ZRoutedRpc.instance == null || ZNet.instance == null) { ResetSession(); return; }
        // A new RPC instance means a new session, so state is cleared and the handlers are
        // registered on it again.
        if (rpc != ZRoutedRpc.instance)
        {
            ResetSession();
            rpc = ZRoutedRpc.instance;
            rpc.Register<int>("Lorrolin_BedRequest", Request);
            rpc.Register<ZPackage>("Lorrolin_BedRoster", Receive);
            rpc.Register<string>("Lorrolin_Left", Left);
        }

        Player player = Player.m_localPlayer;
        if (player != null)
        {
            var view = player.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                // A new character forgets the old bed state, so its next bed entry is stamped.
                if (character != view.GetZDO().m_uid)
                {
                    character = view.GetZDO().m_uid;
                    wasInBed = false;
                }
                bool inBed = player.InBed();
                // Writing only on the rising edge keeps the first stamp while the player stays in
                // bed.
                if (inBed && !wasInBed)
                    view.GetZDO().Set("Saga2BedEntered", ZNet.instance.GetTime().Ticks);
                if (inBed) lastInBed = Time.unscaledTime;
                wasInBed = inBed;
            }
        }

        // The code below runs at most once per second of unscaled time.
        if (Time.unscaledTime < poll) return;
        poll = Time.unscaledTime + 1f;
        if (ZNet.instance.IsServer()) PollServer();
        else
        {
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            // Clients repeat this every second; the server's set keeps one subscription per peer.
            if (peer != null) rpc.InvokeRoutedRPC(peer.m_uid, "Lorrolin_BedRequest", 1);
        }
    }

    private void ResetSession()
    {
        rpc = null; subscribers.Clear(); requested.Clear(); roster.Clear(); display.Clear();
        serverSeeded = false; wasInBed = false; received = -100f; lastInBed = -100f; poll = 0f;
    }

    private void Request(long sender, int value)
    {
        // Only the server accepts, only value 1, only from a connected peer, and at most once per
        // 0.75 seconds.
        if (!show.Value || !ZNet.instance.IsServer() || value != 1 || ZNet.instance.GetPeer(sender) == null) return;
        float last;
        if (requested.TryGetValue(sender, out last) && Time.unscaledTime - last < .75f) return;
        requested[sender] = Time.unscaledTime;
        subscribers.Add(sender);
    }

    private void PollServer()
    {
        var players = ZNet.instance.GetPlayerList();
        var live = new HashSet<string>();
        bool anyBed = false;
        foreach (ZNet.PlayerInfo player in players)
        {
            string id = player.m_characterID.ToString();
            if (player.m_characterID == ZDOID.None) continue;
            live.Add(id);
            Entry entry;
            if (!roster.TryGetValue(id, out entry)) { entry = new Entry { ID = id }; roster.Add(id, entry); }
            entry.Name = player.m_name;
            ZDO zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(player.m_characterID);
            entry.Known = zdo != null;
            // Known is false when the ZDO is not loaded on the server, and such a player counts as
            // awake.
            bool inBed = zdo != null && zdo.GetBool(ZDOVars.s_inBed, false);
            // On first seeing a player in bed, the client's stamp is used, or the current server
            // time if the key is missing.
            if (inBed && !entry.Bed) entry.Entered = zdo.GetLong("Saga2BedEntered", ZNet.instance.GetTime().Ticks);
            else if (!inBed) entry.Entered = 0;
            entry.Bed = inBed;
            anyBed |= inBed;
        }

        // Departures are collected first because the roster cannot change while it is enumerated.
        var left = new List<string>();
        foreach (var pair in roster)
            if (!live.Contains(pair.Key)) left.Add(pair.Key);
        foreach (string id in left)
        {
            string message = Safe(roster[id].Name) + " left the server. Fair winds!";
            // No notices go out before the first completed poll.
            if (serverSeeded)
            {
                foreach (long peerID in subscribers)
                    if (ZNet.instance.GetPeer(peerID) != null) rpc.InvokeRoutedRPC(peerID, "Lorrolin_Left", message);
                if (Player.m_localPlayer != null) ShowLeft(message);
            }
            roster.Remove(id);
        }
        if (!anyBed) foreach (Entry entry in roster.Values) entry.Entered = 0;
        serverSeeded = true;

        // The field order must match the reads in Receive.
        var packet = new ZPackage();
        packet.Write(roster.Count);
        foreach (Entry entry in roster.Values)
        {
            packet.Write(entry.ID);
            packet.Write(entry.Name ?? "Player");
            packet.Write(entry.Known);
            packet.Write(entry.Bed);
            packet.Write(entry.Entered);
        }

        var dead = new List<long>();
        // Vanished peers are pruned after the loop, along with their throttle times.
        foreach (long peerID in subscribers)
            if (ZNet.instance.GetPeer(peerID) == null) dead.Add(peerID);
            else rpc.InvokeRoutedRPC(peerID, "Lorrolin_BedRoster", packet);

        foreach (long peerID in dead) { subscribers.Remove(peerID); requested.Remove(peerID); }
        if (Player.m_localPlayer != null)
        {
            // The host shares the roster's Entry objects, so PrepareDisplay writes their ranks.
            display.Clear(); display.AddRange(roster.Values); PrepareDisplay(); received = Time.unscaledTime;
        }
    }

    private void PrepareDisplay()
    {
        // Ranks use a snapshot of all times, e.g. times 0, 500, 300, 500 give ranks 0, 2, 1, 2, so
        // equal times share a rank.
        long[] entries = new long[display.Count];
        for (int i = 0; i < display.Count; i++) entries[i] = display[i].Entered;
        foreach (Entry entry in display) entry.Rank = SagaBedOrder.Rank(entry.Entered, entries);
        display.Sort((a, b) =>
        {
            // Rank 0 maps to int.MaxValue so awake rows sort last; equal ranks fall back to
            // case-insensitive name order.
            int x = a.Rank == 0 ? int.MaxValue : a.Rank;
            int y = b.Rank == 0 ? int.MaxValue : b.Rank;
            int result = x.CompareTo(y);
            return result == 0 ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase) : result;
        });
    }

    private bool FromServer(long sender)
    {
        ZNetPeer server = ZNet.instance == null ? null : ZNet.instance.GetServerPeer();
        // The RPC handlers ignore anything not sent by the server peer.
        return server != null && server.m_uid == sender;
    }

    private void Receive(long sender, ZPackage packet)
    {
        if (!FromServer(sender)) return;
        try
        {
            int count = packet.ReadInt();
            // Counts outside 0 to 256 are dropped and the current display is kept.
            if (count < 0 || count > 256) return;
            var update = new List<Entry>();
            for (int i = 0; i < count; i++)
                update.Add(new Entry { ID = packet.ReadString(), Name = packet.ReadString(),
                    Known = packet.ReadBool(), Bed = packet.ReadBool(), Entered = packet.ReadLong() });
            // The display changes only after every row reads, so a short packet throws, is logged,
            // and leaves the old roster shown.
            display.Clear(); display.AddRange(update); PrepareDisplay();
            received = Time.unscaledTime;
        }
        catch (Exception ex) { Logger.LogWarning("Ignored incomplete bed roster: " + ex.Message); }
    }

    private void Left(long sender, string message)
    {
        if (FromServer(sender)) ShowLeft(message);
    }

    private void ShowLeft(string message)
    {
        if (show.Value && notices.Value && Chat.instance != null) Chat.instance.AddString(Safe(message));
    }

    private static string Safe(string text)
    {
        // Stripping angle brackets keeps names from adding rich-text tags to chat.
        return (text ?? "Player").Replace("<", "").Replace(">", "");
    }

    private Rect rect;
    private GUIStyle label;
    private Vector2 scroll;

    private void OnGUI()
    {
        // While the config window is open, the menu and map checks return false, so they do not
        // hide the roster.
        if (!show.Value || Player.m_localPlayer == null || !window.Appearance.InventoryVisible || SagaConfigPreview.MenuVisible() || SagaConfigPreview.MapVisible()) { window.Hide(); return; }
        // With Only While In Bed, the roster stays for Hide Delay seconds after leaving bed, and
        // always while the config window or inventory is open.
        if (onlyInBed.Value && !SagaConfigPreview.Open && !InventoryGui.IsVisible() &&
            Time.unscaledTime - lastInBed > hideDelay.Value) { window.Hide(); return; }
        // Height is 55 plus 25 per row, capped at 400; three players give 130.
        rect = window.Place(new Rect(Screen.width * .5f - 180f, Screen.height * .25f, 360f, Mathf.Min(400, 55 + display.Count * 25)), 0f);
        if (window.Minimized) return;
        window.Appearance.Draw(rect, .8f, "Bed roster");
        if (label == null) { label = new GUIStyle(SagaPanelUI.TextStyle(16, TextAnchor.MiddleLeft)); label.richText = false; }
        // A roster older than five seconds is shown as a waiting message.
        if (Time.unscaledTime - received > 5f)
        {
            GUI.Label(new Rect(rect.x + 8, rect.y + window.HeaderHeight + 4, rect.width - 16, 45), "Waiting for server sleep status...", label);
            return;
        }
        long firstEntered = long.MaxValue, lastEntered = 0;
        // everyone needs at least two rows, all known and in bed, and gates the last-to-bed label.
        bool everyone = display.Count > 1;
        foreach (Entry entry in display)
        {
            everyone &= entry.Known && entry.Bed;
            if (entry.Entered > 0) { firstEntered = Math.Min(firstEntered, entry.Entered); lastEntered = Math.Max(lastEntered, entry.Entered); }
        }
        Rect inner = new Rect(rect.x + 8, rect.y + window.HeaderHeight + 4, rect.width - 16, rect.height - window.HeaderHeight - 8);
        // The finally block below pairs this with EndScrollView and resets the shared label color
        // even if drawing throws.
        scroll = GUI.BeginScrollView(inner, scroll, new Rect(0, 0, Mathf.Max(1, inner.width - 20), display.Count * 25));
        try
        {
            for (int i = 0; i < display.Count; i++)
            {
                Entry entry = display[i];
                string text = !entry.Known ? "Unknown" : entry.Bed ? "In bed #" + entry.Rank : "Awake";
                bool first = entry.Entered > 0 && entry.Entered == firstEntered;
                // With stamps 300 and 500 the 500 row is last, but if everyone shares one time no
                // row is.
                bool last = everyone && entry.Entered == lastEntered && lastEntered != firstEntered;
                if (teasing.Value && first) text += " - First!"; else if (teasing.Value && last) text += " - Finally, sleepyhead!";
                label.normal.textColor = first ? new Color(1f, .85f, .30f) : last ? new Color(1f, .60f, .35f) : Color.white;
                GUI.Label(new Rect(0, i * 25, inner.width - 20, 25), Safe(entry.Name) + "  " + text, label);
            }
        }
        finally { GUI.EndScrollView(); label.normal.textColor = Color.white; }
    }

    private void OnDestroy() { if (window != null) window.Dispose(); }
}
