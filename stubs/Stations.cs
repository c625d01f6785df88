// Stand-in for the game's crafting stations and their switches: each keeps its contents in its
// networked object, and its stock use puts one item in from the user's inventory. Cooking, burning,
// smelting and fermenting over time, and everything these show, are the game's and not here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user);

    public Callback m_onUse;
    public Func<string> m_onHover;
    public string m_name = "";
    public string m_hoverText = "";

    /// <summary>
    /// Holding the key repeats the use, as it does in the game.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) => m_onUse != null && m_onUse(this, character);

    public string GetHoverText() =>
        m_onHover != null ? m_onHover() : Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);
}

internal static class Fuel
{
    /// <summary>
    /// One fuel item from the user's inventory adds one unit, up to the maximum.
    /// </summary>
    internal static bool AddOne(ZDO zdo, Humanoid user, ItemDrop fuelItem, float maxFuel)
    {
        float fuel = zdo.GetFloat(ZDOVars.s_fuel);
        if (fuel + 1f > maxFuel || !user.GetInventory().TakeFirst([fuelItem]))
            return false;
        zdo.Set(ZDOVars.s_fuel, fuel + 1f);
        return true;
    }
}

public class CookingStation : MonoBehaviour
{
    public enum Status
    {
        NotDone,
        Done,
        Burnt
    }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public float m_cookTime = 10f;
    }

    public ZNetView m_nview;
    public string m_name = "";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public Transform m_spawnPoint;
    public float m_spawnForce = 5f;
    public bool m_spawnFullDurability;
    public EffectList m_pickEffector = new EffectList();
    public Skills.SkillType m_skill = Skills.SkillType.Cooking;
    public bool m_requireFire = true;
    public bool m_useFuel;
    public bool m_useFueldWhileEmpty;
    public GameObject m_haveFireObject;
    public GameObject m_haveFuelObject;
    public GameObject m_cookingObject;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
        if (m_addFoodSwitch)
            m_addFoodSwitch.m_onUse = (caller, user) => OnInteract(user);
        if (m_addFuelSwitch)
            m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
    }

    /// <summary>
    /// With switches, food and fuel go in through them, so the station itself shows only its name.
    /// </summary>
    public string GetHoverText() =>
        Localization.instance.Localize(m_addFoodSwitch ? m_name : m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cstand_cook");

    public bool Interact(Humanoid user, bool hold, bool alt) => !m_addFoodSwitch && OnInteract(user);

    /// <summary>
    /// A finished item comes out before a raw one goes in. Not inlined, because Harmony patches it
    /// while the station's own callers are compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(Humanoid user)
    {
        for (int slot = 0; slot < m_slots.Length; slot++)
        {
            GetSlot(slot, out string doneName, out _, out Status status, out _);
            if (status != Status.Done)
                continue;
            SetSlot(slot, "", 0f, Status.NotDone, false, 0L);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, "");
            user.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(doneName), 1);
            return true;
        }

        ItemDrop.ItemData item = FindCookableItem(user.GetInventory());
        if (item == null || GetFreeSlot() < 0)
            return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        user.RaiseSkill(m_skill, 0.4f);
        return true;
    }

    public void RPC_AddItem(long sender, string itemName)
    {
        int slot = GetFreeSlot();
        if (!m_nview.IsOwner() || slot < 0)
            return;
        SetSlot(slot, itemName, 0f, Status.NotDone, false, 0L);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, itemName);
    }

    public void RPC_SetSlotVisual(long sender, int slot, string itemName) => m_slots[slot].gameObject.SetActive(!string.IsNullOrEmpty(itemName));

    /// <summary>
    /// Not inlined, because Harmony patches it while the station's own callers are compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool cheated, long crafterID)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot + "_time", cookedTime);
        zdo.Set("slot" + slot + "_status", (int)status);
        zdo.Set("slot" + slot + "_cheated", cheated);
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot);
        cookedTime = zdo.GetFloat("slot" + slot + "_time");
        status = (Status)zdo.GetInt("slot" + slot + "_status");
        cheated = zdo.GetBool("slot" + slot + "_cheated");
    }

    public ItemConversion GetItemConversion(string itemName) => m_conversion.Find(conversion => conversion.m_from.name == itemName);

    public ItemDrop.ItemData FindCookableItem(Inventory inventory) =>
        m_conversion.Select(conversion => inventory.GetItem(conversion.m_from.m_itemData.m_shared.m_name)).FirstOrDefault(item => item != null);

    public int GetFreeSlot()
    {
        for (int slot = 0; slot < m_slots.Length; slot++)
        {
            if (!HasSlot(slot, _ => true))
                return slot;
        }
        return -1;
    }

    public bool HaveDoneItem() => AnySlot(status => status == Status.Done);
    public bool HaveUncookedItem() => AnySlot(status => status == Status.NotDone);
    public bool IsEverythingCooked() => !HaveUncookedItem();
    public bool IsEmpty() => !AnySlot(_ => true);

    private bool AnySlot(Func<Status, bool> test) => Enumerable.Range(0, m_slots.Length).Any(slot => HasSlot(slot, test));

    private bool HasSlot(int slot, Func<Status, bool> test)
    {
        GetSlot(slot, out string itemName, out _, out Status status, out _);
        return !string.IsNullOrEmpty(itemName) && test(status);
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);

    /// <summary>
    /// A station that needs fire stands on a fireplace, which must be burning.
    /// </summary>
    public bool IsFireLit() => GetComponentInParent<Fireplace>() is Fireplace fire && fire.IsBurning();

    public void UpdateVisual(bool fireLit)
    {
        for (int slot = 0; slot < m_slots.Length; slot++)
        {
            GetSlot(slot, out string itemName, out _, out _, out _);
            RPC_SetSlotVisual(ZNet.LocalPeerId, slot, itemName);
        }
        if (m_haveFireObject)
            m_haveFireObject.SetActive(fireLit);
    }

    private bool OnAddFuelSwitch(Switch caller, Humanoid user) => Fuel.AddOne(m_nview.GetZDO(), user, m_fuelItem, m_maxFuel);
}

public class Fireplace : MonoBehaviour
{
    public ZNetView m_nview;
    public string m_name = "";
    public float m_maxFuel = 10f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;

    private void Awake()
    {
        // A new fireplace here starts with no fuel, whereas the game gives a new one its
        // m_startFuel.
        m_nview = GetComponent<ZNetView>();
        UpdateState();
    }

    public bool IsBurning() => m_infiniteFuel || m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f;

    public void UpdateState()
    {
        if (m_enabledObject)
            m_enabledObject.SetActive(IsBurning());
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (m_infiniteFuel || !m_canRefill || !Fuel.AddOne(m_nview.GetZDO(), user, m_fuelItem, m_maxFuel))
            return false;
        UpdateState();
        return true;
    }

    public string GetHoverText() =>
        Localization.instance.Localize(m_infiniteFuel || !m_canRefill ? m_name :
            $"{m_name} ( $piece_fire_fuel {m_nview.GetZDO().GetFloat(ZDOVars.s_fuel):0}/{m_maxFuel:0} )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use {m_fuelItem.m_itemData.m_shared.m_name}");
}

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
    }

    public ZNetView m_nview;
    public string m_name = "";
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public float m_maxFuel = 20f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public GameObject m_enabledObject;
    public GameObject m_disabledObject;
    public GameObject m_haveFuelObject;
    public GameObject m_haveOreObject;
    public GameObject m_noOreObject;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Unlike the game, the wood switch gets no hover callback here, so it shows the m_name and
        // m_hoverText set on it rather than the smelter's fuel count.
        m_addOreSwitch.m_onUse = OnAddOre;
        m_addOreSwitch.m_onHover = OnHoverAddOre;
        m_addWoodSwitch.m_onUse = (caller, user) => Fuel.AddOne(m_nview.GetZDO(), user, m_fuelItem, m_maxFuel);
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
    public int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);
    public void SetBakeTimer(float time) => m_nview.GetZDO().Set(ZDOVars.s_bakeTimer, time);
    public bool IsActive() => GetFuel() > 0f && GetQueueSize() > 0;

    /// <summary>
    /// The smelter's animations are the renderer's, and there is none here.
    /// </summary>
    public void SetAnimation(bool active)
    {
    }

    /// <summary>
    /// The raw item joins the end of the queue, so the newest one has the highest index.
    /// </summary>
    private bool OnAddOre(Switch caller, Humanoid user)
    {
        int queued = GetQueueSize();
        ItemDrop ore = queued < m_maxOre ? user.GetInventory().TakeFirst(m_conversion.Select(conversion => conversion.m_from)) : null;
        if (!ore)
            return false;
        m_nview.GetZDO().Set("item" + queued, ore.name);
        m_nview.GetZDO().Set(ZDOVars.s_queued, queued + 1);
        return true;
    }

    public string OnHoverAddOre() =>
        Localization.instance.Localize($"{m_name} ({GetQueueSize()}/{m_maxOre})\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add");
}

public class Fermenter : MonoBehaviour
{
    public enum Status
    {
        Empty,
        Fermenting,
        Ready
    }

    public class ItemConversion
    {
        public ItemDrop m_from;
    }

    public ZNetView m_nview;
    public string m_name = "";
    public float m_fermentationDuration = 2400f;
    public Transform m_outputPoint;
    public GameObject m_fermentingObject;
    public GameObject m_readyObject;
    public GameObject m_topObject;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// The ingredient's prefab hash, or 0 when empty.
    /// </summary>
    public int GetContent() => m_nview.GetZDO().GetInt(ZDOVars.s_content);

    /// <summary>
    /// Seconds since the ingredient went in; the start time is kept in ticks.
    /// </summary>
    public double GetFermentationTime()
    {
        // This stub measures against the machine's UTC clock, whereas the game measures against
        // the network's game time, so there server time rather than wall time drives fermenting.
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime);
        return start == 0L ? -1.0 : TimeSpan.FromTicks(DateTime.UtcNow.Ticks - start).TotalSeconds;
    }

    public Status GetStatus() =>
        GetContent() == 0 ? Status.Empty : GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;

    public ItemConversion GetItemConversion(int content) => m_conversion.Find(conversion => ZDO.Hash(conversion.m_from.name) == content);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        ItemDrop ingredient = GetStatus() == Status.Empty ? user.GetInventory().TakeFirst(m_conversion.Select(conversion => conversion.m_from)) : null;
        if (!ingredient)
            return false;
        m_nview.GetZDO().Set(ZDOVars.s_content, ZDO.Hash(ingredient.name));
        m_nview.GetZDO().Set(ZDOVars.s_startTime, DateTime.UtcNow.Ticks);
        if (m_fermentingObject)
            m_fermentingObject.SetActive(true);
        return true;
    }

    /// <summary>
    /// Only an empty fermenter takes something, so only its text has a Use line.
    /// </summary>
    public string GetHoverText() => Localization.instance.Localize(GetStatus() switch
    {
        Status.Empty => m_name + " ( $piece_container_empty )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_add",
        Status.Fermenting => m_name + " ( $piece_fermenter_fermenting )",
        _ => m_name + " ( $piece_fermenter_ready )"
    });
}

public class Turret : MonoBehaviour
{
    public class AmmoType
    {
        public ItemDrop m_ammo;
        public GameObject m_visual;
    }

    public ZNetView m_nview;
    public string m_name = "";
    public bool m_returnAmmoOnDestroy;
    public int m_maxAmmo = 40;
    public ItemDrop m_defaultAmmo;
    public ItemDrop.ItemData m_lastAmmo;
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public int GetAmmo() => m_nview.GetZDO().GetInt(ZDOVars.s_ammo);

    /// <summary>
    /// A turret that has no type of its own yet takes its default ammo.
    /// </summary>
    public string GetAmmoType()
    {
        string ammoType = m_nview.GetZDO().GetString(ZDOVars.s_ammoType);
        return ammoType == "" && m_defaultAmmo ? m_defaultAmmo.name : ammoType;
    }

    /// <summary>
    /// Nothing fires here, so a turret never waits out a shot.
    /// </summary>
    public bool IsCoolingDown() => false;

    /// <summary>
    /// A loaded turret takes only more of the ammo it holds.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        int ammo = GetAmmo();
        IEnumerable<ItemDrop> accepted = m_allowedAmmo.Select(allowed => allowed.m_ammo).Where(allowed => ammo == 0 || allowed.name == GetAmmoType());
        ItemDrop loaded = ammo < m_maxAmmo ? character.GetInventory().TakeFirst(accepted) : null;
        if (!loaded)
            return false;
        m_nview.GetZDO().Set(ZDOVars.s_ammo, ammo + 1);
        m_nview.GetZDO().Set(ZDOVars.s_ammoType, loaded.name);
        return true;
    }

    public string GetHoverText() =>
        Localization.instance.Localize($"{m_name} ( {GetAmmo()} / {m_maxAmmo} )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_turret_addammo");
}
