/*
 * Checks loading and unloading of the item-return plugin. Loading must bind exactly the listed
 * settings with their defaults, register each with config sync in the right mode, patch exactly
 * the listed game methods under the plugin id and mark the game as modded. Unloading must strip
 * only the plugin's own patches and leave another mod's patch on a shared method in place.
 */
using System.Linq;
using BepInEx.Configuration;
using ConditionalConfigSync;
using Example;
using HarmonyLib;
using Xunit;
using Plugin = StationItemReturn.StationItemReturn;

// Harmony's patches and the plugin's settings belong to the whole process, so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LoadTests
{
    /// <summary>
    /// Lists every method in the process whose Harmony patch owners include the plugin id, as
    /// "Type.Method", sorted so the comparison does not depend on patch order.
    /// </summary>
    private static string[] OwnPatches() => Harmony.GetAllPatchedMethods()
        .Where(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.PluginId))
        .Select(method => method.DeclaringType.Name + "." + method.Name).OrderBy(name => name).ToArray();

    [Fact]
    public void Load_BindsEverySettingWithItsDefault_RegistersItsSync_PatchesAndMarksTheGameModded()
    {
        using var world = new World();
        var expected = new (string Section, string Key, object Default)[]
        {
            ("General", "Enabled", true), ("General", "Enable logging", false), ("General", "Lock Configuration", true),
            ("Cooking stations", "Return uncooked items", true), ("Cooking stations", "Maximum return progress", 0f),
            ("Cooking stations", "Return fuel", false), ("Fireplaces", "Return fuel", false), ("Fireplaces", "Excluded prefabs", ""),
            ("Smelters", "Return input items", true), ("Smelters", "Return fuel", true), ("Smelters", "Fuel return excluded prefabs", ""),
            ("Fermenters", "Return ingredient", true), ("Fermenters", "Maximum return progress", 0f), ("Turrets", "Return ammunition", false)
        };
        // Matching the count rules out extra settings beyond the expected ones.
        Assert.Equal(expected.Length, world.Plugin.Config.Count);
        foreach ((string section, string key, object value) in expected)
        {
            ConfigEntryBase entry = world.Plugin.Config[section, key];
            Assert.Equal(value, entry.BoxedValue);
            // The lock setting is registered as the locking entry rather than as a synced entry;
            // logging syncs in client mode and everything else in server mode.
            if (key == "Lock Configuration")
                Assert.Same(entry, Plugin.ConfigSync.LockingConfigEntry);
            else
                Assert.Equal(key == "Enable logging" ? ConfigSyncMode.Client : ConfigSyncMode.Server, Plugin.ConfigSync.ConfigEntries[entry]);
        }

        Assert.Equal(new[]
        {
            "CookingStation.Awake", "CookingStation.GetHoverText", "CookingStation.Interact", "CookingStation.OnInteract", "CookingStation.RPC_AddItem",
            "CookingStation.SetSlot", "Fermenter.Awake", "Fermenter.GetHoverText", "Fermenter.Interact", "Fireplace.Awake", "Fireplace.GetHoverText",
            "Fireplace.Interact", "Smelter.Awake", "Smelter.OnHoverAddOre", "Switch.GetHoverText", "Switch.Interact", "Turret.Awake",
            "Turret.GetHoverText", "Turret.Interact", "ZoneSystem.Start"
        }, OwnPatches());
        Assert.True(Game.isModded);
    }

    [Fact]
    public void Unload_RemovesItsOwnPatchesAndNoOthers()
    {
        using var world = new World();
        var other = new Harmony("other.mod");
        // Fireplace.GetHoverText is also among the plugin's patched methods, so both mods share
        // it.
        var hover = AccessTools.Method(typeof(Fireplace), nameof(Fireplace.GetHoverText));
        other.Patch(hover, postfix: new HarmonyMethod(typeof(LoadTests), nameof(OtherPostfix)));
        try
        {
            // Destroying the plugin component is what unloads it here.
            UnityEngine.Object.Destroy(world.Plugin);
            Assert.Empty(OwnPatches());
            // Only the other mod remains as an owner on the shared method.
            Assert.Equal(new[] { "other.mod" }, Harmony.GetPatchInfo(hover).Owners);
        }
        finally
        {
            other.UnpatchSelf();
        }
    }

    /// <summary>
    /// Empty on purpose; only the patch's presence matters.
    /// </summary>
    private static void OtherPostfix()
    {
    }
}
