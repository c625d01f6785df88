// The host's part, as BepInEx and the game do it: the loader puts the plugin on a game object, and
// the game starts a session, registers its item prefabs, and places the player and the stations.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Plugin = StationItemReturn.StationItemReturn;

namespace Example
{
    public sealed class World : IDisposable
    {
        /// <summary>
        /// These are the top-level objects Make creates, kept so Dispose can destroy them; objects
        /// made by Child go with their parents.
        /// </summary>
        private readonly List<GameObject> roots = new List<GameObject>();
        public readonly Plugin Plugin;
        public readonly Player Player;
        public readonly GameObject RawMeat, CookedMeat, Wood, CopperOre, MeadBase, Bolt, IronBolt;

        /// <summary>
        /// The plugin loads before the world, as BepInEx loads it before the game starts a session.
        /// A client world has not had its first config sync yet.
        /// </summary>
        public World(bool isServer = true)
        {
            // This is reset before the plugin is added, so a true value printed later was set once
            // the plugin was in place.
            Game.isModded = false;
            ZNet.m_isServer = isServer;
            // Each world gets a fresh table, and every entry below is key=value, so a pair without
            // '=' would make word[1] throw.
            Localization.instance = new Localization();
            const string words = "KEY_Use=E;KEY_AltPlace=Shift;hud_remove=Remove;item_meat_raw=Raw meat;item_wood=Wood;" +
                "item_copperore=Copper ore;item_meadbase=Mead base;item_bolt=Bone bolt;item_ironbolt=Iron bolt;" +
                "piece_cookingstation=Cooking station;piece_oven=Oven;piece_cstand_cook=Cook;piece_oven_additem=Add food;piece_oven_addfuel=Add wood;" +
                "piece_firepit=Campfire;piece_fire_fuel=Fuel;piece_use=Use;piece_smelter=Smelter;piece_smelter_add=Add ore;" +
                "piece_smelter_addfuel=Add wood;piece_fermenter=Fermenter;piece_fermenter_fermenting=Fermenting;" +
                "piece_container_empty=Empty;piece_fermenter_add=Add;piece_turret=Ballista;piece_turret_addammo=Add ammo";
            foreach (string[] word in words.Split(';').Select(pair => pair.Split('=')))
                Localization.instance.m_translations[word[0]] = word[1];

            // The session components are added after the plugin, so whatever the plugin does as it
            // is added runs before ZNet, ObjectDB and ZNetScene exist in this world.
            Plugin = Make("BepInEx_Manager").AddComponent<Plugin>();

            GameObject session = Make("_GameMain");
            // Item reads ObjectDB.instance and ZNetScene.instance, so these must be added before
            // any item prefab is made.
            session.AddComponent<ZNet>();
            session.AddComponent<ObjectDB>();
            session.AddComponent<ZNetScene>();
            session.AddComponent<ZoneSystem>();

            // The prefab names matter, because stations match conversions by m_from.name and the
            // cooking station looks finished items up in ObjectDB by name.
            RawMeat = Item("RawMeat", "$item_meat_raw");
            CookedMeat = Item("CookedMeat", "$item_meat_cooked");
            Wood = Item("Wood", "$item_wood");
            CopperOre = Item("CopperOre", "$item_copperore");
            MeadBase = Item("MeadBaseTasty", "$item_meadbase");
            Bolt = Item("BoltBone", "$item_bolt");
            IronBolt = Item("BoltIron", "$item_ironbolt");

            // The player is made last and set as the local player; Dispose clears m_localPlayer
            // again so a later world does not see this one's player.
            Player = Make("Player").AddComponent<Player>();
            Player.m_localPlayer = Player;
        }

        /// <summary>
        /// The value goes through the entry's setter, so it is clamped and SettingChanged fires
        /// only when the value really changes.
        /// </summary>
        public void Set<T>(string section, string key, T value) => ((ConfigEntry<T>)Plugin.Config[section, key]).Value = value;

        public void Give(GameObject prefab, int amount) => Player.GetInventory().AddItem(prefab, amount);

        public int Count(GameObject prefab) => Player.GetInventory().CountItems(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        /// <summary>
        /// Items placed in the world as copies of a prefab, oldest first.
        /// </summary>
        public List<ItemDrop> Dropped() => ItemDrop.s_instances.Where(drop => drop.m_itemData.m_dropPrefab != drop.gameObject).ToList();

        /// <summary>
        /// A cooking station over a burning fire, or with food and fuel switches, an oven that burns
        /// its own wood.
        /// </summary>
        public CookingStation CookingStation(int slots = 2, bool switches = false) => Place<CookingStation>("piece_cookingstation", station =>
        {
            station.m_name = switches ? "$piece_oven" : "$piece_cookingstation";
            // Slot transforms are children spread 0.5 apart along x at height 1, so slot 0 sits at
            // (0, 1, 2) and slot 1 at (0.5, 1, 2).
            station.m_slots = Enumerable.Range(0, slots).Select(slot => Child(station, "slot" + slot, new Vector3(0.5f * slot, 1f, 2f)).transform).ToArray();
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = RawMeat.GetComponent<ItemDrop>(), m_cookTime = 20f });
            station.m_fuelItem = Wood.GetComponent<ItemDrop>();
            // The two flags are always opposite, so each station is governed by either fire or
            // fuel, never both.
            station.m_requireFire = !switches;
            station.m_useFuel = switches;
            // A plain station stops here with both switches null, which is what lets
            // CookingStation.Interact take food directly.
            if (!switches)
                return;
            // The switches must be set before Place activates the piece, because the station's
            // Awake wires m_onUse only on the switches it finds at that point.
            station.m_addFoodSwitch = Child(station, "food switch", new Vector3(0f, 1f, 2f)).AddComponent<Switch>();
            // Each switch copies the station's name, so its default hover text starts with the
            // oven's name and then a Use line with its own m_hoverText.
            station.m_addFoodSwitch.m_name = station.m_name;
            station.m_addFoodSwitch.m_hoverText = "$piece_oven_additem";
            station.m_addFuelSwitch = Child(station, "fuel switch", new Vector3(1f, 0.5f, 2f)).AddComponent<Switch>();
            station.m_addFuelSwitch.m_name = station.m_name;
            station.m_addFuelSwitch.m_hoverText = "$piece_oven_addfuel";
        });

        public Fireplace Fireplace(string prefabName = "fire_pit") => Place<Fireplace>(prefabName, fire =>
        {
            fire.m_name = "$piece_firepit";
            fire.m_fuelItem = Wood.GetComponent<ItemDrop>();
            fire.m_enabledObject = Child(fire, "flames", new Vector3(0f, 0.5f, 2f));
        });

        public Smelter Smelter(string prefabName = "smelter") => Place<Smelter>(prefabName, smelter =>
        {
            smelter.m_name = "$piece_smelter";
            smelter.m_fuelItem = Wood.GetComponent<ItemDrop>();
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = CopperOre.GetComponent<ItemDrop>() });
            // The ore switch gets no name or hover text, because Smelter's Awake gives it its own
            // hover callback.
            smelter.m_addOreSwitch = Child(smelter, "ore switch", new Vector3(0f, 1f, 2f)).AddComponent<Switch>();
            smelter.m_addWoodSwitch = Child(smelter, "wood switch", new Vector3(1f, 0.5f, 2f)).AddComponent<Switch>();
            // This is copied after m_name is set above, so the wood switch shows the smelter's
            // name.
            smelter.m_addWoodSwitch.m_name = smelter.m_name;
            smelter.m_addWoodSwitch.m_hoverText = "$piece_smelter_addfuel";
        });

        public Fermenter Fermenter() => Place<Fermenter>("fermenter", fermenter =>
        {
            fermenter.m_name = "$piece_fermenter";
            fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = MeadBase.GetComponent<ItemDrop>() });
            fermenter.m_fermentingObject = Child(fermenter, "fermenting", new Vector3(0f, 1f, 2f));
        });

        public Turret Turret(bool defaultAmmo = false) => Place<Turret>("piece_turret", turret =>
        {
            turret.m_name = "$piece_turret";
            turret.m_returnAmmoOnDestroy = true;
            turret.m_defaultAmmo = defaultAmmo ? Bolt.GetComponent<ItemDrop>() : null;
            foreach (GameObject ammo in new[] { Bolt, IronBolt })
                turret.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = ammo.GetComponent<ItemDrop>(), m_visual = Child(turret, ammo.name, new Vector3(0f, 1f, 2f)) });
        });

        /// <summary>
        /// A ward around the stations that does not permit the player.
        /// </summary>
        public PrivateArea Ward() => Place<PrivateArea>("guard_stone", ward => { });

        public void Dispose()
        {
            // Drops go first, then the roots, and destroying a root also takes its children, such
            // as slots and switches.
            foreach (ItemDrop drop in Dropped())
                UnityEngine.Object.Destroy(drop.gameObject);
            foreach (GameObject root in roots)
                UnityEngine.Object.Destroy(root);
            Player.m_localPlayer = null;
        }

        private GameObject Make(string name)
        {
            var gameObject = new GameObject(name);
            roots.Add(gameObject);
            return gameObject;
        }

        private GameObject Item(string name, string sharedName)
        {
            GameObject prefab = Make(name);
            // Program reads a Rigidbody's velocity on each returned drop, so the prefab carries
            // one.
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = sharedName;
            // The prefab is registered in both ObjectDB and ZNetScene so that a lookup by prefab
            // name in either finds it.
            ObjectDB.instance.m_items.Add(prefab);
            ZNetScene.instance.m_prefabs.Add(prefab);
            return prefab;
        }

        /// <summary>
        /// Stations stand 2 units ahead of the player. Each is filled in while inactive, as a prefab
        /// is, and wakes when placed.
        /// </summary>
        private T Place<T>(string name, Action<T> setup) where T : Component, new()
        {
            GameObject piece = Make(name);
            // Unity runs Awake for components on an inactive object only when it is activated, so
            // the station's Awake sees everything setup filled in.
            piece.SetActive(false);
            piece.transform.position = new Vector3(0f, 0f, 2f);
            // ZNetView is added before the station, whose Awake gets it with GetComponent.
            piece.AddComponent<ZNetView>();
            piece.AddComponent<Piece>();
            T station = piece.AddComponent<T>();
            setup(station);
            piece.SetActive(true);
            return station;
        }

        private static GameObject Child(Component parent, string name, Vector3 position)
        {
            var child = new GameObject(name);
            // The parent is set first and then the world position, so the child lands at the given
            // point wherever the parent stands.
            child.transform.parent = parent.transform;
            child.transform.position = position;
            return child;
        }
    }
}
