/*
 * Exercises the group damage meter, the sleep roster and leave notice, and the main-menu
 * multiplayer button through routed RPCs. Rpc injects incoming calls, and StandInNetwork.Sent
 * holds outgoing calls as text for matching. Row rebuilds a drawn table row from Host.Seen by
 * grouping labels that share a y. Meter and Menu restart the host before building their scene, so
 * every test starts from freshly loaded plug-ins.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// SagaDamagePro with Groups (D1..D3), Saga Sleep and Server Notices (Z1, Z2) and Saga Quick Multiplayer (Q1..Q3), over the routed RPCs.
public class NetworkTests
{
    /// <summary>
    /// Plug-in GUIDs for config lookup. The next line has the RPC names exactly as they are
    /// registered, sent and matched.
    /// </summary>
    const string Damage = "local.daltelix.groupdamage", Social = "local.daltelix.serversocial", Quick = "local.daltelix.quickmultiplayer";
    const string Hello = "DALTELIX_Damage_Hello_v1", ReportRpc = "DALTELIX_Damage_Report_v1", Roster = "Lorrolin_BedRoster";

    static void Set(string guid, string section, string key, object value) { Host.Setting(guid, section, key).BoxedValue = value; Engine.RunFrames(1); }
    /// <summary>
    /// Delivers the call as if it came from the given peer id, then runs a frame so its handler
    /// acts before the assertions.
    /// </summary>
    static void Rpc(long sender, string name, params object[] args) { StandInNetwork.Deliver(sender, name, args); Engine.RunFrames(1); }
    static void Key(KeyCode key) { Engine.PressKey(key); Engine.RunFrames(1); }
    /// <summary>
    /// Writes the values in order, choosing the ZPackage.Write overload from each value's runtime
    /// type. Any other type is cast to string, so a non-string value throws InvalidCastException.
    /// </summary>
    static ZPackage Package(params object[] values)
    {
        var p = new ZPackage();
        foreach (object v in values)
            if (v is int i) p.Write(i); else if (v is long l) p.Write(l); else if (v is float f) p.Write(f); else if (v is bool b) p.Write(b); else p.Write((string)v);
        return p;
    }
    /// <summary>
    /// Builds a report in wire order: report id, origin peer, actor peer, actor name, the fixed
    /// text "9:9", target name, damage, false and 1.
    /// </summary>
    static ZPackage Report(string id, long origin, long actor, string name, float damage) { return Package(id, origin, actor, name, "9:9", "Greyling", damage, false, 1); }
    /// <summary>
    /// Recorded calls with one RPC name, rendered as text in send order.
    /// </summary>
    static string[] Sent(string name) { return StandInNetwork.Sent.Where(c => c.Name == name).Select(c => c.ToString()).ToArray(); }
    // The texts of the IMGUI labels on the same line as the label "NAME".
    static string Row(string name)
    {
        // Gathers each label's text and y from the dump.
        var labels = Regex.Matches(Host.Seen(), "^label +\"(.*)\" @\\(\\d+,(\\d+) ", RegexOptions.Multiline).Select(m => (Text: m.Groups[1].Value, Y: m.Groups[2].Value)).ToList();
        var at = labels.FirstOrDefault(l => l.Text == name);
        // The row is made of every label that shares the y of the first label whose text equals
        // name, joined with spaces. For example, labels "1", "A", "18" and "6" on one line give "1
        // A 18 6". When no label matches, the result is null, so Assert.Null can show that a row
        // is gone.
        return at.Text == null ? null : string.Join(" ", labels.Where(l => l.Y == at.Y).Select(l => l.Text));
    }
    static void Meter(params long[] peers)
    {
        // Tool Window is turned off before entering the world so the meter draws its own frame and
        // buttons.
        Host.Start(); Set(Damage, "Window Appearance", "Tool Window", false); Host.World();
        // Peer 2002 gets one fixed name and every other peer gets the other name. All of them are
        // put into one group, and 1.2 s pass before the creature spawns.
        foreach (long uid in peers) StandInNetwork.AddPeer(uid, uid == 2002 ? "Bjorn" : "Sigrid");
        StandInNetwork.FormGroup(peers);
        Engine.RunSeconds(1.2f);
        StandInGame.SpawnCreature("Greyling", new Vector3(0, 0, 3));
    }
    static void Hit(float damage) { StandInGame.PlayerAttack(StandInGame.FindCharacter("Greyling"), damage, false); Engine.RunFrames(1); }

    [Fact]
    public void D1_OwnDamageOnAnEnemyIsListedWithDpsTargetAndTimeAndResetClears()
    {
        Meter();
        // 12 and then 6 damage, three seconds apart, give 18 over a 3 s encounter, which is shown
        // as a total of 18 and 6 per second.
        Hit(12); Engine.RunSeconds(3); Hit(6); Engine.RunSeconds(.3f);
        Assert.Equal("Current: Greyling 00:03", Row("Current: Greyling"));
        Assert.Equal("1 Ragnar 18 6", Row("Ragnar"));
        Assert.Contains("button  \"Reset\" @(610,865 48x21)", Host.Seen());
        // The click at (630,875) falls inside the Reset button's rectangle, x 610 to 658 and y 865
        // to 886.
        InventoryGui.instance.Show(null); Engine.Click(630, 875); Engine.RunSeconds(.3f);
        Assert.Equal("Waiting for combat 00:00", Row("Waiting for combat"));
        Assert.Equal("1 Ragnar 0 0", Row("Ragnar"));
    }

    [Fact]
    public void D2_HelloAnswersAJoinedPeerOwnHitsAreSharedAndALinkedMembersReportIsCounted()
    {
        Meter(2002);
        Rpc(2002, Hello, 1);
        // Only the messages addressed to this peer are compared, and both are expected in this
        // order.
        Assert.Equal(new[] { "rpc -> 2002 DALTELIX_Damage_Hello_v1 1", "rpc -> 2002 DALTELIX_Damage_Hello_v1 2" }, Sent(Hello).Where(s => s.Contains("2002")));
        Hit(12);
        // The regex pins the order of the report fields and the 12 damage, but leaves the report
        // id and one text field open.
        Assert.Matches("^rpc -> 2002 DALTELIX_Damage_Report_v1 p: s:\\w+:1 l:1 l:1 s:Ragnar s:\\S+ s:Greyling f:12 b:false i:11$", Sent(ReportRpc).Single());
        // The linked peer's report of 30 ranks that peer above the local 12, and the footer counts
        // both meters as linked.
        Rpc(2002, ReportRpc, Report("bj:1", 2002, 2002, "Bjorn", 30f));
        Engine.RunSeconds(.3f);
        Assert.Equal("1 Bjorn 30 30", Row("Bjorn"));
        Assert.Equal("2 Ragnar 12 12", Row("Ragnar"));
        Assert.Contains("Observed damage  ·  2/2 meters linked", Host.Seen());
    }

    [Fact]
    public void D3_EncounterEndsAfterTheIdleTimeThenTheMeterHidesUntilInventoryOpens()
    {
        Meter();
        // With a 10 s idle limit, 5 s after the hit 5 s remain. At 11 s the fight shows as Last
        // with a 1 s length. After 20 more seconds the meter is hidden until the inventory opens.
        Set(Damage, "Combat", "End Fight After Idle", 10f);
        Hit(7); Engine.RunSeconds(5);
        Assert.Contains("\"Reset ready in 5s\"", Host.Seen());
        Engine.RunSeconds(6);
        Assert.Equal("Last: Greyling 00:01", Row("Last: Greyling"));
        Engine.RunSeconds(20);
        Assert.Null(Row("Ragnar"));
        InventoryGui.instance.Show(null); Engine.RunFrames(2);
        Assert.Equal("1 Ragnar 7 7", Row("Ragnar"));
    }

    [Fact]
    public void ReportsFromUnlinkedSendersOrWithBadFieldsAreIgnoredAndAReportIdCountsOnce()
    {
        Meter(2002, 3003);
        // Only peer 2002 says hello, so 3003's report is dropped as unlinked.
        Rpc(2002, Hello, 1);
        Rpc(3003, ReportRpc, Report("sg:1", 3003, 3003, "Sigrid", 50f));
        // From the linked peer, these are dropped: zero damage, an 81-character name, a report
        // about another peer, and a package with too few fields. The id repeated on the last two
        // lines counts only once, so the total is 30.
        Rpc(2002, ReportRpc, Report("bj:0", 2002, 2002, "Bjorn", 0f));
        Rpc(2002, ReportRpc, Report("bj:n", 2002, 2002, new string('n', 81), 5f));
        Rpc(2002, ReportRpc, Report("bj:s", 3003, 3003, "Sigrid", 5f));
        Rpc(2002, ReportRpc, Package("bj:t", 2002L, 2002L));
        Rpc(2002, ReportRpc, Report("bj:1", 2002, 2002, "Bjorn", 30f));
        Rpc(2002, ReportRpc, Report("bj:1", 2002, 2002, "Bjorn", 30f));
        Engine.RunSeconds(.3f);
        Assert.Equal("1 Bjorn 30 30", Row("Bjorn"));
        // The unlinked peer is still listed, with "--" in place of numbers.
        Assert.Equal("3 Sigrid -- --", Row("Sigrid"));
        Assert.Contains("Observed damage  ·  2/3 meters linked", Host.Seen());
    }

    [Fact]
    public void Z1_ServerSendsTheRosterToSubscribersAndShowsRanksOnlyInBedPlusTheDelay()
    {
        Host.Start(); Host.World();
        StandInNetwork.AddPeer(2002, "Bjorn"); StandInNetwork.AddPeer(3003, "Sigrid");
        // The peer subscribes by sending a bed request. With only that peer in bed, nothing is
        // shown until the local player is in bed too.
        Rpc(2002, "Lorrolin_BedRequest", 1);
        StandInNetwork.SetInBed(2002, true); Engine.RunSeconds(1.1f);
        Assert.Null(Row("Bjorn  In bed #1 - First!"));
        StandInNetwork.SetInBed(1, true); Engine.RunSeconds(1.1f);
        // The last roster sent to the subscriber lists three players, with a nonzero value for
        // each one in bed and 0 for the one awake.
        string roster = Sent(Roster).Last();
        Assert.StartsWith("rpc -> 2002 Lorrolin_BedRoster p: i:3 ", roster);
        Assert.Matches("s:Ragnar b:true b:true l:[1-9]\\d* s:\\S+ s:Bjorn b:true b:true l:[1-9]\\d* s:\\S+ s:Sigrid b:true b:false l:0$", roster);
        Assert.NotNull(Row("Bjorn  In bed #1 - First!"));
        Assert.NotNull(Row("Ragnar  In bed #2"));
        Assert.NotNull(Row("Sigrid  Awake"));
        // When the first sleeper leaves bed, the local player moves up to first.
        StandInNetwork.SetInBed(2002, false); Engine.RunSeconds(1.1f);
        Assert.NotNull(Row("Bjorn  Awake"));
        Assert.NotNull(Row("Ragnar  In bed #1 - First!"));
        // After the local player leaves bed, the panel stays for a delay: it is still shown at 2 s
        // and gone at 4 s. Turning off Only While In Bed shows it again.
        StandInNetwork.SetInBed(1, false); Engine.RunSeconds(2);
        Assert.NotNull(Row("Ragnar  Awake"));
        Engine.RunSeconds(2);
        Assert.Null(Row("Ragnar  Awake"));
        Set(Social, "Display", "Only While In Bed", false);
        Assert.NotNull(Row("Ragnar  Awake"));
    }

    [Fact]
    public void ClientShowsOnlyTheServersRosterRankedByBedTimeWithTheSleepyheadWhenAllAreInBed()
    {
        Host.Start(); Host.World();
        // As a client, the local player sends its bed request to the server id 9000.
        StandInNetwork.JoinAsClient(9000); StandInNetwork.SetInBed(1, true); Engine.RunSeconds(1.1f);
        Assert.Contains("rpc -> 9000 Lorrolin_BedRequest 1", Sent("Lorrolin_BedRequest"));
        // A roster from any sender other than 9000 is ignored, so the panel keeps waiting.
        Rpc(2002, Roster, Package(1, "9:1", "Mallory", true, true, 100L));
        Assert.Null(Row("Mallory  In bed #1 - First!"));
        Assert.NotNull(Row("Waiting for server sleep status..."));
        // Ranks follow the bed values 100, 200 and 300. With everyone in bed, the last one gets
        // the sleepyhead label.
        Rpc(9000, Roster, Package(3, "9:1", "Hostess", true, true, 300L, "1:1", "Ragnar", true, true, 100L, "9:2", "Ulf", true, true, 200L));
        Assert.NotNull(Row("Ragnar  In bed #1 - First!"));
        Assert.NotNull(Row("Ulf  In bed #2"));
        Assert.NotNull(Row("Hostess  In bed #3 - Finally, sleepyhead!"));
        // Once one player is out of bed, the last sleeper is a plain #2 and the player who left
        // bed shows Unknown.
        Rpc(9000, Roster, Package(3, "9:1", "Hostess", true, true, 300L, "1:1", "Ragnar", true, true, 100L, "9:2", "Ulf", false, false, 0L));
        Assert.NotNull(Row("Hostess  In bed #2"));
        Assert.NotNull(Row("Ulf  Unknown"));
    }

    [Fact]
    public void Z2_APlayerLeavingIsAnnouncedInChatByTheServerOnly()
    {
        Host.Start(); Host.World();
        StandInNetwork.AddPeer(2002, "Bjorn"); StandInNetwork.AddPeer(3003, "Sigrid");
        Rpc(2002, "Lorrolin_BedRequest", 1); Engine.RunSeconds(1.1f);
        // As host, a departure is sent to the subscriber and also written to the local chat.
        StandInNetwork.RemovePeer(3003); Engine.RunSeconds(1.1f);
        Assert.Contains("rpc -> 2002 Lorrolin_Left Sigrid left the server. Fair winds!", Sent("Lorrolin_Left"));
        Assert.Contains("[Output] \"Sigrid left the server. Fair winds!\"", Host.Seen());
        StandInNetwork.JoinAsClient(9000); Engine.RunFrames(1);
        // As a client, the notice from 2002 is ignored and only the one from server 9000 is
        // appended to the output.
        Rpc(2002, "Lorrolin_Left", "Eve left the server. Fair winds!");
        Rpc(9000, "Lorrolin_Left", "Bjorn left the server. Fair winds!");
        Assert.Contains("Sigrid left the server. Fair winds!\\nBjorn left the server. Fair winds!\"", Host.Seen());
    }

    static void Menu(params string[] favorites)
    {
        Host.Start();
        // Favourites are added in the given order, and the first one is the one joined.
        foreach (string f in favorites) StandInNetwork.AddFavorite(f);
        StandInGame.MainMenu(); Engine.RunFrames(2);
    }

    [Fact]
    public void Q1_StartMultiplayerGameSitsUnderStartGameAndJoinsTheFirstFavourite()
    {
        Menu("example.org:2456", "10.0.0.5:2457");
        string seen = Host.Seen();
        // The new button takes the slot at y 460, and the buttons after it move down by 50 pixels.
        Assert.Contains("[Start Game] @(120,410 260x40)", seen);
        Assert.Contains("[Text] \"Start Multiplayer Game\" size 21 @(120,460 260x40)", seen);
        Assert.Contains("[Settings] @(120,510 260x40)", seen);
        Assert.Contains("[Exit] @(120,610 260x40)", seen);
        // The click at (200,480) joins only the first favourite. Selecting the button with the
        // arrow keys and Return joins a second time.
        Engine.Click(200, 480); Engine.RunFrames(1);
        Assert.Equal(new[] { "example.org:2456" }, StandInNetwork.Joins);
        Key(KeyCode.DownArrow); Key(KeyCode.Return);
        Assert.Equal(2, StandInNetwork.Joins.Count);
    }

    [Fact]
    public void Q2_NoFavouritesOrAnInvalidFirstFavouriteShowANoticeForFourSeconds()
    {
        Menu();
        // With no favourites, a notice replaces the button text and the original text is back
        // after 4.1 s.
        Engine.Click(200, 480); Engine.RunFrames(1);
        Assert.Contains("\"No favorites — add a server first\" size 16 @(120,460", Host.Seen());
        Engine.RunSeconds(4.1f);
        Assert.Contains("\"Start Multiplayer Game\" size 21 @(120,460", Host.Seen());
        // A first favourite that fails to parse stops the join even though a valid one follows.
        StandInNetwork.AddFavorite("not-a-host"); StandInNetwork.AddFavorite("example.org:2456");
        Engine.Click(200, 480); Engine.RunFrames(1);
        Assert.Contains("\"First favorite is unavailable\" size 16 @(120,460", Host.Seen());
        Assert.Empty(StandInNetwork.Joins);
    }

    [Fact]
    public void Q3_DisablingRemovesTheButtonAndRestoresTheMenuAndEnablingRebuildsIt()
    {
        Menu("example.org:2456");
        // Disabling removes the button and moves Settings back up to 460, so the same keys join
        // nothing.
        Set(Quick, "Display", "Enabled", false);
        Assert.DoesNotContain("Start Multiplayer Game", Host.Seen());
        Assert.Contains("[Settings] @(120,460 260x40)", Host.Seen());
        Key(KeyCode.DownArrow); Key(KeyCode.Return);
        Assert.Empty(StandInNetwork.Joins);
        // Enabling rebuilds the button, and it can be reached with the arrow keys again.
        Set(Quick, "Display", "Enabled", true);
        Assert.Contains("\"Start Multiplayer Game\" size 21 @(120,460", Host.Seen());
        Assert.Contains("[Settings] @(120,510 260x40)", Host.Seen());
        Key(KeyCode.UpArrow); Key(KeyCode.DownArrow); Key(KeyCode.Return);
        Assert.Equal(new[] { "example.org:2456" }, StandInNetwork.Joins);
    }
}
