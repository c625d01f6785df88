// The start: loads the plugin as BepInEx does, then the player fills each station with plain use,
// reads its hover text and takes the last item back with alt-use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Plugin = StationItemReturn.StationItemReturn;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // Disposing the world at the end destroys every object it made and any dropped items,
            // and clears the local player.
            using var world = new World();
            BepInPlugin info = typeof(Plugin).GetCustomAttribute<BepInPlugin>();
            // This counts only methods whose Harmony patch owners include the plugin's GUID, so
            // patches made under any other Harmony ID are left out.
            int patched = Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(info.GUID));
            Console.WriteLine($"Loaded {info.Name} {info.Version} ({info.GUID}): {patched} methods patched, Game.isModded = {Game.isModded}");
            // World.Set finds the entry by section and key and casts it to ConfigEntry<bool>, so
            // it throws if the plugin bound no such key or bound it with another type.
            world.Set("General", "Enable logging", true);

            Console.WriteLine("\n== Cooking station over a fire ==");
            CookingStation station = world.CookingStation();
            world.Give(world.RawMeat, 2);
            // OnInteract calls RaiseSkill with 0.4 for each item put in, so reading the skill
            // before, after filling and after the take-back shows what each step did to
            // m_skillLevels.
            float skillBefore = CookingSkill(world);
            station.Interact(world.Player, false, false);
            station.Interact(world.Player, false, false);
            float skillFilled = CookingSkill(world);
            Console.WriteLine($"Put in 2 raw meat: slots {Slots(station)}; cooking skill {skillBefore:0.0} -> {skillFilled:0.0}");
            TakeBack(world, station.GetHoverText, station.Interact);
            Console.WriteLine($"Slots left: {Slots(station)}; cooking skill {skillFilled:0.0} -> {CookingSkill(world):0.0}");

            Console.WriteLine("\n== Oven with food and fuel switches ==");
            // With switches, the station's own Interact always returns false, so food and fuel go
            // in through m_addFoodSwitch and m_addFuelSwitch.
            CookingStation oven = world.CookingStation(2, true);
            world.Give(world.RawMeat, 1);
            world.Give(world.Wood, 2);
            oven.m_addFoodSwitch.Interact(world.Player, false, false);
            oven.m_addFuelSwitch.Interact(world.Player, false, false);
            // Each fuel switch use takes one wood and adds one unit, so two uses leave fuel at 2
            // of the default maximum of 10.
            oven.m_addFuelSwitch.Interact(world.Player, false, false);
            Console.WriteLine($"Put in 1 raw meat and 2 wood: slots {Slots(oven)}, fuel {oven.GetFuel()}");
            TakeBack(world, oven.m_addFoodSwitch.GetHoverText, oven.m_addFoodSwitch.Interact);
            // This is switched on only now, so the food take-back above ran under whatever value
            // the plugin bound for this key.
            world.Set("Cooking stations", "Return fuel", true);
            TakeBack(world, oven.m_addFuelSwitch.GetHoverText, oven.m_addFuelSwitch.Interact);
            Console.WriteLine($"Slots left: {Slots(oven)}; fuel left: {oven.GetFuel()}");

            Console.WriteLine("\n== Campfire ==");
            world.Set("Fireplaces", "Return fuel", true);
            Fireplace fire = world.Fireplace();
            world.Give(world.Wood, 2);
            fire.Interact(world.Player, false, false);
            fire.Interact(world.Player, false, false);
            TakeBack(world, fire.GetHoverText, fire.Interact);
            // Fireplace offers no fuel getter, so the amount is read straight from its ZDO.
            Console.WriteLine($"Fuel left: {fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel)}");

            Console.WriteLine("\n== Smelter ==");
            Smelter smelter = world.Smelter();
            world.Give(world.CopperOre, 2);
            world.Give(world.Wood, 1);
            smelter.m_addOreSwitch.Interact(world.Player, false, false);
            smelter.m_addOreSwitch.Interact(world.Player, false, false);
            smelter.m_addWoodSwitch.Interact(world.Player, false, false);
            TakeBack(world, smelter.m_addOreSwitch.GetHoverText, smelter.m_addOreSwitch.Interact);
            TakeBack(world, smelter.m_addWoodSwitch.GetHoverText, smelter.m_addWoodSwitch.Interact);
            Console.WriteLine($"Ore queued: {smelter.GetQueueSize()}; fuel left: {smelter.GetFuel()}");

            Console.WriteLine("\n== Fermenter ==");
            Fermenter fermenter = world.Fermenter();
            world.Give(world.MeadBase, 1);
            fermenter.Interact(world.Player, false, false);
            TakeBack(world, fermenter.GetHoverText, fermenter.Interact);
            Console.WriteLine($"Fermenter now: {fermenter.GetStatus()}");

            Console.WriteLine("\n== Ballista ==");
            world.Set("Turrets", "Return ammunition", true);
            Turret turret = world.Turret();
            world.Give(world.Bolt, 2);
            // The first bolt sets the turret's ammo type, and the second is accepted only because
            // it is the same bone bolt.
            turret.Interact(world.Player, false, false);
            turret.Interact(world.Player, false, false);
            TakeBack(world, turret.GetHoverText, turret.Interact);
            Console.WriteLine($"Ammo left: {turret.GetAmmo()} {turret.GetAmmoType()}");
        }

        /// <summary>
        /// GetValueOrDefault gives 0 for a player with no cooking entry yet.
        /// </summary>
        private static float CookingSkill(World world) => world.Player.m_skillLevels.GetValueOrDefault(Skills.SkillType.Cooking);

        private static string Slots(CookingStation station) => string.Join(", ", Enumerable.Range(0, station.m_slots.Length).Select(slot =>
        {
            // Each slot's name is read from the station's ZDO, and a slot with no item name prints
            // as empty, so two free slots read "empty, empty".
            station.GetSlot(slot, out string itemName, out _, out _, out _);
            return itemName == "" ? "empty" : itemName;
        }));

        /// <summary>
        /// Shows the hover text, presses alt-use and picks the returned items up again, so each
        /// scene shows only its own.
        /// </summary>
        private static void TakeBack(World world, Func<string> hoverText, Func<Humanoid, bool, bool, bool> interact)
        {
            Console.WriteLine("Hover:\n    " + hoverText().Replace("\n", "\n    "));
            // hold is false and alt is true, meaning a single alt-use press; the stations' own
            // Interact methods and Switch.Interact take no notice of alt, so any return comes from
            // the plugin's patches.
            interact(world.Player, false, true);
            foreach (ItemDrop drop in world.Dropped())
            {
                // The name is localized through the table World filled, and the position and
                // velocity show where the return landed and how hard it was thrown.
                Console.WriteLine($"Alt-use returned {Localization.instance.Localize(drop.m_itemData.m_shared.m_name)} at {drop.transform.position}, thrown at {drop.GetComponent<Rigidbody>().linearVelocity}");
                UnityEngine.Object.Destroy(drop.gameObject);
            }
        }
    }
}
