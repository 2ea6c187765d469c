/*
 * Measures how much health each group member's hits take from enemies whose network object this
 * client owns, shares those figures with linked peers over routed RPCs, and draws a ranked damage
 * meter panel. A Harmony prefix and finalizer on Character.ApplyDamage snapshot health before and
 * after each hit and subtract loss already counted by nested ApplyDamage calls on the same target;
 * Measured then records the result in the encounter ledger and forwards it. Update re-registers
 * RPC handlers whenever the routed RPC instance changes, announces itself with Hello, and
 * refreshes the group roster every second. It also rebuilds the sorted display rows every 0.15 s,
 * and OnGUI draws the panel from those rows beside a skills panel. Combat activity (being hit or
 * targeted) is shared separately so linked meters keep the encounter open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Loads only when the groups plugin is installed; the panel UI plugin is optional and, if present,
/// loads before this one.
/// </summary>
[BepInPlugin("local.daltelix.groupdamage", "SagaDamagePro", "3.0.0")]
[BepInDependency("org.bepinex.plugins.groups", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("local.daltelix.panelui", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class QuameVia : BaseUnityPlugin
{
    /// <summary>
    /// Peers must use identical RPC names, so renaming these breaks linking with other installs.
    /// </summary>
    private const string HelloRPC = "DALTELIX_Damage_Hello_v1";
    private const string ReportRPC = "DALTELIX_Damage_Report_v1";
    /// <summary>
    /// Static so the static Harmony patch methods can reach the live plugin; OnDestroy clears it.
    /// </summary>
    private static QuameVia instance;
    private Harmony harmony;
    /// <summary>
    /// The routed RPC object the handlers are registered on; RegisterNetwork compares it by
    /// reference to detect a new connection.
    /// </summary>
    private ZRoutedRpc registered;
    /// <summary>
    /// Set after registration so Update broadcasts Hello once, when a local player exists or this
    /// is a dedicated server.
    /// </summary>
    private bool announcePending;
    private readonly DALTELIXEncounterLedger ledger = new DALTELIXEncounterLedger();
    /// <summary>
    /// Peer id to player name, rebuilt every second from the group plugin plus this client; reports
    /// for actors outside it are dropped.
    /// </summary>
    private readonly Dictionary<long, string> roster = new Dictionary<long, string>();
    /// <summary>
    /// Peers that sent a valid Hello; reports are only sent to and accepted from these.
    /// </summary>
    private readonly HashSet<long> linked = new HashSet<long>();
    private readonly List<Member> display = new List<Member>();
    /// <summary>
    /// Random per plugin instance and joined with sequence to give every report a distinct ID such
    /// as "&lt;session&gt;:7", so the ledger can recognise the same report arriving twice.
    /// </summary>
    private readonly string session = Guid.NewGuid().ToString("N");
    private long sequence;
    private MethodInfo groupPlayers;
    private FieldInfo peerID;
    private FieldInfo peerName;
    private FieldInfo skillsBounds;
    private FieldInfo clockStyle;
    private object skillsPanel;
    /// <summary>
    /// These three hold Time.unscaledTime deadlines for roster refresh, row rebuild and combat
    /// broadcast throttling.
    /// </summary>
    private float nextRoster;
    private float nextRows;
    private float nextCombatShare;
    private ConfigEntry<bool> autoHide;
    private ConfigEntry<float> hideDelay;

    private void Awake()
    {
        instance = this;
        window = new SagaPanelWindow(Config, "SagaDamagePro");
        window.MinimumWidth = 340f;
        window.MinimumHeight = 140f;
        visible = Config.Bind("Display", "Enabled", true, "Show the group damage meter beside the skills panel.");
        panelWidth = Config.Bind("Display", "Width", 420f, new ConfigDescription("Panel width in screen pixels.", new AcceptableValueRange<float>(340f, 650f)));
        opacity = Config.Bind("Display", "Opacity", 0.85f, new ConfigDescription("Background opacity.", new AcceptableValueRange<float>(0.2f, 1f)));
        maximumRows = Config.Bind("Display", "Visible Rows", 6, new ConfigDescription("Larger groups scroll within the panel.", new AcceptableValueRange<int>(4, 12)));
        autoHide = Config.Bind("Display", "Auto Hide Out Of Combat", true, "Hide idle results; inventory and F1 reveal them for layout.");
        hideDelay = Config.Bind("Display", "Hide Delay", 30f, new ConfigDescription("Seconds since the latest combat activity.", new AcceptableValueRange<float>(0f, 600f)));
        idleTime = Config.Bind("Combat", "End Fight After Idle", 60f, new ConfigDescription("Seconds without combat activity before a new encounter can start. Last results remain visible.", new AcceptableValueRange<float>(10f, 300f)));
        harmony = new Harmony("local.daltelix.groupdamage");
        // The finalizer, unlike a postfix, also runs when ApplyDamage throws, so every capture
        // pushed by the prefix is popped again.
        harmony.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"),
            new HarmonyMethod(typeof(QuameVia), nameof(BeforeDamage)), null, null,
            new HarmonyMethod(typeof(QuameVia), nameof(AfterDamage)));
        // Postfix only; being targeted by something counts as combat activity.
        harmony.Patch(AccessTools.Method(typeof(Player), "RPC_OnTargeted"), null, new HarmonyMethod(typeof(QuameVia), nameof(OnTargeted)), null, null, null);
        Logger.LogInfo("Group damage meter enabled. Records owner-confirmed enemy HP loss; peers/server need this addon to report damage they own.");
    }

    /// <summary>
    /// Per-hit snapshot handed from prefix to finalizer through Harmony's __state. NestedLoss
    /// collects health removed by inner ApplyDamage calls on the same target that finished while
    /// this one ran.
    /// </summary>
    public sealed class Capture
    {
        public Character Target;
        public float Health, NestedLoss;
        public long Actor;
        public string Name, TargetID, TargetName;
        public int Skill;
    }

    /// <summary>
    /// Stack of hits currently inside ApplyDamage, shared by all patch calls.
    /// </summary>
    private static readonly List<Capture> captures = new List<Capture>();

    /// <summary>
    /// __0 is the hit data. A capture is produced only for damage by a player to an untamed
    /// non-player target this client owns.
    /// </summary>
    private static void BeforeDamage(Character __instance, HitData __0, out Capture __state)
    {
        __state = null;
        if (instance == null || __instance == null || __0 == null) return;
        // Being hit by a wild creature counts as combat for the local player even though nothing
        // is recorded.
        if (__instance == Player.m_localPlayer)
        {
            Character attacker = __0.GetAttacker();
            if (attacker != null && !attacker.IsPlayer() && !attacker.IsTamed())
                instance.LocalCombat();
        }
        if (__instance.IsPlayer() || __instance.IsTamed()) return;
        ZNetView target = __instance.GetComponent<ZNetView>();
        // Only the owner of the target's network object measures, so one machine reports each hit.
        if (target == null || !target.IsValid() || !target.IsOwner()) return;

        Player player = __0.GetAttacker() as Player;
        if (player == null) return;
        ZNetView view = player.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        // The attacker's network owner becomes the Actor; an owner of 0 means the attacker is not
        // yet attributed.
        long owner = view.GetZDO().GetOwner();
        if (owner == 0) return;

        __state = new Capture
        {
            Target = __instance,
            Health = Mathf.Max(0f, __instance.GetHealth()),
            Actor = owner,
            Name = player.GetPlayerName(),
            TargetID = __instance.GetZDOID().ToString(),
            TargetName = __instance.m_name,
            Skill = (int)__0.m_skill
        };
        captures.Add(__state);
    }

    /// <summary>
    /// Always returns the original exception, so the patched method fails or succeeds exactly as it
    /// would without the meter.
    /// </summary>
    private static Exception AfterDamage(Exception __exception, Capture __state)
    {
        if (__state == null) return __exception;
        // Popped before any early return so the stack cannot grow across failed calls.
        captures.Remove(__state);
        if (__exception != null || instance == null || __state.Target == null)
            return __exception;
        try
        {
            float afterHealth = Mathf.Max(0f, __state.Target.GetHealth());
            float totalLoss = Mathf.Max(0f, __state.Health - afterHealth);
            // Passes this call's loss to the innermost enclosing call on the same target so that
            // outer call subtracts it. Example: outer starts at 100, an inner hit drops it by 30
            // and reports 30, outer ends at 50; outer total is 50, minus nested 30, so it reports
            // 20.
            for (int i = captures.Count - 1; i >= 0; i--)
                if (captures[i].Target == __state.Target) { captures[i].NestedLoss += totalLoss; break; }
            float actualLoss = Mathf.Max(0f, totalLoss - __state.NestedLoss);
            // A resulting health of 0 marks the report as a kill.
            if (actualLoss > 0f && !float.IsNaN(actualLoss) && !float.IsInfinity(actualLoss))
                instance.Measured(__state, actualLoss, afterHealth <= 0f);
        }
        catch (Exception exception)
        {
            instance.Logger.LogWarning("Damage report skipped: " + exception.Message);
        }
        return __exception;
    }

    /// <summary>
    /// 0 while no network session exists; Measured, LocalCombat and the display all treat 0 as not
    /// connected.
    /// </summary>
    private long OwnID { get { return ZNet.instance == null ? 0 : ZNet.GetUID(); } }

    /// <summary>
    /// Records a measured hit locally, then forwards it. Own hits go to every linked group member;
    /// another player's hits go only to that player, who reshares them from Receive.
    /// </summary>
    private void Measured(Capture state, float amount, bool killed)
    {
        if (OwnID == 0 || registered == null) return;
        Report report = new Report
        {
            ID = session + ":" + ++sequence,
            Origin = OwnID,
            Actor = state.Actor,
            Name = state.Name,
            TargetID = state.TargetID,
            TargetName = state.TargetName,
            Damage = amount,
            Killed = killed,
            Skill = state.Skill
        };
        Accept(report);
        if (report.Actor == OwnID) Share(report);
        else if (linked.Contains(report.Actor)) Send(report.Actor, report);
    }

    private void Share(Report report)
    {
        foreach (long peer in roster.Keys)
            if (peer != OwnID && linked.Contains(peer)) Send(peer, report);
    }

    /// <summary>
    /// The write order here is the wire format and must match the read order in Receive; null names
    /// become "" and a null target name becomes "Combat".
    /// </summary>
    private void Send(long peer, Report report)
    {
        ZPackage package = new ZPackage();
        package.Write(report.ID);
        package.Write(report.Origin);
        package.Write(report.Actor);
        package.Write(report.Name ?? "");
        package.Write(report.TargetID);
        package.Write(report.TargetName ?? "Combat");
        package.Write(report.Damage);
        package.Write(report.Killed);
        package.Write(report.Skill);
        registered.InvokeRoutedRPC(peer, ReportRPC, package);
    }

    /// <summary>
    /// Accepts a report only from a linked peer, under a 2048-byte packet limit, with bounded
    /// string lengths and damage in (0, 100000000].
    /// </summary>
    private void Receive(long sender, ZPackage package)
    {
        if (!linked.Contains(sender)) return;
        try
        {
            if (package.Size() > 2048) return;
            Report report = new Report
            {
                ID = package.ReadString(),
                Origin = package.ReadLong(),
                Actor = package.ReadLong(),
                Name = package.ReadString(),
                TargetID = package.ReadString(),
                TargetName = package.ReadString(),
                Damage = package.ReadSingle(),
                Killed = package.ReadBool(),
                Skill = package.ReadInt()
            };
            if (report.ID.Length > 100 || report.TargetID.Length > 100 ||
                report.Name.Length > 80 || report.TargetName.Length > 160 ||
                report.Damage > 100000000f || report.Damage <= 0f)
                return;
            // Either the report is about this client's hits and comes from the machine that
            // measured it, or the sender is the attacker and a group member resharing its own
            // hits.
            bool ownOriginal = report.Actor == OwnID && sender == report.Origin;
            bool playerShare = sender == report.Actor && roster.ContainsKey(report.Actor);
            if (!ownOriginal && !playerShare) return;
            bool changed = Accept(report);
            // Only new reports are reshared, so a duplicate cannot bounce between peers
            // indefinitely.
            if (ownOriginal && changed) Share(report);
        }
        catch (Exception exception)
        {
            Logger.LogDebug("Ignored incompatible damage packet: " + exception.Message);
        }
    }

    /// <summary>
    /// Reports need a local player and an actor in the current roster; the ledger's result is what
    /// Receive uses to decide on resharing.
    /// </summary>
    private bool Accept(Report report)
    {
        if (Player.m_localPlayer == null || !roster.ContainsKey(report.Actor)) return false;
        return ledger.Add(report.ID, Time.unscaledTime, report.Actor, report.Damage, report.TargetID, report.TargetName, report.Killed, report.Skill);
    }

    /// <summary>
    /// Versions 1 and 2 are accepted; version 2 also enrolls the peer for combat signals. A
    /// first-time peer gets both versions back so it links in turn, and repeats return false from
    /// linked.Add, which stops the exchange.
    /// </summary>
    private void Hello(long sender, int version)
    {
        if ((version != 1 && version != 2) || sender == OwnID) return;
        if (version >= 2) activityPeers.Add(sender);
        if (linked.Add(sender))
        {
            registered.InvokeRoutedRPC(sender, HelloRPC, 1);
            registered.InvokeRoutedRPC(sender, HelloRPC, 2);
        }
    }

    /// <summary>
    /// Runs every frame but acts only when the routed RPC instance changes. It then clears all
    /// per-connection state and registers the three handlers on the new instance.
    /// </summary>
    private void RegisterNetwork()
    {
        if (ReferenceEquals(ZRoutedRpc.instance, registered)) return;
        registered = ZRoutedRpc.instance;
        linked.Clear();
        activityPeers.Clear();
        nextCombatShare = 0f;
        ledger.Reset();
        rosterKey = "";
        if (registered == null) return;
        registered.Register<int>(HelloRPC, Hello);
        registered.Register<ZPackage>(ReportRPC, Receive);
        registered.Register<int>("DALTELIX_Damage_Combat_v2", ReceiveCombat);
        announcePending = true;
    }

    /// <summary>
    /// __2 is the third argument of RPC_OnTargeted; only a true value for the local player counts
    /// as combat.
    /// </summary>
    private static void OnTargeted(Player __instance, bool __2)
    {
        if (instance != null && __instance == Player.m_localPlayer && __2)
        {
            instance.LocalCombat();
        }
    }

    /// <summary>
    /// Marks the encounter active and stamps the shared panel's last-combat time. It broadcasts to
    /// combat-capable group peers at most once per second.
    /// </summary>
    private void LocalCombat()
    {
        if (Player.m_localPlayer == null || OwnID == 0) return;
        ledger.Combat(Time.unscaledTime);
        SagaPanelUI.LastCombatAt = Time.unscaledTime;
        if (registered == null || Time.unscaledTime < nextCombatShare) return;
        nextCombatShare = Time.unscaledTime + 1f;
        foreach (long peer in roster.Keys)
            if (peer != OwnID && activityPeers.Contains(peer))
                registered.InvokeRoutedRPC(peer, "DALTELIX_Damage_Combat_v2", 1);
    }

    /// <summary>
    /// Signals from peers outside the group or that never sent Hello version 2 are ignored.
    /// </summary>
    private void ReceiveCombat(long sender, int value)
    {
        if (value == 1 && Player.m_localPlayer != null && activityPeers.Contains(sender) && roster.ContainsKey(sender))
        {
            ledger.Combat(Time.unscaledTime);
            SagaPanelUI.LastCombatAt = Time.unscaledTime;
        }
    }

    /// <summary>
    /// Finds the group API by reflection on first use and caches the peerId and name fields from
    /// the first member returned.
    /// </summary>
    private void RefreshRoster()
    {
        roster.Clear();
        if (Player.m_localPlayer == null) return;
        if (groupPlayers == null)
        {
            Type type = AccessTools.TypeByName("Groups.API");
            if (type != null)
                groupPlayers = type.GetMethod("GroupPlayers", BindingFlags.Static | BindingFlags.Public);
        }
        if (groupPlayers != null)
        {
            IEnumerable players = groupPlayers.Invoke(null, null) as IEnumerable;
            if (players != null)
                foreach (object member in players)
                {
                    if (peerID == null)
                    {
                        peerID = member.GetType().GetField("peerId");
                        peerName = member.GetType().GetField("name");
                    }
                    long id = (long)peerID.GetValue(member);
                    string name = (string)peerName.GetValue(member);
                    if (id != 0) roster[id] = name;
                }
        }
        // The local player is always present, so the roster is never empty while in game.
        roster[OwnID] = Player.m_localPlayer.GetPlayerName();
        List<long> identities = new List<long>(roster.Keys);
        identities.Sort();
        // Sorted id list such as "5,12,40"; any join or leave changes it and resets the ledger,
        // while name changes do not.
        string fingerprint = string.Join(",", identities.ConvertAll(id => id.ToString()).ToArray());
        if (fingerprint != rosterKey)
        {
            ledger.Reset();
            rosterKey = fingerprint;
        }
    }

    private readonly HashSet<long> activityPeers = new HashSet<long>();
    private string rosterKey = "";

    private Player currentPlayer;
    private void Update()
    {
        RegisterNetwork();
        // A dedicated server has no local player but still announces so clients can link to it.
        if (announcePending && registered != null && OwnID != 0 && (Player.m_localPlayer != null || ZNet.instance.IsDedicated()))
        {
            announcePending = false;
            registered.InvokeRoutedRPC(0, HelloRPC, 1);
            registered.InvokeRoutedRPC(0, HelloRPC, 2);
        }
        // Switching characters or leaving the world resets the encounter and forces an immediate
        // roster refresh.
        if (currentPlayer != Player.m_localPlayer)
        {
            currentPlayer = Player.m_localPlayer;
            ledger.Reset();
            nextRoster = 0f;
        }
        if (Time.unscaledTime >= nextRoster)
        {
            RefreshRoster();
            nextRoster = Time.unscaledTime + 1f;
        }
        ledger.IdleSeconds = idleTime.Value;
        ledger.Advance(Time.unscaledTime);
        // Rows rebuild at most every 0.15 s. Roster members with no ledger entry get 0 damage, so
        // everyone in the group is listed.
        if (Time.unscaledTime >= nextRows)
        {
            display.Clear();
            foreach (KeyValuePair<long, string> pair in roster)
            {
                DALTELIXEncounterLedger.Entry entry;
                ledger.Entries.TryGetValue(pair.Key, out entry);
                display.Add(new Member { ID = pair.Key, Name = pair.Value, Damage = entry == null ? 0 : entry.Damage, Skill = entry == null ? 0 : entry.Skill });
            }
            // Highest damage first; ties order by name, ignoring case.
            display.Sort((a, b) => { int result = b.Damage.CompareTo(a.Damage); return result == 0 ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase) : result; });
            nextRows = Time.unscaledTime + 0.15f;
        }
    }

    private sealed class Report
    {
        public string ID;
        public string Name;
        public string TargetID;
        public string TargetName;
        public long Origin;
        public long Actor;
        public float Damage;
        public bool Killed;
        public int Skill;
    }

    /// <summary>
    /// One drawn row; Damage is a double because it comes from the ledger's running total.
    /// </summary>
    private sealed class Member
    {
        public long ID;
        public string Name;
        public double Damage;
        public int Skill;
    }

    /// <summary>
    /// One shadow copy per style, updated each draw to match its source style's font and alignment.
    /// </summary>
    private static readonly Dictionary<GUIStyle, GUIStyle> shadowStyles = new Dictionary<GUIStyle, GUIStyle>();
    private ConfigEntry<bool> visible;
    private ConfigEntry<float> idleTime;
    private ConfigEntry<float> panelWidth;
    private ConfigEntry<float> opacity;
    private ConfigEntry<int> maximumRows;
    private GUIStyle textStyle, numberStyle, titleStyle, smallStyle;
    private Vector2 scroll;
    private SagaPanelWindow window;
    /// <summary>
    /// Bar colour is the peer id modulo 5, so a player keeps the same colour across refreshes.
    /// </summary>
    private readonly Color[] colors =
    {
        new Color(0.68f, 0.43f, 0.15f, 0.8f), new Color(0.19f, 0.48f, 0.68f, 0.8f),
        new Color(0.35f, 0.55f, 0.23f, 0.8f), new Color(0.53f, 0.3f, 0.65f, 0.8f),
        new Color(0.66f, 0.27f, 0.25f, 0.8f)
    };

    /// <summary>
    /// Looks up the skills panel's ScreenRect field and another plugin's static Style field once
    /// each. It builds the label styles once and reapplies the borrowed or default font every call.
    /// </summary>
    private void FindUI()
    {
        PluginInfo panelInfo;
        if (skillsPanel == null && Chainloader.PluginInfos.TryGetValue("local.daltelix.skillspanel", out panelInfo))
        {
            skillsPanel = panelInfo.Instance;
            skillsBounds = skillsPanel.GetType().GetField("ScreenRect");
        }

        PluginInfo clockInfo;
        if (clockStyle == null && Chainloader.PluginInfos.TryGetValue("Azumatt.AzuClock", out clockInfo))
        {
            clockStyle = AccessTools.Field(clockInfo.Instance.GetType(), "Style");
        }

        if (textStyle == null)
        {
            textStyle = new GUIStyle(GUI.skin.label);
            textStyle.padding = new RectOffset(0, 0, 0, 0);
            textStyle.richText = false;
            textStyle.wordWrap = false;
            numberStyle = new GUIStyle(textStyle);
            numberStyle.alignment = TextAnchor.MiddleRight;
            titleStyle = new GUIStyle(textStyle);
            titleStyle.fontStyle = FontStyle.Bold;
            smallStyle = new GUIStyle(textStyle);
        }
        GUIStyle clock = clockStyle == null ? null : clockStyle.GetValue(null) as GUIStyle;
        GUIStyle[] styles = { textStyle, numberStyle, titleStyle, smallStyle };
        foreach (GUIStyle style in styles) { style.font = clock == null ? GUI.skin.label.font : clock.font; style.normal.textColor = Color.white; style.fontSize = 16; }
        titleStyle.fontSize = 19;
        titleStyle.normal.textColor = new Color(1f, 0.76f, 0.4f);
        smallStyle.fontSize = 16;
        smallStyle.normal.textColor = Color.white;
    }

    /// <summary>
    /// Restores GUI.color afterwards so later drawing is not tinted.
    /// </summary>
    private static void Fill(Rect rect, Color color)
    {
        Color previous = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = previous;
    }

    /// <summary>
    /// Draws the text twice, black one pixel down and right first, to give a drop shadow.
    /// </summary>
    private void Label(Rect rect, string value, GUIStyle style)
    {
        GUIStyle shadow;
        if (!shadowStyles.TryGetValue(style, out shadow))
        {
            shadow = new GUIStyle(style);
            shadowStyles.Add(style, shadow);
        }
        shadow.font = style.font;
        shadow.fontSize = style.fontSize;
        shadow.fontStyle = style.fontStyle;
        shadow.alignment = style.alignment;
        shadow.normal.textColor = Color.black;
        GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), value, shadow);
        GUI.Label(rect, value, style);
    }

    /// <summary>
    /// Converts the sprite's pixel rectangle into normalised texture coordinates for its atlas; for
    /// example, x 64 on a 256-wide texture becomes 0.25. Nothing is drawn when no skill matches.
    /// </summary>
    private void DrawSkillIcon(Rect rect, int type)
    {
        if (Player.m_localPlayer == null) return;
        foreach (Skills.SkillDef def in Player.m_localPlayer.GetSkills().m_skills)
            if ((int)def.m_skill == type && def.m_icon != null)
            {
                Sprite sprite = def.m_icon;
                Rect uv = sprite.textureRect;
                uv.x /= sprite.texture.width;
                uv.width /= sprite.texture.width;
                uv.y /= sprite.texture.height;
                uv.height /= sprite.texture.height;
                GUI.DrawTextureWithTexCoords(rect, sprite.texture, uv);
                return;
            }
    }

    private void OnGUI()
    {
        // With auto-hide on, the panel disappears when there is no encounter or the last activity
        // is older than the delay, unless the config preview or inventory is open.
        if (!SagaConfigPreview.Open && !InventoryGui.IsVisible() && autoHide.Value && (!ledger.HasEncounter || Time.unscaledTime - ledger.LastActivity > hideDelay.Value))
        {
            window.Hide();
            return;
        }
        if (!window.Appearance.InventoryVisible || !visible.Value || Player.m_localPlayer == null || Hud.instance == null || (!SagaConfigPreview.HudVisible(Hud.instance) && !SagaConfigPreview.InventoryHidesHud()) || SagaConfigPreview.MapVisible() || SagaConfigPreview.StoreVisible() || SagaConfigPreview.MenuVisible()) { window.Hide(); return; }
        FindUI();
        // A fixed lower-left rectangle stands in when no skills panel is found or its width is not
        // positive.
        Rect clock = skillsBounds == null ? new Rect(12f, Screen.height - 300f, 300f, 288f) : (Rect)skillsBounds.GetValue(skillsPanel);
        if (clock.width <= 0f) clock = new Rect(12f, Screen.height - 300f, 300f, 288f);
        // Rows stay between 4 and the configured maximum; two members with a maximum of 6 give 4
        // rows and a height of 100 + 4 × 28 = 212.
        int rows = Math.Min(Math.Max(4, display.Count), maximumRows.Value);
        float width = Mathf.Min(panelWidth.Value, Screen.width - 16f);
        float height = 100f + rows * 28f;
        // Placed 12 px right of the skills panel, bottom-aligned with it, and clamped inside an 8
        // px screen margin.
        float x = Mathf.Clamp(clock.xMax + 12f, 8f, Mathf.Max(8f, Screen.width - width - 8f));
        float y = Mathf.Clamp(clock.yMax - height, 8f, Mathf.Max(8f, Screen.height - height - 8f));
        Rect geometry = window.Place(new Rect(x, y, width, height), 65f);
        if (window.Minimized) return;
        x = geometry.x;
        y = geometry.y;
        width = geometry.width;
        height = geometry.height;
        // In tool-window mode the header strip is not drawn, so content shifts up 31 px.
        float offset = window.ToolWindow ? 31f : 0f;
        Color previousColor = GUI.color;
        GUI.color = Color.white;
        try
        {
        Fill(geometry, window.Appearance.Background(opacity.Value));
        Color border = window.Appearance.Border;
        Fill(new Rect(x, y, width, 1), border); Fill(new Rect(x, y + height - 1, width, 1), border);
        Fill(new Rect(x, y, 1, height), border); Fill(new Rect(x + width - 1, y, 1, height), border);
        if (!window.ToolWindow) Fill(new Rect(x + 2, y + 2, width - 4, 29), window.Appearance.Header);
        if (!window.ToolWindow && GUI.Button(new Rect(x + width - 90, y + 5, 48, 21), "Reset", SagaPanelUI.ButtonStyle())) ledger.Reset();

        string status = !ledger.HasEncounter ? "Waiting for combat" : (ledger.Active ? "Current: " : "Last: ") + Localization.instance.Localize(ledger.TargetName);
        // After 1.5 s without activity the status shows the countdown until a new encounter may
        // start.
        if (ledger.Active && Time.unscaledTime - ledger.LastActivity > 1.5)
            status = "Reset ready in " + Math.Ceiling(ledger.Remaining(Time.unscaledTime)).ToString("0") + "s";
        double elapsed = ledger.HasEncounter ? ledger.Duration(Time.unscaledTime) : 0d;
        // Minutes and seconds, for example 125 s as "02:05".
        string time = ((int)elapsed / 60).ToString("00") + ":" + ((int)elapsed % 60).ToString("00");
        Label(new Rect(x + 12f, y + 35 - offset, width - 85, 21), status, smallStyle);
        Label(new Rect(x + width - 65, y + 35 - offset, 53, 21), time, smallStyle);
        Label(new Rect(x + 12, y + 58 - offset, 24, 20), "#", smallStyle);
        Label(new Rect(x + 42, y + 58 - offset, width - 202, 20), "Name", smallStyle);
        Label(new Rect(x + width - 148, y + 58 - offset, 76, 20), "Damage", smallStyle);
        Label(new Rect(x + width - 57, y + 58 - offset, 47, 20), "DPS", smallStyle);

        Rect visibleRows = new Rect(x + 8, y + 80 - offset, width - 16, Mathf.Max(1f, height - 100 + offset));
        scroll = GUI.BeginScrollView(visibleRows, scroll, new Rect(0, 0, width - 34, Math.Max(rows, display.Count) * 28), false, false);
        // The first row holds the highest damage after sorting, so it sets full bar width; the
        // minimum of 1 keeps an empty table from dividing by zero.
        double largest = display.Count == 0 ? 1 : Math.Max(1, display[0].Damage);
        for (int i = 0; i < display.Count; i++)
        {
            Member member = display[i];
            float vertical = i * 28f;
            Fill(new Rect(0, vertical, width - 34, 26), new Color(0.05f, 0.055f, 0.05f, 0.6f));
            Color bar = colors[(int)((ulong)member.ID % (ulong)colors.Length)];
            Fill(new Rect(51, vertical + 3, (float)((width - 226) * member.Damage / largest), 20), bar);
            Label(new Rect(4, vertical + 2, 22, 23), (i + 1).ToString(), smallStyle);
            DrawSkillIcon(new Rect(25, vertical + 2, 23, 23), member.Skill);
            Label(new Rect(53, vertical + 2, width - 227, 23), member.Name, textStyle);
            // Players without a linked meter and with no recorded damage show "--" instead of a
            // misleading zero.
            bool synchronized = member.ID == OwnID || linked.Contains(member.ID) || member.Damage > 0;
            Label(new Rect(width - 174, vertical + 2, 82, 23), synchronized ? member.Damage.ToString("N0", CultureInfo.InvariantCulture) : "--", numberStyle);
            Label(new Rect(width - 82, vertical + 2, 47, 23), synchronized ? (member.Damage / ledger.Duration(Time.unscaledTime)).ToString("0", CultureInfo.InvariantCulture) : "--", numberStyle);
        }
        GUI.EndScrollView();

        int linkedPlayers = 0;
        // Counts this client plus linked roster members for the footer, for example "3/4 meters
        // linked".
        foreach (long id in roster.Keys) if (id == OwnID || linked.Contains(id)) linkedPlayers++;
        string footer = "Observed damage  ·  " + linkedPlayers + "/" + roster.Count + " meters linked";
        Label(new Rect(x + 12, y + height - 19, width - 24, 17), footer, smallStyle);
        }
        finally { GUI.color = previousColor; }
        window.DrawHeader();
    }

    /// <summary>
    /// Unpatches and clears the static capture stack and instance so a reload starts with no stale
    /// state.
    /// </summary>
    private void OnDestroy()
    {
        if (window != null) window.Dispose();
        if (harmony != null) harmony.UnpatchSelf();
        captures.Clear();
        instance = null;
    }
}
