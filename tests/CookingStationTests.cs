/*
 * Tests for the cooking-station side of the item-return plugin, driving a CookingStation and its
 * oven switches through the same Interact calls a player makes, each inside its own disposable
 * World. Press.AltUse is the shared step: it fires one alt-use press, collects whatever the world
 * reports as dropped, requires at most one item, destroys it, and hands back that item's prefab.
 * Press.Hints counts return hints in hover text, and Press.Hint builds the exact line expected.
 * Settings are switched with world.Set by section and key, and the tests that touch process-wide
 * state put it back in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Plugin = StationItemReturn.StationItemReturn;

/// <summary>
/// The player's presses, as the game's input makes them.
/// </summary>
internal static class Press
{
    /// <summary>
    /// Presses alt-use and picks up what came back: the prefab of the one returned item, or null.
    /// </summary>
    internal static GameObject AltUse(World world, Func<Humanoid, bool, bool, bool> interact)
    {
        // The second argument is false and the third true, which the tests below treat as a fresh
        // alt-use press rather than a hold.
        interact(world.Player, false, true);
        ItemDrop[] returned = world.Dropped().ToArray();
        // A single press must never hand back more than one item; two drops fail the calling test
        // here.
        Assert.True(returned.Length <= 1);
        foreach (ItemDrop drop in returned)
            UnityEngine.Object.Destroy(drop.gameObject);
        // FirstOrDefault gives null when nothing came back, and the null-conditional carries that
        // through as the result.
        return returned.FirstOrDefault()?.m_itemData.m_dropPrefab;
    }

    /// <summary>
    /// The exact hint line: the key label in bold yellow, then the item's display name in light
    /// blue. Tests compare it against one whole line of hover text.
    /// </summary>
    internal static string Hint(string item) => "[<color=yellow><b>Shift + E</b></color>] Remove (<color=#add8e6ff>" + item + "</color>)";

    /// <summary>
    /// Counts lines mentioning the key label, so 0 means the hint is hidden and 1 means it appears
    /// exactly once.
    /// </summary>
    internal static int Hints(string text) => text.Split('\n').Count(line => line.Contains("Shift + E"));
}

public class CookingStationTests
{
    /// <summary>
    /// Every plain use must report success, and the tests rely on the items filling the slots from
    /// index 0 upward.
    /// </summary>
    private static CookingStation Filled(World world, int items, int slots = 2)
    {
        CookingStation station = world.CookingStation(slots);
        world.Give(world.RawMeat, items);
        for (int item = 0; item < items; item++)
            Assert.True(station.Interact(world.Player, false, false));
        return station;
    }

    /// <summary>
    /// Only the item name is kept; an empty slot reads as "".
    /// </summary>
    private static string Slot(CookingStation station, int slot)
    {
        station.GetSlot(slot, out string itemName, out _, out _, out _);
        return itemName;
    }

    /// <summary>
    /// Reads the raw Cooking level straight from the player's skill table.
    /// </summary>
    private static float CookingSkill(World world) => world.Player.m_skillLevels[Skills.SkillType.Cooking];

    [Fact]
    public void AltUse_ThrowsTheHighestRawItemTowardTheUser_AndEmptiesItsSlot()
    {
        using var world = new World();
        CookingStation station = Filled(world, 2);

        // The press reports false even though an item does come back, as the asserts below show.
        Assert.False(station.Interact(world.Player, false, true));

        ItemDrop drop = Assert.Single(world.Dropped());
        Assert.Same(world.RawMeat, drop.m_itemData.m_dropPrefab);
        // The drop starts on the low-z side of the top slot and moves toward negative z, which is
        // the user's side in this world.
        Assert.True(drop.transform.position.z < station.m_slots[1].position.z && drop.GetComponent<Rigidbody>().linearVelocity.z < 0f);
        // Only the highest filled slot (1) is emptied and its visual hidden; slot 0 keeps its
        // meat.
        Assert.Equal(new[] { "RawMeat", "" }, new[] { Slot(station, 0), Slot(station, 1) });
        Assert.False(station.m_slots[1].gameObject.activeSelf);
    }

    [Fact]
    public void AltUse_SkipsCookedAndBurntSlots_AndItemsPastTheProgressLimit()
    {
        using var world = new World();
        CookingStation station = Filled(world, 4, 4);
        // Slot 3 is cooked and slot 2 burnt, so both are skipped whatever their progress.
        station.SetSlot(3, "CookedMeat", 20f, CookingStation.Status.Done, false, 0L);
        station.SetSlot(2, "RawMeat", 20f, CookingStation.Status.Burnt, false, 0L);
        world.Set("Cooking stations", "Maximum return progress", 0.5f);
        // With the limit at 0.5, slot 1's progress of 12 counts as too far along, so slot 0 is the
        // only eligible slot.
        station.SetSlot(1, "RawMeat", 12f, CookingStation.Status.NotDone, false, 0L);

        Assert.Same(world.RawMeat, Press.AltUse(world, station.Interact));
        Assert.Equal(new[] { "", "RawMeat", "RawMeat", "CookedMeat" }, Enumerable.Range(0, 4).Select(slot => Slot(station, slot)));
        // Nothing eligible remains, so a second press returns nothing.
        Assert.Null(Press.AltUse(world, station.Interact));
    }

    [Fact]
    public void AltUse_WithSpawnPoint_DropsThereWithFullDurability()
    {
        using var world = new World();
        CookingStation station = Filled(world, 1);
        station.m_spawnPoint = station.m_slots[0];
        station.m_spawnFullDurability = true;
        // The prefab's durability is lowered to 10 so that the 100 asserted below shows the drop
        // was given full durability.
        world.RawMeat.GetComponent<ItemDrop>().m_itemData.m_durability = 10f;

        station.Interact(world.Player, false, true);

        ItemDrop drop = Assert.Single(world.Dropped());
        // Compares the formatted vectors rather than exact floats.
        Assert.Equal(station.m_slots[0].position.ToString(), drop.transform.position.ToString());
        Assert.Equal(100f, drop.m_itemData.m_durability);
    }

    [Fact]
    public void NothingReturnsOrShows_InADenyingWard_WithReturnsOff_OrWhenDisabled()
    {
        using var world = new World();
        CookingStation station = Filled(world, 1);
        PrivateArea ward = world.Ward();
        // Checks both halves of every refusal: no hint on hover and no item on a press.
        void AssertNothing()
        {
            Assert.Equal(0, Press.Hints(station.GetHoverText()));
            Assert.Null(Press.AltUse(world, station.Interact));
        }

        // The player is not yet permitted in the ward.
        AssertNothing();
        ward.m_permitted.Add(world.Player);
        world.Set("Cooking stations", "Return uncooked items", false);
        AssertNothing();
        world.Set("Cooking stations", "Return uncooked items", true);
        world.Set("General", "Enabled", false);
        AssertNothing();
        world.Set("General", "Enabled", true);
        // With every gate open again the same meat comes back, so the refusals above left the slot
        // untouched.
        Assert.Same(world.RawMeat, Press.AltUse(world, station.Interact));
    }

    [Fact]
    public void ReturningACreditedItem_TakesTheCookingSkillBack()
    {
        using var world = new World();
        CookingStation station = Filled(world, 1);
        // Placing one raw meat credited 0.4 Cooking, and returning it takes exactly that back to
        // 0.
        Assert.Equal(0.4f, CookingSkill(world), 3);

        Assert.Same(world.RawMeat, Press.AltUse(world, station.Interact));
        Assert.Equal(0f, CookingSkill(world), 3);
    }

    [Fact]
    public void ReturningAnUncreditedItem_LeavesTheSkillAlone()
    {
        using var world = new World();
        CookingStation station = world.CookingStation();
        // The skill starts at 1 so that any deduction would show.
        world.Player.RaiseSkill(Skills.SkillType.Cooking, 1f);
        // Added through the RPC alone, as another peer's add arrives, so no OnInteract credits it.
        station.m_nview.InvokeRPC("RPC_AddItem", "RawMeat");

        Assert.Same(world.RawMeat, Press.AltUse(world, station.Interact));
        // No credit was recorded for this add, so nothing is taken back.
        Assert.Equal(1f, CookingSkill(world), 3);
    }

    [Fact]
    public void FoodSwitch_ReturnsTheItem_WithItsHint()
    {
        using var world = new World();
        CookingStation oven = world.CookingStation(2, true);
        world.Give(world.RawMeat, 1);
        oven.m_addFoodSwitch.Interact(world.Player, false, false);

        // The station's own hover shows no hint; it appears on the food switch instead, as its
        // third line.
        Assert.Equal(0, Press.Hints(oven.GetHoverText()));
        Assert.Equal(Press.Hint("Raw meat"), oven.m_addFoodSwitch.GetHoverText().Split('\n')[2]);
        Assert.Same(world.RawMeat, Press.AltUse(world, oven.m_addFoodSwitch.Interact));
        Assert.Equal("", Slot(oven, 0));
    }

    [Fact]
    public void FuelSwitch_ReturnsOneFuelWhenOn_NeverGoingBelowZero()
    {
        using var world = new World();
        CookingStation oven = world.CookingStation(2, true);
        world.Give(world.Wood, 2);
        oven.m_addFuelSwitch.Interact(world.Player, false, false);
        oven.m_addFuelSwitch.Interact(world.Player, false, false);
        Assert.Null(Press.AltUse(world, oven.m_addFuelSwitch.Interact));

        world.Set("Cooking stations", "Return fuel", true);
        Assert.Same(world.Wood, Press.AltUse(world, oven.m_addFuelSwitch.Interact));
        // Two wood were added, and one return leaves 1.
        Assert.Equal(1f, oven.GetFuel());
        // With only 0.4 fuel left a press still returns a whole wood, and fuel stops at 0 instead
        // of going to -0.6.
        oven.SetFuel(0.4f);
        Assert.Same(world.Wood, Press.AltUse(world, oven.m_addFuelSwitch.Interact));
        Assert.Equal(0f, oven.GetFuel());
        // At zero fuel nothing more comes back.
        Assert.Null(Press.AltUse(world, oven.m_addFuelSwitch.Interact));
    }

    [Fact]
    public void Hint_StandsOnceRightAfterTheUseLine_EvenAfterAnotherModsPatch()
    {
        using var world = new World();
        CookingStation station = Filled(world, 1);
        // The hint sits directly after the use line.
        Assert.Equal(new[] { "Cooking station", "[<color=yellow><b>E</b></color>] Cook", Press.Hint("Raw meat") }, station.GetHoverText().Split('\n'));

        var other = new Harmony("other.ui");
        // The other mod's prefix replaces the whole hover text, yet the plugin's hint still lands
        // once, right after the use line, ahead of the extra line.
        other.Patch(AccessTools.Method(typeof(CookingStation), nameof(CookingStation.GetHoverText)), new HarmonyMethod(typeof(CookingStationTests), nameof(OtherHoverText)));
        try
        {
            Assert.Equal(new[] { "Cooking station", "[<color=yellow><b>E</b></color>] Cook", Press.Hint("Raw meat"), "More" }, station.GetHoverText().Split('\n'));
        }
        finally
        {
            // Harmony patches are process-wide, so the foreign patch is removed even if the assert
            // fails.
            other.UnpatchSelf();
        }
    }

    /// <summary>
    /// Another mod that writes its own, already localized, hover text.
    /// </summary>
    private static bool OtherHoverText(ref string __result)
    {
        __result = Localization.instance.Localize("$piece_cookingstation\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cstand_cook\nMore");
        // Returning false makes Harmony skip the game's own method, so __result holds only this
        // text.
        return false;
    }

    [Fact]
    public void HoldAfterAReturn_IsSwallowed_UntilAFreshPress()
    {
        using var world = new World();
        CookingStation station = Filled(world, 2);
        // One spare meat stays in the inventory so that a later plain use has something to place.
        world.Give(world.RawMeat, 1);
        Assert.Same(world.RawMeat, Press.AltUse(world, station.Interact));

        // A held alt-use right after a return neither succeeds nor refills slot 1.
        Assert.False(station.Interact(world.Player, true, true));
        Assert.Equal("", Slot(station, 1));
        // A fresh plain press places the spare meat into the slot just emptied.
        Assert.True(station.Interact(world.Player, false, false));
        Assert.Equal("RawMeat", Slot(station, 1));
    }

    [Fact]
    public void AConnectedClient_WaitsForItsFirstSync_WhileOfflinePlayActsAtOnce()
    {
        // In this world returns wait for the first config sync, as the asserts below show.
        using var world = new World(false);
        CookingStation station = Filled(world, 3, 3);
        try
        {
            // Before the first sync the hint is hidden and presses do nothing.
            Assert.Equal(0, Press.Hints(station.GetHoverText()));
            Assert.Null(Press.AltUse(world, station.Interact));
            Plugin.ConfigSync.InitialSyncDone = true;
            Assert.Same(world.RawMeat, Press.AltUse(world, station.Interact));

            Plugin.ConfigSync.InitialSyncDone = false;
            // Without a ZNet instance play counts as offline, so the return works even though the
            // sync flag is false.
            UnityEngine.Object.Destroy(ZNet.instance);
            Assert.Same(world.RawMeat, Press.AltUse(world, station.Interact));
        }
        finally
        {
            // The sync flag is static, so it is reset for the tests that follow.
            Plugin.ConfigSync.InitialSyncDone = false;
        }
    }

    [Fact]
    public void InfoLines_AppearOnlyWithLoggingOn()
    {
        using var world = new World();
        CookingStation station = Filled(world, 2);
        // Console output is captured to see whether the plugin logs; the real writer is restored
        // in finally.
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Press.AltUse(world, station.Interact);
            Assert.Equal("", output.ToString());
            world.Set("General", "Enable logging", true);
            // The first press took slot 1, so this one returns slot 0, which the logged line
            // names.
            Press.AltUse(world, station.Interact);
            Assert.Contains("Returned cooking station item 'RawMeat' from slot 0.", output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }
}
