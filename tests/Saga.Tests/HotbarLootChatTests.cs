/*
 * Drives the hotbar, loot feed and chat plug-ins with simulated player actions and checks
 * substrings of the drawn-output dump. Each test first calls Host.Start and Host.World, so it
 * begins with a fresh game folder, freshly loaded plug-ins and a player in the world. It then
 * changes settings, picks up items, presses keys or injects chat, advances frames or seconds, and
 * matches text from Host.Seen. Each helper below runs the frames a step needs before its effect
 * appears in the dump.
 */
using System.Linq;
using UnityEngine;
using Xunit;

// SagaHotbarPro (B1), Saga Loot Feed with Epic Loot (L1..L4) and SagaChatPro (C1..C3), driven as a player would.
public class HotbarLootChatTests
{
    /// <summary>
    /// Plug-in GUIDs that Host.Setting uses to find each plug-in's config entries.
    /// </summary>
    const string Hotbar = "local.daltelix.sagahotbar", Feed = "local.daltelix.lootfeed", ChatPro = "local.daltelix.sagachatpro";

    /// <summary>
    /// Writes through BoxedValue and then runs one frame, so the plug-in's reaction to the change
    /// is drawn before the next assertion.
    /// </summary>
    static void Set(string guid, string section, string key, object value) { Host.Setting(guid, section, key).BoxedValue = value; Engine.RunFrames(1); }
    static void Pickup(string name, int count, string rarity = null, int frames = 15)
    {
        // Drops the item in the world for the local player to pick up.
        GameObject drop = StandInGame.Drop(name, count);
        // When a rarity is given, the item is made magic before pickup. The text is parsed as an
        // EpicLoot.ItemRarity member name, so a misspelt rarity throws instead of quietly falling
        // back.
        if (rarity != null) EpicLoot.EpicLoot.MakeMagic(drop.GetComponent<ItemDrop>().m_itemData, (EpicLoot.ItemRarity)System.Enum.Parse(typeof(EpicLoot.ItemRarity), rarity));
        Assert.True(Player.m_localPlayer.Pickup(drop));
        // The default of 15 frames gives the feed time to notice the inventory change and draw its
        // row.
        Engine.RunFrames(frames);
    }
    /// <summary>
    /// Return both opens the chat input and submits it, so one press opens it and the next sends
    /// what was typed.
    /// </summary>
    static void Enter() { Engine.PressKey(KeyCode.Return); Engine.RunFrames(1); }
    /// <summary>
    /// Opens the input, erases with EraseText(-1), types the text and presses Return a second time
    /// to submit it.
    /// </summary>
    static void Send(string text) { Enter(); StandInNetwork.EraseText(-1); StandInNetwork.TypeText(text); Enter(); }
    /// <summary>
    /// Counts recorded outgoing ChatMessage calls, which the tests use to show that a bare command
    /// sent nothing.
    /// </summary>
    static int ChatSent() { return StandInNetwork.Sent.Count(c => c.Name == "ChatMessage"); }
    /// <summary>
    /// Returns null while the input object is inactive, which separates a closed input from an open
    /// but empty one.
    /// </summary>
    static string Typed() { return Chat.instance.m_input.gameObject.activeSelf ? Chat.instance.m_input.text : null; }

    [Fact]
    public void HotbarDocksInABronzeStripRestoredWhenDisabledAndHiddenWhenDead()
    {
        Host.Start(); Host.World();
        Pickup("Wood", 5);
        // Turning off Tool Window makes the hotbar draw its own titled frame, so the title label
        // and bronze strip coordinates below can be checked.
        Set(Hotbar, "Window Appearance", "Tool Window", false);
        string seen = Host.Seen();
        Assert.Contains("label   \"Hotbar\" @(688,964", seen);
        Assert.Contains("[Bronze top] @(680,961 560x1)", seen);
        Assert.Contains("[Element 0] @(688,998 64x64) #1A1B16F2", seen);
        // Granting a guardian power puts its icon at the left of the strip and pushes the first
        // element right, from x 688 to 722, a shift of 34 pixels.
        Player.m_localPlayer.SetGuardianPower("GP_Eikthyr"); Engine.RunFrames(2);
        seen = Host.Seen();
        Assert.Contains("[Native power icon] sprite \"GP_Eikthyr\" @(660,1004 52x52)", seen);
        Assert.Contains("[Element 0] @(722,998 64x64)", seen);
        // With the plug-in disabled, the element goes back to the corner at (20,20) with another
        // colour and no bronze frame.
        Set(Hotbar, "Display", "Enabled", false);
        seen = Host.Seen();
        Assert.Contains("[Element 0] @(20,20 64x64) #00000080", seen);
        Assert.DoesNotContain("Bronze", seen);
        Set(Hotbar, "Display", "Enabled", true);
        // 1000 damage kills the player, and three frames later neither the elements nor the title
        // are drawn.
        StandInGame.HurtPlayer(1000f, false, null);
        Engine.RunFrames(3);
        Assert.DoesNotContain("[Element 0]", Host.Seen());
        Assert.DoesNotContain("\"Hotbar\"", Host.Seen());
    }

    [Fact]
    public void PickupShowsARowWithIconNameQuantityAndRarityInsteadOfTheNativeMessageThenExpires()
    {
        Host.Start(); Host.World();
        Pickup("Stone", 3);
        string seen = Host.Seen();
        // The feed row replaces the native "Added" message. It shows the icon, the name, the
        // quantity and Common for an item with no magic.
        Assert.Contains("texture [Stone] @(1560,963", seen);
        Assert.Contains("label   \"Stone\" @(1606,960 252x24) #D1D1C9FF", seen);
        Assert.Contains("label   \"+3\"", seen);
        Assert.Contains("label   \"Common\" @(1606,984", seen);
        Assert.DoesNotContain("Added Stone", seen);
        // After six seconds the row has expired.
        Engine.RunSeconds(6f);
        Assert.DoesNotContain("label   \"Stone\"", Host.Seen());
        // With the feed disabled, the native message comes back with the picked-up count.
        Set(Feed, "Display", "Enabled", false);
        Pickup("Stone", 2);
        Assert.Contains("\"Added Stone x2\"", Host.Seen());
    }

    [Fact]
    public void MagicItemsTakeTheirRarityColourAndLegendaryGlowsInTheCentre()
    {
        Host.Start(); Host.World();
        // The Rare item takes its rarity as a prefix and colour. The legendary row is drawn at x
        // 84, apart from the corner rows at x 1606.
        Pickup("SwordIron", 1, "Rare");
        Pickup("RunestoneEpic", 2);
        Pickup("AxeBronze", 1, "Legendary");
        string seen = Host.Seen();
        Assert.Contains("\"Rare SwordIron\"", seen);
        Assert.Contains("\"Rare\"", seen);
        Assert.Contains("#FFFF75FF", seen);
        Assert.Contains("\"Epic\"", seen);
        Assert.Contains("#D078FFFF", seen);
        Assert.Contains("label   \"Legendary AxeBronze\" @(84", seen);
        Assert.Contains("#18E7A9FF", seen);
    }

    [Fact]
    public void TakingAllFromAChestAndReloadingShowNoGain()
    {
        Host.Start(); Host.World();
        // Moving items out of a chest, then saving and reloading the inventory through a ZPackage,
        // must not count as pickups. The inventory holds 20 Resin but no Resin row appears.
        StandInGame.Chest().GetInventory().AddItem(ObjectDB.instance.CreateItem("Resin", 20));
        Player.m_localPlayer.GetInventory().MoveAll(StandInGame.Chest().GetInventory());
        Engine.RunFrames(10);
        var saved = new ZPackage();
        Player.m_localPlayer.GetInventory().Save(saved);
        Player.m_localPlayer.GetInventory().Load(new ZPackage(saved.GetArray()));
        Engine.RunFrames(30);
        Assert.Equal(20, Player.m_localPlayer.GetInventory().CountItems("Resin"));
        Assert.DoesNotContain("label   \"Resin\"", Host.Seen());
    }

    [Fact]
    public void DraggingTheFeedWithInventoryOpenMovesItAndOtherwiseItClearsClockAndDock()
    {
        Host.Start(); Host.World();
        // A right margin of 500 instead of 20 moves the row left from x 1606 to 1126, which is the
        // 480 difference between the margins. The chat is also docked, and the row's y changes
        // from 960 to 985.
        Set(Feed, "Position", "Right Margin", 500f);
        Set(ChatPro, "Window Appearance", "Tool Window", false);
        Set(ChatPro, "Window", "Minimized Order", 1L);
        Pickup("Wood", 2);
        Assert.Contains("label   \"Wood\" @(1126,985", Host.Seen());
        Set(Feed, "Position", "Right Margin", 20f);
        Pickup("Stone", 2);
        Assert.Contains("label   \"Stone\" @(1606,960", Host.Seen());
        // Seven seconds lets the rows expire before the inventory opens, so only the drag handle
        // shows.
        Engine.RunSeconds(7f);
        InventoryGui.instance.Show(null); Engine.RunFrames(2);
        Assert.Contains("\"Item feed - drag to move\" @(1562,963", Host.Seen());
        // The drag moves the handle by (-700,-480), from (1562,963) to (862,483), and turns Manual
        // Placement on.
        Engine.Drag(1700, 980, 1000, 500); Engine.RunFrames(2);
        Assert.Contains("\"Item feed - drag to move\" @(862,483", Host.Seen());
        Assert.True((bool)Host.Setting(Feed, "Position", "Manual Placement").BoxedValue);
        InventoryGui.instance.Hide();
        // Once the inventory is closed, new rows follow the dragged position.
        Pickup("Wood", 1);
        Assert.Contains("label   \"Wood\" @(906,480", Host.Seen());
    }

    [Fact]
    public void ChatStaysInItsFrameHidesAfterTheDelayAndTypingInventoryOrF1RevealIt()
    {
        Host.Start(); Host.World();
        // An incoming message is drawn inside the dark panel's frame at font size 16.
        StandInNetwork.ChatMessageArrives("Bjorn", "hello there"); Engine.RunFrames(1);
        Assert.Contains("[Dark panel] @(1446,816 456x246)", Host.Seen());
        Assert.Contains("[Output] \"Bjorn: hello there\" size 16 @(1456,822", Host.Seen());
        // 21 seconds passes the hide delay. After that, opening the inventory shows the message
        // again and closing it hides the message once more.
        Engine.RunSeconds(21f);
        Assert.DoesNotContain("hello there", Host.Seen());
        InventoryGui.instance.Show(null); Engine.RunFrames(1);
        Assert.Contains("hello there", Host.Seen());
        InventoryGui.instance.Hide(); Engine.RunFrames(1);
        Assert.DoesNotContain("hello there", Host.Seen());
        // F1 reveals the chat. After a second F1, opening the input with Return also shows the
        // message together with the input field.
        Engine.PressKey(KeyCode.F1); Engine.RunFrames(1);
        Assert.Contains("hello there", Host.Seen());
        Engine.PressKey(KeyCode.F1); Engine.RunFrames(1);
        Enter();
        Assert.Contains("hello there", Host.Seen());
        Assert.Contains("[Input] @(1456,1025", Host.Seen());
    }

    [Fact]
    public void SendingAShoutPrefillsTheNextChatWithItsMode()
    {
        Host.Start(); Host.World();
        // The shout is shown in upper case. The next Enter prefills the input with "/s " and draws
        // that text.
        Send("/s hi");
        Assert.Contains("Ragnar: HI", Host.Seen());
        Enter();
        Assert.Equal("/s ", Typed());
        Assert.Contains("[Text] \"/s \"", Host.Seen());
    }

    [Fact]
    public void ABareChannelCommandClosesTheInputAndSendsNothing()
    {
        Host.Start(); Host.World();
        // A channel command with no message closes the input, sends no ChatMessage and prints
        // nothing to the output.
        Send("/s");
        Assert.Null(Typed());
        Assert.Equal(0, ChatSent());
        Assert.DoesNotContain("Ragnar:", Host.Seen());
    }

    [Fact]
    public void PickupsOfOneItemMergeWithinOnePointTwoSecondsOnly()
    {
        Host.Start(); Host.World();
        // Pickups of 5 and 3 that are 0.3 s apart merge into +8. The next 2 comes 1.5 s later,
        // past the 1.2 s window, so it gets its own +2 row while the +8 row stays.
        Pickup("Wood", 5);
        Engine.RunSeconds(0.3f);
        Pickup("Wood", 3);
        Assert.Contains("\"+8\"", Host.Seen());
        Engine.RunSeconds(1.5f);
        Pickup("Wood", 2);
        Assert.Contains("\"+8\"", Host.Seen());
        Assert.Contains("\"+2\"", Host.Seen());
    }

    [Fact]
    public void MovedItemsKeepTheBaselineSoOnlyTheLaterPickupCounts()
    {
        Host.Start(); Host.World();
        Inventory chest = StandInGame.Chest().GetInventory(), mine = Player.m_localPlayer.GetInventory();
        chest.AddItem(ObjectDB.instance.CreateItem("Resin", 20));
        // Moving 15 of 20 Resin from the chest into slot (3,1) shows no row. The later pickup of 3
        // shows +3, not +18, although the inventory then holds 18.
        Assert.True(mine.MoveItemToThis(chest, chest.GetAllItems()[0], 15, 3, 1));
        Engine.RunFrames(10);
        Assert.DoesNotContain("label   \"Resin\"", Host.Seen());
        Pickup("Resin", 3);
        Assert.Contains("\"+3\"", Host.Seen());
        Assert.DoesNotContain("\"+18\"", Host.Seen());
        Assert.Equal(18, mine.CountItems("Resin"));
    }

    [Fact]
    public void MaximumRowsCapsTheCornerFeedAndTheCentreStackSeparately()
    {
        Host.Start(); Host.World();
        // With Maximum Rows at 1, each new row pushes out the older one. The corner feed drops
        // Wood for Stone, and the centre stack drops the legendary axe for the Mythic knife, so
        // each list has its own cap.
        Set(Feed, "Display", "Maximum Rows", 1);
        Pickup("Wood", 1);
        Pickup("AxeBronze", 1, "Legendary");
        Assert.Contains("\"Wood\"", Host.Seen());
        Assert.Contains("\"Legendary AxeBronze\"", Host.Seen());
        Pickup("Stone", 1);
        Pickup("KnifeFlint", 1, "Mythic");
        string seen = Host.Seen();
        Assert.DoesNotContain("label   \"Wood\"", seen);
        Assert.DoesNotContain("\"Legendary AxeBronze\"", seen);
        Assert.Contains("\"Stone\"", seen);
        Assert.Contains("\"Mythic KnifeFlint\"", seen);
    }

    [Fact]
    public void TheRememberedModeIsSavedAndKeptAcrossARestartUntilSayOrPlainText()
    {
        Host.Start(); Host.World();
        // The whisper mode is saved in Last Chat Mode. Host.Start(Host.Game) reloads the plug-ins
        // on the same game folder, and the first Enter afterwards prefills "/w ".
        Send("/w psst");
        Assert.Equal("/w", Host.Setting(ChatPro, "Behavior", "Last Chat Mode").BoxedValue);
        Host.Start(Host.Game); Host.World();
        Enter();
        Assert.Equal("/w ", Typed());
        // This Enter submits the prefilled input before Send. "/say" then clears the remembered
        // mode to an empty string, so the next input opens empty.
        Enter();
        Send("/say back");
        Assert.Equal("", Host.Setting(ChatPro, "Behavior", "Last Chat Mode").BoxedValue);
        Enter();
        Assert.Equal("", Typed());
    }

    [Fact]
    public void AnExtraModeFromTheSettingIsRememberedAndItsBareFormSendsNothing()
    {
        Host.Start(); Host.World();
        // Listing /party in Additional Chat Modes lets it be remembered. /g is not remembered, so
        // the mode stays /party.
        Set(ChatPro, "Behavior", "Additional Chat Modes", "/party");
        Send("/party go");
        Assert.Equal("/party", Host.Setting(ChatPro, "Behavior", "Last Chat Mode").BoxedValue);
        Send("/g go");
        Assert.Equal("/party", Host.Setting(ChatPro, "Behavior", "Last Chat Mode").BoxedValue);
        // The output length is taken first, to show that the two bare commands add nothing to the
        // chat output.
        int shown = Chat.instance.m_output.text.Length;
        Send("/party");
        Send("/w");
        Assert.Null(Typed());
        Assert.Equal(shown, Chat.instance.m_output.text.Length);
        Assert.Equal(0, ChatSent());
    }
}
