using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Loads the plug-ins through the stand-in chainloader into a fresh world, as the example does.
public static class Host
{
    public static string Game, Data;

    public static IEnumerable<Assembly> Parts()
    {
        yield return typeof(Chainloader).Assembly;
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "0*.dll").OrderBy(f => f, StringComparer.Ordinal))
            yield return Assembly.Load(AssemblyName.GetAssemblyName(file));
    }

    // A new game folder (or the given one, to restart on the same settings) with every plug-in loaded.
    public static void Start(string game = null, IEnumerable<Assembly> assemblies = null)
    {
        Engine.Reset();
        Engine.RunSeconds(2f); // the parts' static look-ups of other plug-ins retry every 2 s: let that pass, as between two sessions
        LogCounter.Reset();
        if (game == null && Game != null) { Directory.Delete(Game, true); Directory.Delete(Data, true); }
        Game = game ?? Directory.CreateTempSubdirectory("saga-game").FullName;
        if (game == null) Data = Directory.CreateTempSubdirectory("saga-data").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        StandInNetwork.GameFolder = Game;
        StandInGame.Reset();
        Chainloader.Load(Game, assemblies ?? Parts());
    }

    public static void World(string name = "Ragnar", int frames = 30) { StandInGame.EnterWorld(name); Engine.RunFrames(frames); }

    public static ConfigEntryBase Setting(string guid, string section, string key)
    {
        return Chainloader.PluginInfos[guid].Instance.Config[new ConfigDefinition(section, key)];
    }

    public static string Seen() { return string.Join("\n", Engine.Seen()); }

    public static ItemDrop.ItemData Food(string name, float hp, float stamina, float eitr, float burn, float regen)
    {
        ItemDrop.ItemData food = ObjectDB.instance.CreateItem(name, 1);
        ItemDrop.ItemData.SharedData s = food.m_shared;
        s.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        s.m_food = hp; s.m_foodStamina = stamina; s.m_foodEitr = eitr; s.m_foodBurnTime = burn; s.m_foodRegen = regen;
        return food;
    }

    public static void Eat(string name, float hp, float stamina, float eitr, float burn, float regen)
    {
        Assert.True(Player.m_localPlayer.EatFood(Food(name, hp, stamina, eitr, burn, regen)));
        Engine.RunFrames(1);
    }
}
