// The example's game commands: each does what the player, a creature or the world would do through the stand-in game's own methods, then runs a frame.
using System;
using System.Globalization;
using UnityEngine;

public static partial class Commands
{
    /// <summary>
    /// Commands that need a player call this first, even when they ignore its result, so they stop
    /// with this message before changing anything when no player exists.
    /// </summary>
    private static Player Me() { if (Player.m_localPlayer == null) throw new InvalidOperationException("no player: enter the world first (world NAME)"); return Player.m_localPlayer; }
    /// <summary>
    /// Matches a whole argument, ignoring case and position, so "POISON" anywhere, even as the
    /// first word, counts.
    /// </summary>
    private static bool Has(string[] a, string word) { return Array.Exists(a, w => string.Equals(w, word, StringComparison.OrdinalIgnoreCase)); }

    public static void hurt(string[] a)
    {
        // The index is -1 when "by" is absent; otherwise the word after it names the attacker. For
        // example, "hurt 30 poison by Troll" passes 30, true and the character found as "Troll". A
        // "by" given as the last word fails as a missing argument.
        int by = Array.FindIndex(a, w => w.Equals("by", StringComparison.OrdinalIgnoreCase));
        Me(); StandInGame.HurtPlayer(Number(a[0]), Has(a, "poison"), by < 0 ? null : StandInGame.FindCharacter(a[by + 1]));
        Engine.RunFrames(1);
    }
    public static void heal(string[] a) { Me().Heal(Number(a[0]), true); Engine.RunFrames(1); }
    public static void enemy(string[] a) { Me(); StandInGame.SpawnCreature(a[0], new Vector3(Number(a[1]), Number(a[2]), Number(a[3]))); Engine.RunFrames(1); }
    public static void hit(string[] a) { Me(); StandInGame.PlayerAttack(StandInGame.FindCharacter(a[0]), Number(a[1]), Has(a, "poison")); Engine.RunFrames(1); }
    /// <summary>
    /// The attack is a fixed 10 damage without poison, made after blocking is switched on.
    /// </summary>
    public static void block(string[] a) { Character c = StandInGame.FindCharacter(a[0]); c.SetBlocking(true); StandInGame.PlayerAttack(c, 10f, false); Engine.RunFrames(1); }
    public static void stagger(string[] a) { StandInGame.FindCharacter(a[0]).Stagger(Vector3.zero); Engine.RunFrames(1); }
    public static void enemyheal(string[] a) { StandInGame.FindCharacter(a[0]).Heal(Number(a[1]), true); Engine.RunFrames(1); }

    public static void eat(string[] a)
    {
        ItemDrop.ItemData food = ObjectDB.instance.CreateItem(a[0], 1);
        ItemDrop.ItemData.SharedData s = food.m_shared;
        s.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        // Arguments 1 to 5 go, in that order, to the five food fields, as in "eat X 40 20 0 1200
        // 2". The item type is forced to Consumable whatever item was named.
        s.m_food = Number(a[1]); s.m_foodStamina = Number(a[2]); s.m_foodEitr = Number(a[3]); s.m_foodBurnTime = Number(a[4]); s.m_foodRegen = Number(a[5]);
        // A refusal is printed, not thrown, so the script goes on.
        if (!Me().EatFood(food)) Console.WriteLine("cannot eat " + a[0] + " now");
        Engine.RunFrames(1);
    }
    /// <summary>
    /// When HaveStamina says no, nothing is used and nothing is printed.
    /// </summary>
    public static void spend(string[] a) { float n = Number(a[0]); if (Me().HaveStamina(n)) Me().UseStamina(n); Engine.RunFrames(1); }
    public static void equip(string[] a)
    {
        Player p = Me();
        // "none" must be lower case; any other word is taken as an item name.
        if (a[0] == "none") p.UnequipAllItems();
        else
        {
            ItemDrop.ItemData item = p.GetInventory().GetItem(a[0]);
            // An item that is not carried is created and added, then looked up again, so equipping
            // needs no earlier pickup. EquipItem returning false becomes an ArgumentException.
            if (item == null) { p.GetInventory().AddItem(ObjectDB.instance.CreateItem(a[0], 1)); item = p.GetInventory().GetItem(a[0]); }
            if (!p.EquipItem(item)) throw new ArgumentException(a[0] + " cannot be equipped");
        }
        Engine.RunFrames(1);
    }

    public static void effect(string[] a)
    {
        StatusEffect se = ObjectDB.instance.GetStatusEffect(a[0]);
        // m_ttl is set on the object ObjectDB returns. Then any effect of that name the player has
        // is removed before this one is added.
        se.m_ttl = Number(a[1]);
        Me().GetSEMan().RemoveStatusEffect(a[0]); Me().GetSEMan().AddStatusEffect(se, true);
        Engine.RunFrames(1);
    }
    /// <summary>
    /// The cooldown is set on the ObjectDB status effect named a[0] before that name is made the
    /// guardian power.
    /// </summary>
    public static void power(string[] a) { ObjectDB.instance.GetStatusEffect(a[0]).m_cooldown = Number(a[1]); Me().SetGuardianPower(a[0]); Engine.RunFrames(1); }
    public static void usepower(string[] a) { if (!Me().StartGuardianPower()) Console.WriteLine("power not used"); Engine.RunFrames(1); }
    /// <summary>
    /// Skill names match case-insensitively; an unknown name throws ArgumentException.
    /// </summary>
    public static void raise(string[] a) { Me().RaiseSkill((Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), a[0], true), Number(a[1])); Engine.RunFrames(1); }
    public static void target(string[] a)
    {
        BaseAI ai = StandInGame.FindCharacter(a[0]).GetComponent<BaseAI>();
        // With "off" the AI is un-alerted and its target cleared. Me() is evaluated only without
        // "off", so switching a target off works even with no player.
        bool off = Has(a, "off");
        ai.SetAlerted(!off); ai.SetTarget(off ? null : Me());
        Engine.RunFrames(1);
    }
    /// <summary>
    /// Both numbers are parsed with the invariant culture, a[0] as an integer, and passed in that
    /// order.
    /// </summary>
    public static void time(string[] a) { EnvMan.instance.SetTime(int.Parse(a[0], CultureInfo.InvariantCulture), Number(a[1])); Engine.RunFrames(1); }

    public static void pickup(string[] a)
    {
        GameObject drop = StandInGame.Drop(a[0], int.Parse(a[1], CultureInfo.InvariantCulture));
        // A third word makes the dropped item magic with that rarity, parsed case-insensitively,
        // before the player picks it up. A full inventory is printed, not thrown.
        if (a.Length > 2) EpicLoot.EpicLoot.MakeMagic(drop.GetComponent<ItemDrop>().m_itemData, (EpicLoot.ItemRarity)Enum.Parse(typeof(EpicLoot.ItemRarity), a[2], true));
        if (!Me().Pickup(drop)) Console.WriteLine("inventory full");
        Engine.RunFrames(1);
    }
    public static void chest(string[] a) { Me(); StandInGame.Chest().GetInventory().AddItem(ObjectDB.instance.CreateItem(a[0], int.Parse(a[1], CultureInfo.InvariantCulture))); Engine.RunFrames(1); }
    public static void takeall(string[] a) { Me().GetInventory().MoveAll(StandInGame.Chest().GetInventory()); Engine.RunFrames(1); }
    public static void reload(string[] a)
    {
        // The inventory is written to a package and read back from a new package built over the
        // same bytes, then its items are equipped again, so the inventory passes through its
        // serialized form.
        ZPackage saved = new ZPackage();
        Me().GetInventory().Save(saved);
        Me().GetInventory().Load(new ZPackage(saved.GetArray()));
        Me().EquipInventoryItems();
        Engine.RunFrames(1);
    }
}
