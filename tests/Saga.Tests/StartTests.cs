/*
 * Startup tests for the plugin host. A full start must load 20 plugins with each dependency ahead
 * of its dependent, then reach the main menu and a world with no logged errors. A start limited to
 * two assemblies must skip the part whose hard dependency is absent and log an error naming it.
 */
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

// The start: every part and stand-in mod loads in dependency order, frames run in both scenes.
public class StartTests
{
    [Fact]
    public void AllPartsLoadInDependencyOrderAndRunInBothScenes()
    {
        Host.Start();
        Assert.Equal(20, Chainloader.PluginInfos.Count);
        var order = Chainloader.Plugins.Select(p => p.Info.Metadata.GUID).ToList();
        Assert.True(order.IndexOf("local.daltelix.panelui") < order.IndexOf("local.daltelix.skilldrainclock"));
        Assert.True(order.IndexOf("local.daltelix.skilldrainclock") < order.IndexOf("local.daltelix.xpdrops"));
        Assert.True(order.IndexOf("randyknapp.mods.epicloot") < order.IndexOf("local.daltelix.lootfeed"));
        StandInGame.MainMenu();
        Engine.RunFrames(10);
        Assert.Contains("Start Multiplayer Game", Host.Seen());
        Host.World();
        Assert.Contains("25 / 25", Host.Seen());
        Assert.Empty(LogCounter.Errors);
    }

    [Fact]
    public void PartWithMissingHardDependencyIsSkippedWithAnError()
    {
        // Only the assemblies holding SagaPanelUI and PelteDex load, so the clock dock is missing
        // Azumatt.AzuClock.
        Host.Start(null, new[] { typeof(SagaPanelUI).Assembly, typeof(PelteDex).Assembly });
        Assert.True(Chainloader.PluginInfos.ContainsKey("local.daltelix.panelui"));
        Assert.False(Chainloader.PluginInfos.ContainsKey("local.daltelix.clockdock"));
        Assert.Contains(LogCounter.Errors, e => e.Contains("Azumatt.AzuClock"));
    }
}
