/*
 * Tests the return feature on fireplaces, smelters, fermenters and turrets, each driven through
 * player Interact calls inside a fresh World and checked with Press.AltUse and Press.Hint. Each
 * test shows the setting that gates the return, the cases the station refuses (exclusion lists,
 * infinite fuel, progress limits, ready contents) and the state left in the station's ZDO after a
 * return, such as fuel, queue entries, timers and flags.
 */
using System;
using Example;
using Xunit;

public class StationTests
{
    [Fact]
    public void Fireplace_ReturnsOneFuelWhenOn()
    {
        using var world = new World();
        Fireplace fire = world.Fireplace();
        world.Give(world.Wood, 2);
        fire.Interact(world.Player, false, false);
        fire.Interact(world.Player, false, false);
        // Fuel returns are off by default, so nothing comes back.
        Assert.Null(Press.AltUse(world, fire.Interact));

        world.Set("Fireplaces", "Return fuel", true);
        Assert.Equal(Press.Hint("Wood"), fire.GetHoverText().Split('\n')[2]);
        Assert.Same(world.Wood, Press.AltUse(world, fire.Interact));
        // Two wood were added, and one return leaves 1 in the ZDO.
        Assert.Equal(1f, fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel));
    }

    [Fact]
    public void Fireplace_InfiniteNonRefillableOrExcluded_GivesNothing()
    {
        using var world = new World();
        world.Set("Fireplaces", "Return fuel", true);
        Fireplace fire = world.Fireplace();
        // Fuel is written straight to the ZDO so that there is something to return.
        fire.m_nview.GetZDO().Set(ZDOVars.s_fuel, 3f);

        fire.m_infiniteFuel = true;
        Assert.Null(Press.AltUse(world, fire.Interact));
        fire.m_infiniteFuel = false;
        fire.m_canRefill = false;
        Assert.Null(Press.AltUse(world, fire.Interact));
        fire.m_canRefill = true;
        // The list mixes commas, semicolons, a line break, spaces and an empty entry, and one of
        // its entries matches this fireplace, while "hearth" alone does not.
        world.Set("Fireplaces", "Excluded prefabs", "hearth, ;\r\n FIRE_PIT ;x");
        Assert.Equal(0, Press.Hints(fire.GetHoverText()));
        Assert.Null(Press.AltUse(world, fire.Interact));
        world.Set("Fireplaces", "Excluded prefabs", "hearth");
        Assert.Same(world.Wood, Press.AltUse(world, fire.Interact));
    }

    [Fact]
    public void SmelterOreSwitch_ReturnsTheNewestItem_AndResetsTheBakeTimerOnceEmpty()
    {
        using var world = new World();
        Smelter smelter = world.Smelter();
        ZDO zdo = smelter.m_nview.GetZDO();
        world.Give(world.CopperOre, 2);
        smelter.m_addOreSwitch.Interact(world.Player, false, false);
        smelter.m_addOreSwitch.Interact(world.Player, false, false);
        smelter.SetBakeTimer(5f);
        // The bake timer and the cheated flag are set to show that they survive while ore remains
        // and are cleared once the queue is empty.
        zdo.Set(ZDOVars.s_cheatedQueued, true);

        Assert.Equal(1, Press.Hints(smelter.m_addOreSwitch.GetHoverText()));
        Assert.Same(world.CopperOre, Press.AltUse(world, smelter.m_addOreSwitch.Interact));
        // The newest ore (item1) is removed, while item0, the timer of 5 and the flag are kept.
        Assert.Equal((1, "CopperOre", "", 5f, true), (smelter.GetQueueSize(), zdo.GetString("item0"), zdo.GetString("item1"), zdo.GetFloat(ZDOVars.s_bakeTimer), zdo.GetBool(ZDOVars.s_cheatedQueued)));
        Assert.Same(world.CopperOre, Press.AltUse(world, smelter.m_addOreSwitch.Interact));
        // With the last ore gone the queue is empty, the timer is back to 0 and the flag is
        // cleared.
        Assert.Equal((0, "", 0f, false), (smelter.GetQueueSize(), zdo.GetString("item0"), zdo.GetFloat(ZDOVars.s_bakeTimer), zdo.GetBool(ZDOVars.s_cheatedQueued)));
        Assert.Null(Press.AltUse(world, smelter.m_addOreSwitch.Interact));
    }

    [Fact]
    public void SmelterWoodSwitch_ReturnsOneFuel_UnlessExcluded()
    {
        using var world = new World();
        Smelter smelter = world.Smelter();
        world.Give(world.Wood, 2);
        smelter.m_addWoodSwitch.Interact(world.Player, false, false);
        smelter.m_addWoodSwitch.Interact(world.Player, false, false);

        // This entry matches the smelter itself, so no fuel comes back.
        world.Set("Smelters", "Fuel return excluded prefabs", "Smelter");
        Assert.Null(Press.AltUse(world, smelter.m_addWoodSwitch.Interact));
        world.Set("Smelters", "Fuel return excluded prefabs", "");
        Assert.Equal(Press.Hint("Wood"), smelter.m_addWoodSwitch.GetHoverText().Split('\n')[2]);
        Assert.Same(world.Wood, Press.AltUse(world, smelter.m_addWoodSwitch.Interact));
        // Two wood were added, and one return leaves 1.
        Assert.Equal(1f, smelter.GetFuel());
    }

    [Fact]
    public void Fermenter_ReturnsTheIngredientWhileFermenting_AndEmpties()
    {
        using var world = new World();
        Fermenter fermenter = world.Fermenter();
        world.Give(world.MeadBase, 1);
        fermenter.Interact(world.Player, false, false);
        // The cheated flag is set so that its reset can be checked.
        fermenter.m_nview.GetZDO().Set(ZDOVars.s_cheatedQueued, true);

        Assert.Equal(new[] { "Fermenter ( Fermenting )", Press.Hint("Mead base") }, fermenter.GetHoverText().Split('\n'));
        Assert.Same(world.MeadBase, Press.AltUse(world, fermenter.Interact));
        ZDO zdo = fermenter.m_nview.GetZDO();
        // The return clears the content, the start time and the flag, and hides the fermenting
        // visual.
        Assert.Equal((0, 0L, false), (zdo.GetInt(ZDOVars.s_content), zdo.GetLong(ZDOVars.s_startTime), zdo.GetBool(ZDOVars.s_cheatedQueued)));
        Assert.False(fermenter.m_fermentingObject.activeSelf);
    }

    [Fact]
    public void Fermenter_EmptyReadyOrPastTheProgressLimit_GivesNothing()
    {
        using var world = new World();
        Fermenter fermenter = world.Fermenter();
        // Moves the recorded start time the given number of seconds into the past in UTC ticks.
        void StartedAgo(double seconds) => fermenter.m_nview.GetZDO().Set(ZDOVars.s_startTime, DateTime.UtcNow.AddSeconds(-seconds).Ticks);
        // An empty fermenter gives nothing.
        Assert.Null(Press.AltUse(world, fermenter.Interact));
        world.Give(world.MeadBase, 1);
        fermenter.Interact(world.Player, false, false);

        world.Set("Fermenters", "Maximum return progress", 0.25f);
        // At a limit of 0.25, 900 seconds of fermenting is already too far along.
        StartedAgo(900);
        Assert.Null(Press.AltUse(world, fermenter.Interact));
        world.Set("Fermenters", "Maximum return progress", 0f);
        // With the limit at 0, 2500 seconds counts as ready, and ready contents are not returned.
        StartedAgo(2500);
        Assert.Null(Press.AltUse(world, fermenter.Interact));
        // At 500 seconds with the limit at 0 the mead base comes back, so 0 does not block it.
        StartedAgo(500);
        Assert.Same(world.MeadBase, Press.AltUse(world, fermenter.Interact));
    }

    [Fact]
    public void Turret_ReturnsOneAmmoWhenOn_AndForgetsTheTypeAtZeroWithoutDefaultAmmo()
    {
        using var world = new World();
        Turret turret = world.Turret();
        world.Give(world.Bolt, 2);
        turret.Interact(world.Player, false, false);
        turret.Interact(world.Player, false, false);
        // Ammunition returns are off by default.
        Assert.Null(Press.AltUse(world, turret.Interact));

        world.Set("Turrets", "Return ammunition", true);
        Assert.Equal(Press.Hint("Bone bolt"), turret.GetHoverText().Split('\n')[2]);
        Assert.Same(world.Bolt, Press.AltUse(world, turret.Interact));
        // Two bolts were loaded, and one return leaves 1 while keeping the type.
        Assert.Equal((1, "BoltBone"), (turret.GetAmmo(), turret.GetAmmoType()));
        Assert.Same(world.Bolt, Press.AltUse(world, turret.Interact));
        // At zero ammo the stored type is cleared.
        Assert.Equal((0, ""), (turret.GetAmmo(), turret.m_nview.GetZDO().GetString(ZDOVars.s_ammoType)));
    }

    [Fact]
    public void Turret_KeepsItsTypeWithDefaultAmmo_AndGivesNothingUnlessSetToReturnAmmo()
    {
        using var world = new World();
        world.Set("Turrets", "Return ammunition", true);
        Turret turret = world.Turret(true);
        world.Give(world.IronBolt, 2);
        turret.Interact(world.Player, false, false);
        turret.Interact(world.Player, false, false);

        // With this flag off the turret refuses to give ammo back even though returns are enabled.
        turret.m_returnAmmoOnDestroy = false;
        Assert.Null(Press.AltUse(world, turret.Interact));
        turret.m_returnAmmoOnDestroy = true;
        Assert.Same(world.IronBolt, Press.AltUse(world, turret.Interact));
        Assert.Same(world.IronBolt, Press.AltUse(world, turret.Interact));
        // Unlike the turret above, this one keeps its ammo type at zero.
        Assert.Equal((0, "BoltIron"), (turret.GetAmmo(), turret.m_nview.GetZDO().GetString(ZDOVars.s_ammoType)));
    }
}
