/*
 * Lets a player take one item back out of a cooking station, fireplace, smelter, fermenter or
 * turret with the alternate interact key. Each Harmony Interact prefix checks locally that
 * something can be returned: config toggle, ward access and station state. It then sends an RPC
 * with the user's position to the station view's owner. The owner checks again, spawns the item
 * toward that position, lowers the stored count in the ZDO and broadcasts a refresh RPC so every
 * client updates its visuals. For cooking stations, patches on RPC_AddItem, SetSlot and OnInteract
 * record per slot who added the raw item and whether skill credit was recorded, so returning that
 * item sends a routed RPC that lowers the author's skill again.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace StationItemReturn
{
  internal static class StationReturn
  {
    /// <summary>
    /// RPC names; the same strings register the handlers in the Awake postfixes and invoke them, so
    /// every peer must use identical values.
    /// </summary>
    private const string ReturnCookingItemRpc = "RPC_SIR_ReturnCookingItem";
    private const string ReturnCookingFuelRpc = "RPC_SIR_ReturnCookingFuel";
    private const string RefreshCookingStationRpc = "RPC_SIR_RefreshCookingStation";
    private const string ReturnFireplaceFuelRpc = "RPC_SIR_ReturnFireplaceFuel";
    private const string RefreshFireplaceRpc = "RPC_SIR_RefreshFireplace";
    private const string RecordCookingSkillRpc = "RPC_SIR_RecordCookingSkill";
    private const string ReturnSmelterInputRpc = "RPC_SIR_ReturnSmelterInput";
    private const string ReturnSmelterFuelRpc = "RPC_SIR_ReturnSmelterFuel";
    private const string RefreshSmelterRpc = "RPC_SIR_RefreshSmelter";
    private const string ReturnFermenterIngredientRpc = "RPC_SIR_ReturnFermenterIngredient";
    private const string RefreshFermenterRpc = "RPC_SIR_RefreshFermenter";
    private const string ReturnTurretAmmoRpc = "RPC_SIR_ReturnTurretAmmo";
    private const string RefreshTurretRpc = "RPC_SIR_RefreshTurret";
    /// <summary>
    /// Routed RPC addressed to one peer rather than to a station view; its handler is registered in
    /// the ZoneSystem.Start postfix.
    /// </summary>
    private const string UndoSkillRpc = "RPC_SIR_UndoStationSkill";
    /// <summary>
    /// ZDO keys for the author and slot of the most recent item added through RPC_AddItem, written
    /// by the SetSlot postfix and consumed when skill credit is recorded for that same slot.
    /// </summary>
    private const string LastCookingAuthorKey = "SIR_LastCookingAuthor";
    private const string LastCookingSlotKey = "SIR_LastCookingSlot";

    /// <summary>
    /// Snapshot taken in the OnInteract prefix and handed to its postfix through Harmony's __state,
    /// so the postfix knows what the station looked like before the original method changed it.
    /// </summary>
    private struct CookingInteractionState
    {
      /// <summary>
      /// True when a finished item was waiting; no skill credit is then requested for the
      /// interaction.
      /// </summary>
      internal bool HadDoneItem;
      /// <summary>
      /// Slot index GetFreeSlot gave before the interaction; the postfix uses it only when it is
      /// zero or greater.
      /// </summary>
      internal int FreeSlot;
      internal string ExpectedPrefabName;
    }

    /// <summary>
    /// Peer id of the sender of the RPC_AddItem call running right now on this machine, or 0
    /// outside one; the SetSlot postfix reads it to tag new slot contents with their author.
    /// </summary>
    private static long activeCookingAuthor;
    /// <summary>
    /// Instance id of the object whose alternate press just requested a return; while it is set,
    /// hold interactions on that same object are refused.
    /// </summary>
    private static int blockedHoldSourceId;
    /// <summary>
    /// The ZRoutedRpc instance the undo-skill handler was last registered on, so each instance gets
    /// it once.
    /// </summary>
    private static ZRoutedRpc registeredRoutedRpc;

    /// <summary>
    /// Per-slot ZDO keys; slot 2, for example, uses SIR_CookingAuthor_2 and SIR_CookingSkill_2.
    /// </summary>
    private static string CookingAuthorKey(int slot) => "SIR_CookingAuthor_" + slot;
    private static string CookingSkillKey(int slot) => "SIR_CookingSkill_" + slot;

    /// <summary>
    /// A missing config entry counts as disabled, and the feature is also off when the session is
    /// not marked available.
    /// </summary>
    internal static bool IsEnabled => StationItemReturn.ModEnabled?.Value == true && StationItemReturn.IsAvailableForCurrentSession;

    /// <summary>
    /// Return handlers change the ZDO, so they act only on the peer that owns the view.
    /// </summary>
    private static bool IsValidOwner(ZNetView view) =>
      view && view.IsValid() && view.GetZDO() != null && view.IsOwner();

    private static bool IsValidView(ZNetView view) => view && view.IsValid() && view.GetZDO() != null;

    /// <summary>
    /// Tries ObjectDB first and falls back to ZNetScene for prefabs not registered as items; a null
    /// or empty name gives null.
    /// </summary>
    private static GameObject GetItemPrefab(string prefabName)
    {
      if (string.IsNullOrEmpty(prefabName))
        return null;

      GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
      if (!prefab && ZNetScene.instance)
        prefab = ZNetScene.instance.GetPrefab(prefabName);
      return prefab;
    }

    /// <summary>
    /// Returns null when the prefab or any link in its ItemDrop data is missing, which the TryGet
    /// methods treat as not returnable.
    /// </summary>
    private static string GetSharedName(GameObject prefab) =>
      prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;

    /// <summary>
    /// Searches parents first, then children including inactive ones, since the interacted
    /// component may sit above or below its Piece.
    /// </summary>
    private static Piece GetPiece(Component component)
    {
      if (!component)
        return null;
      Piece piece = component.GetComponentInParent<Piece>();
      return piece ? piece : component.GetComponentInChildren<Piece>(true);
    }

    /// <summary>
    /// Objects with no Piece count as accessible; otherwise a local player must exist and pass the
    /// ward check at the piece's position.
    /// </summary>
    private static bool HasLocalAccess(Component component)
    {
      Piece piece = GetPiece(component);
      if (!piece)
        return true;
      return Player.m_localPlayer && PrivateArea.CheckAccess(piece.transform.position);
    }

    /// <summary>
    /// A non-hold call always clears the block and is allowed; a hold call is refused only while
    /// the block names this same source. For example, an alternate press on a smelter switch
    /// returns ore and blocks that switch, its repeated hold calls return true here, and the next
    /// plain press clears the block. A null or destroyed source also clears it.
    /// </summary>
    private static bool ShouldBlockFollowupHold(Component source, bool hold)
    {
      if (!source)
      {
        blockedHoldSourceId = 0;
        return false;
      }

      int sourceId = source.GetInstanceID();
      if (hold)
        return blockedHoldSourceId == sourceId;

      blockedHoldSourceId = 0;
      return false;
    }

    /// <summary>
    /// Stored after a return request so ShouldBlockFollowupHold can refuse the hold calls that
    /// follow on the same object.
    /// </summary>
    private static void BlockFollowupHold(Component source)
    {
      blockedHoldSourceId = source ? source.GetInstanceID() : 0;
    }

    /// <summary>
    /// Claims an unowned view for the local peer before sending, because the RPC goes to the owner;
    /// returns false when there is still no owner afterwards.
    /// </summary>
    private static bool PrepareRequest(ZNetView view)
    {
      if (!IsValidView(view))
        return false;
      if (!view.HasOwner())
        view.ClaimOwnership();
      return view.HasOwner();
    }

    /// <summary>
    /// Sends only the user's position; the owner runs every state check itself before returning
    /// anything.
    /// </summary>
    private static void RequestReturn(ZNetView view, Humanoid user, string rpcName)
    {
      if (!user || !PrepareRequest(view))
        return;
      view.InvokeRPC(rpcName, user.transform.position);
    }

    /// <summary>
    /// Asks the owner to mark the slot as skill-credited; the owner only marks it after matching
    /// the slot against the expected prefab and this sender.
    /// </summary>
    private static void RequestCookingSkillCredit(CookingStation station, int slot, string expectedPrefabName)
    {
      if (!station || slot < 0 || string.IsNullOrEmpty(expectedPrefabName) || !PrepareRequest(station.m_nview))
        return;
      station.m_nview.InvokeRPC(RecordCookingSkillRpc, slot, expectedPrefabName);
    }

    /// <summary>
    /// Spawns one item with a random yaw, runs ItemDrop.OnCreateNew with the cheated flag, and sets
    /// its Rigidbody velocity to the normalized direction times force. A near-zero direction falls
    /// back to world forward. Returns false with a null item when the prefab has no ItemDrop.
    /// </summary>
    private static bool CreateItem(GameObject prefab, Vector3 position, Vector3 direction, float force, bool cheated, out ItemDrop spawnedItem)
    {
      spawnedItem = null;
      ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
      if (!item)
        return false;

      if (direction.sqrMagnitude <= 0.0001f)
        direction = Vector3.forward;
      direction.Normalize();

      GameObject gameObject = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
      spawnedItem = gameObject.GetComponent<ItemDrop>();
      if (!spawnedItem)
      {
        // The clone has no ItemDrop, so it is removed instead of staying in the world.
        UnityEngine.Object.Destroy(gameObject);
        return false;
      }

      ItemDrop.OnCreateNew(spawnedItem, cheated);
      Rigidbody body = gameObject.GetComponent<Rigidbody>();
      if (body)
        body.linearVelocity = direction * force;
      return true;
    }

    /// <summary>
    /// Aims horizontally from origin toward the user, falling back to the given direction and then
    /// to world forward when a direction has almost no length. Example: origin (0,1,0) and user
    /// (3,0,4) give direction (0.6,0,0.8), so the item appears at (0.3,1,0.4) and moves at force
    /// times that direction.
    /// </summary>
    private static bool SpawnItem(GameObject prefab, Vector3 origin, Vector3 fallbackDirection, Vector3 userPoint, float force, bool cheated, out ItemDrop spawnedItem)
    {
      Vector3 direction = userPoint - origin;
      direction.y = 0f;
      if (direction.sqrMagnitude <= 0.0001f)
      {
        direction = fallbackDirection;
        direction.y = 0f;
      }
      if (direction.sqrMagnitude <= 0.0001f)
        direction = Vector3.forward;
      direction.Normalize();

      return CreateItem(prefab, origin + direction * 0.5f, direction, force, cheated, out spawnedItem);
    }

    /// <summary>
    /// Finds the station a switch belongs to: first the nearest T among its parents whose selected
    /// switch is this one, otherwise any T that subscribed a method to the switch's m_onUse.
    /// Returns null when neither matches, so one switch can be tested against each switch role in
    /// turn.
    /// </summary>
    private static T ResolveStationSwitch<T>(Switch switchRef, Func<T, Switch> getSwitch) where T : Component
    {
      if (!switchRef)
        return null;

      T nearest = switchRef.GetComponentInParent<T>();
      if (nearest && getSwitch(nearest) == switchRef)
        return nearest;

      if (switchRef.m_onUse == null)
        return null;
      foreach (Delegate del in switchRef.m_onUse.GetInvocationList())
      {
        if (del.Target is T station && getSwitch(station) == switchRef)
          return station;
      }
      return null;
    }

    internal static CookingStation ResolveCookingItemSwitch(Switch switchRef) =>
      ResolveStationSwitch<CookingStation>(switchRef, station => station.m_addFoodSwitch);

    internal static CookingStation ResolveCookingFuelSwitch(Switch switchRef) =>
      ResolveStationSwitch<CookingStation>(switchRef, station => station.m_addFuelSwitch);

    internal static Smelter ResolveSmelterInputSwitch(Switch switchRef) =>
      ResolveStationSwitch<Smelter>(switchRef, station => station.m_addOreSwitch);

    internal static Smelter ResolveSmelterFuelSwitch(Switch switchRef) =>
      ResolveStationSwitch<Smelter>(switchRef, station => station.m_addWoodSwitch);

    /// <summary>
    /// Picks the highest-index slot holding a raw item that is not yet done and whose conversion
    /// starts from that same prefab name; cooked or burnt items and slots past the progress limit
    /// are skipped. With limit 0.5 and a 25 second recipe, a slot at 20 seconds is skipped because
    /// 20 &gt; 12.5, while one at 10 seconds is chosen. A limit of 0 or less turns the check off.
    /// </summary>
    private static bool TryGetCookingItem(CookingStation station, out int slot, out GameObject prefab, out string sharedName, out bool cheated, out long author, out bool skillCredited)
    {
      slot = -1;
      prefab = null;
      sharedName = null;
      cheated = false;
      author = 0L;
      skillCredited = false;
      if (!station || !IsValidView(station.m_nview) || station.m_slots == null)
        return false;

      ZDO zdo = station.m_nview.GetZDO();
      float limit = StationItemReturn.CookingStationItemReturnProgressLimit?.Value ?? 0f;
      for (int candidateSlot = station.m_slots.Length - 1; candidateSlot >= 0; candidateSlot--)
      {
        station.GetSlot(candidateSlot, out string itemName, out float cookTime, out CookingStation.Status status, out bool itemCheated);
        if (string.IsNullOrEmpty(itemName) || status != CookingStation.Status.NotDone)
          continue;
        CookingStation.ItemConversion conversion = station.GetItemConversion(itemName);
        if (conversion == null || !conversion.m_from || itemName != conversion.m_from.name)
          continue;
        if (limit > 0f && conversion.m_cookTime > 0f && cookTime > conversion.m_cookTime * limit)
          continue;

        GameObject candidatePrefab = GetItemPrefab(itemName);
        string candidateSharedName = GetSharedName(candidatePrefab);
        if (!candidatePrefab || string.IsNullOrEmpty(candidateSharedName))
          continue;

        slot = candidateSlot;
        prefab = candidatePrefab;
        sharedName = candidateSharedName;
        // The cheated flag is dropped while cheat checks are bypassed, so the returned item is not
        // marked.
        cheated = itemCheated && !PlayerProfile.s_bypassCheatChecks;
        // Author and credit flag come from the metadata stored for this slot by the SetSlot
        // postfix and the skill-credit handler; without a record they read as 0 and false.
        author = zdo.GetLong(CookingAuthorKey(candidateSlot));
        skillCredited = zdo.GetBool(CookingSkillKey(candidateSlot));
        return true;
      }
      return false;
    }

    /// <summary>
    /// Needs fuel above zero and a fuel item with a shared name; the cheated flag is the
    /// station-wide one in the ZDO.
    /// </summary>
    private static bool TryGetCookingFuel(CookingStation station, out GameObject prefab, out string sharedName, out bool cheated)
    {
      prefab = null;
      sharedName = null;
      cheated = false;
      if (!station || !IsValidView(station.m_nview) || !station.m_fuelItem || station.GetFuel() <= 0f)
        return false;
      GameObject fuelPrefab = station.m_fuelItem.gameObject;
      string fuelSharedName = GetSharedName(fuelPrefab);
      if (!fuelPrefab || string.IsNullOrEmpty(fuelSharedName))
        return false;
      prefab = fuelPrefab;
      sharedName = fuelSharedName;
      cheated = station.m_nview.GetZDO().GetBool(ZDOVars.s_cheated) && !PlayerProfile.s_bypassCheatChecks;
      return true;
    }

    /// <summary>
    /// Fireplaces with infinite fuel, without refill, without a fuel item or excluded by config
    /// never return fuel; the fuel amount is read straight from the ZDO.
    /// </summary>
    private static bool TryGetFireplaceFuel(Fireplace station, out GameObject prefab, out string sharedName)
    {
      prefab = null;
      sharedName = null;
      if (!station || !IsValidView(station.m_nview) || station.m_infiniteFuel || !station.m_canRefill || !station.m_fuelItem || StationItemReturn.IsFireplaceExcluded(station))
        return false;
      if (station.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) <= 0f)
        return false;
      GameObject fuelPrefab = station.m_fuelItem.gameObject;
      string fuelSharedName = GetSharedName(fuelPrefab);
      if (!fuelPrefab || string.IsNullOrEmpty(fuelSharedName))
        return false;
      prefab = fuelPrefab;
      sharedName = fuelSharedName;
      return true;
    }

    /// <summary>
    /// Takes the most recently queued entry, at index queueSize - 1, so repeated returns empty the
    /// queue from the back. For a queue of three ores, index 2 is chosen.
    /// </summary>
    private static bool TryGetSmelterInput(Smelter station, out int queueIndex, out GameObject prefab, out string sharedName)
    {
      queueIndex = -1;
      prefab = null;
      sharedName = null;
      if (!station || !IsValidView(station.m_nview))
        return false;
      int queueSize = station.GetQueueSize();
      if (queueSize <= 0)
        return false;
      ZDO zdo = station.m_nview.GetZDO();
      int index = queueSize - 1;
      string itemName = zdo.GetString("item" + index);
      GameObject itemPrefab = GetItemPrefab(itemName);
      string itemSharedName = GetSharedName(itemPrefab);
      if (!itemPrefab || string.IsNullOrEmpty(itemSharedName))
        return false;
      queueIndex = index;
      prefab = itemPrefab;
      sharedName = itemSharedName;
      return true;
    }

    /// <summary>
    /// Smelters excluded by config, or with no fuel, return no fuel.
    /// </summary>
    private static bool TryGetSmelterFuel(Smelter station, out GameObject prefab, out string sharedName)
    {
      prefab = null;
      sharedName = null;
      if (!station || !IsValidView(station.m_nview) || !station.m_fuelItem || StationItemReturn.IsSmelterFuelExcluded(station))
        return false;
      if (station.GetFuel() <= 0f)
        return false;
      GameObject fuelPrefab = station.m_fuelItem.gameObject;
      string fuelSharedName = GetSharedName(fuelPrefab);
      if (!fuelPrefab || string.IsNullOrEmpty(fuelSharedName))
        return false;
      prefab = fuelPrefab;
      sharedName = fuelSharedName;
      return true;
    }

    /// <summary>
    /// Only a barrel that is still fermenting qualifies, and only before the configured fraction of
    /// the fermentation duration has passed, as in the cooking check. The content is a prefab hash,
    /// where 0 means empty; the ingredient comes from the matching conversion, else from ZNetScene
    /// by hash.
    /// </summary>
    private static bool TryGetFermenterIngredient(Fermenter station, out GameObject prefab, out string sharedName, out bool cheated)
    {
      prefab = null;
      sharedName = null;
      cheated = false;
      if (!station || !IsValidView(station.m_nview) || station.GetStatus() != Fermenter.Status.Fermenting)
        return false;
      float limit = StationItemReturn.FermenterIngredientReturnProgressLimit?.Value ?? 0f;
      if (limit > 0f && station.m_fermentationDuration > 0f && station.GetFermentationTime() > station.m_fermentationDuration * limit)
        return false;
      int content = station.GetContent();
      if (content == 0)
        return false;
      Fermenter.ItemConversion conversion = station.GetItemConversion(content);
      GameObject itemPrefab = conversion != null && conversion.m_from ? conversion.m_from.gameObject : ZNetScene.instance ? ZNetScene.instance.GetPrefab(content) : null;
      string itemSharedName = GetSharedName(itemPrefab);
      if (!itemPrefab || string.IsNullOrEmpty(itemSharedName))
        return false;
      prefab = itemPrefab;
      sharedName = itemSharedName;
      cheated = station.m_nview.GetZDO().GetBool(ZDOVars.s_cheatedQueued) && !PlayerProfile.s_bypassCheatChecks;
      return true;
    }

    /// <summary>
    /// Limited to turrets set to return ammo on destruction, with a positive maximum and current
    /// ammo count; the prefab is resolved from the stored ammo type name.
    /// </summary>
    private static bool TryGetTurretAmmo(Turret station, out GameObject prefab, out string sharedName)
    {
      prefab = null;
      sharedName = null;
      if (!station || !IsValidView(station.m_nview) || !station.m_returnAmmoOnDestroy || station.m_maxAmmo <= 0)
        return false;
      if (station.GetAmmo() <= 0)
        return false;
      GameObject ammoPrefab = GetItemPrefab(station.GetAmmoType());
      string ammoSharedName = GetSharedName(ammoPrefab);
      if (!ammoPrefab || string.IsNullOrEmpty(ammoSharedName))
        return false;
      prefab = ammoPrefab;
      sharedName = ammoSharedName;
      return true;
    }

    /// <summary>
    /// Each CanReturn method checks the global switch, its own config toggle, optional local ward
    /// access and then the station state; the owner-side handlers repeat all of these checks except
    /// ward access.
    /// </summary>
    internal static bool CanReturnCookingItem(CookingStation station, bool checkAccess, out string sharedName)
    {
      sharedName = null;
      return IsEnabled && StationItemReturn.CookingStationItemReturnEnabled?.Value == true &&
             (!checkAccess || HasLocalAccess(station)) && TryGetCookingItem(station, out _, out _, out sharedName, out _, out _, out _);
    }

    internal static bool CanReturnCookingFuel(CookingStation station, bool checkAccess, out string sharedName)
    {
      sharedName = null;
      return IsEnabled && StationItemReturn.CookingStationFuelReturnEnabled?.Value == true &&
             (!checkAccess || HasLocalAccess(station)) && TryGetCookingFuel(station, out _, out sharedName, out _);
    }

    internal static bool CanReturnFireplaceFuel(Fireplace station, bool checkAccess, out string sharedName)
    {
      sharedName = null;
      return IsEnabled && StationItemReturn.FireplaceFuelReturnEnabled?.Value == true &&
             (!checkAccess || HasLocalAccess(station)) && TryGetFireplaceFuel(station, out _, out sharedName);
    }

    internal static bool CanReturnSmelterInput(Smelter station, bool checkAccess, out string sharedName)
    {
      sharedName = null;
      return IsEnabled && StationItemReturn.SmelterInputReturnEnabled?.Value == true &&
             (!checkAccess || HasLocalAccess(station)) && TryGetSmelterInput(station, out _, out _, out sharedName);
    }

    internal static bool CanReturnSmelterFuel(Smelter station, bool checkAccess, out string sharedName)
    {
      sharedName = null;
      return IsEnabled && StationItemReturn.SmelterFuelReturnEnabled?.Value == true &&
             (!checkAccess || HasLocalAccess(station)) && TryGetSmelterFuel(station, out _, out sharedName);
    }

    internal static bool CanReturnFermenterIngredient(Fermenter station, bool checkAccess, out string sharedName)
    {
      sharedName = null;
      return IsEnabled && StationItemReturn.FermenterIngredientReturnEnabled?.Value == true &&
             (!checkAccess || HasLocalAccess(station)) && TryGetFermenterIngredient(station, out _, out sharedName, out _);
    }

    internal static bool CanReturnTurretAmmo(Turret station, bool checkAccess, out string sharedName)
    {
      sharedName = null;
      return IsEnabled && StationItemReturn.TurretAmmoReturnEnabled?.Value == true &&
             (!checkAccess || HasLocalAccess(station)) && TryGetTurretAmmo(station, out _, out sharedName);
    }

    /// <summary>
    /// Maps the interacted object to the item an alternate press would return, always with the
    /// access check. A station object maps to a single kind: cooking item, fireplace fuel, smelter
    /// input, fermenter ingredient or turret ammo. A switch is tried as cooking item, cooking fuel,
    /// smelter input and smelter fuel, the same order the Switch.Interact prefix uses.
    /// </summary>
    internal static bool TryGetReturnableItem(object source, out string sharedName)
    {
      sharedName = null;
      switch (source)
      {
        case CookingStation station:
          return CanReturnCookingItem(station, true, out sharedName);
        case Fireplace station:
          return CanReturnFireplaceFuel(station, true, out sharedName);
        case Smelter station:
          return CanReturnSmelterInput(station, true, out sharedName);
        case Fermenter station:
          return CanReturnFermenterIngredient(station, true, out sharedName);
        case Turret station:
          return CanReturnTurretAmmo(station, true, out sharedName);
        case Switch switchRef:
          CookingStation itemStation = ResolveCookingItemSwitch(switchRef);
          if (itemStation && CanReturnCookingItem(itemStation, true, out sharedName))
            return true;
          CookingStation fuelStation = ResolveCookingFuelSwitch(switchRef);
          if (fuelStation && CanReturnCookingFuel(fuelStation, true, out sharedName))
            return true;
          Smelter inputStation = ResolveSmelterInputSwitch(switchRef);
          if (inputStation && CanReturnSmelterInput(inputStation, true, out sharedName))
            return true;
          Smelter smelterFuelStation = ResolveSmelterFuelSwitch(switchRef);
          return smelterFuelStation && CanReturnSmelterFuel(smelterFuelStation, true, out sharedName);
      }
      return false;
    }

    /// <summary>
    /// Uses the station's spawn point and its facing when one exists; otherwise spawns half a unit
    /// from the slot toward the user, with the same fallbacks as SpawnItem. Then applies the
    /// station's spawn force, full durability when configured, and its pick effect.
    /// </summary>
    private static bool SpawnCookingItem(CookingStation station, int slot, GameObject prefab, Vector3 userPoint, bool cheated)
    {
      if (slot < 0 || slot >= station.m_slots.Length || !station.m_slots[slot])
        return false;

      Transform origin = station.m_spawnPoint ? station.m_spawnPoint : station.m_slots[slot];
      Vector3 direction;
      Vector3 spawnPosition;
      if (station.m_spawnPoint)
      {
        direction = station.m_spawnPoint.forward;
        spawnPosition = station.m_spawnPoint.position;
      }
      else
      {
        direction = userPoint - origin.position;
        direction.y = 0f;
        if (direction.sqrMagnitude <= 0.0001f)
        {
          direction = station.transform.forward;
          direction.y = 0f;
        }
        if (direction.sqrMagnitude <= 0.0001f)
          direction = Vector3.forward;
        direction.Normalize();
        spawnPosition = origin.position + direction * 0.5f;
      }

      if (!CreateItem(prefab, spawnPosition, direction, station.m_spawnForce, cheated, out ItemDrop spawnedItem))
        return false;

      if (station.m_spawnFullDurability)
        spawnedItem.m_itemData.m_durability = spawnedItem.m_itemData.m_shared.m_maxDurability;
      station.m_pickEffector.Create(spawnedItem.transform.position, Quaternion.identity);
      return true;
    }

    /// <summary>
    /// Owner-side handler: checks again, spawns the item, then empties the slot. Author and credit
    /// flag are read before SetSlot, whose postfix wipes them. The undo RPC is routed to the
    /// author's peer only when credit had been recorded, the author is known and the station trains
    /// a skill.
    /// </summary>
    private static void ReturnCookingItemOnOwner(CookingStation station, Vector3 userPoint)
    {
      if (!IsEnabled || StationItemReturn.CookingStationItemReturnEnabled?.Value != true || !IsValidOwner(station.m_nview) ||
          !TryGetCookingItem(station, out int slot, out GameObject prefab, out _, out bool cheated, out long author, out bool skillCredited) ||
          !SpawnCookingItem(station, slot, prefab, userPoint, cheated))
        return;

      station.SetSlot(slot, "", 0f, CookingStation.Status.NotDone, false, 0L);
      // SetSlot changes state only on this peer, so every client is told to clear that slot's
      // visual.
      station.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, "");
      StationItemReturn.LogInfo($"Returned cooking station item '{prefab.name}' from slot {slot}.");
      if (skillCredited && author != 0 && station.m_skill != Skills.SkillType.None && ZRoutedRpc.instance != null)
        ZRoutedRpc.instance.InvokeRoutedRPC(author, UndoSkillRpc, (int)station.m_skill);
    }

    /// <summary>
    /// Spawns the fuel item at the fuel switch, removes one unit clamped at zero, then sends the
    /// recomputed active and fuel state to all clients.
    /// </summary>
    private static void ReturnCookingFuelOnOwner(CookingStation station, Vector3 userPoint)
    {
      if (!IsEnabled || StationItemReturn.CookingStationFuelReturnEnabled?.Value != true || !IsValidOwner(station.m_nview) ||
          !TryGetCookingFuel(station, out GameObject prefab, out _, out bool cheated))
        return;

      Transform spawnPoint = station.m_addFuelSwitch ? station.m_addFuelSwitch.transform : station.transform;
      if (!SpawnItem(prefab, spawnPoint.position, spawnPoint.forward, userPoint, 2f, cheated, out _))
        return;

      station.SetFuel(Mathf.Max(0f, station.GetFuel() - 1f));
      bool active = IsCookingStationActive(station);
      bool hasFuel = station.GetFuel() > 0f;
      station.m_nview.InvokeRPC(ZNetView.Everybody, RefreshCookingStationRpc, active, hasFuel);
      StationItemReturn.LogInfo($"Returned cooking station fuel '{prefab.name}'.");
    }

    /// <summary>
    /// Active when a required fire is lit, or when the station uses fuel, has some, and is either
    /// cooking something or set to burn fuel while empty.
    /// </summary>
    private static bool IsCookingStationActive(CookingStation station)
    {
      return (station.m_requireFire && station.IsFireLit()) ||
             (station.m_useFuel && station.GetFuel() > 0f && (station.m_useFueldWhileEmpty || station.HaveUncookedItem()));
    }

    /// <summary>
    /// Runs on each client from the refresh RPC; the cooking object shows only while something is
    /// uncooked, fuel remains and the station is not empty.
    /// </summary>
    private static void RefreshCookingStation(CookingStation station, bool active, bool hasFuel)
    {
      if (!station)
        return;
      station.UpdateVisual(active);
      if (station.m_haveFuelObject)
        station.m_haveFuelObject.SetActive(hasFuel);
      if (station.m_cookingObject)
        station.m_cookingObject.SetActive(!station.IsEverythingCooked() & hasFuel && !station.IsEmpty());
    }

    /// <summary>
    /// Spawns at the enabled-fire object when present and subtracts one unit from the ZDO fuel
    /// value, never below zero; fireplace fuel is never flagged as cheated.
    /// </summary>
    private static void ReturnFireplaceFuelOnOwner(Fireplace station, Vector3 userPoint)
    {
      if (!IsEnabled || StationItemReturn.FireplaceFuelReturnEnabled?.Value != true || !IsValidOwner(station.m_nview) ||
          !TryGetFireplaceFuel(station, out GameObject prefab, out _))
        return;

      Transform spawnPoint = station.m_enabledObject ? station.m_enabledObject.transform : station.transform;
      if (!SpawnItem(prefab, spawnPoint.position, spawnPoint.forward, userPoint, 2f, false, out _))
        return;

      ZDO zdo = station.m_nview.GetZDO();
      float currentFuel = zdo.GetFloat(ZDOVars.s_fuel);
      zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, currentFuel - 1f));
      station.m_nview.InvokeRPC(ZNetView.Everybody, RefreshFireplaceRpc);
      StationItemReturn.LogInfo($"Returned fireplace fuel '{prefab.name}' from '{station.m_nview.GetPrefabName()}'.");
    }

    private static void RefreshFireplace(Fireplace station)
    {
      if (station)
        station.UpdateState();
    }

    /// <summary>
    /// Removes the last queue entry: its string is emptied and the queued count is set to its
    /// index, which is the new size. Example: size 3 clears item2 and stores 2. When the queue
    /// becomes empty, the bake timer and the queued-cheated flag are reset as well.
    /// </summary>
    private static void ReturnSmelterInputOnOwner(Smelter station, Vector3 userPoint)
    {
      if (!IsEnabled || StationItemReturn.SmelterInputReturnEnabled?.Value != true || !IsValidOwner(station.m_nview) ||
          !TryGetSmelterInput(station, out int queueIndex, out GameObject prefab, out _))
        return;

      Transform spawnPoint = station.m_addOreSwitch ? station.m_addOreSwitch.transform : station.transform;
      if (!SpawnItem(prefab, spawnPoint.position, spawnPoint.forward, userPoint, 2f, false, out _))
        return;

      ZDO zdo = station.m_nview.GetZDO();
      zdo.Set("item" + queueIndex, "");
      zdo.Set(ZDOVars.s_queued, queueIndex);
      if (queueIndex == 0)
      {
        station.SetBakeTimer(0f);
        zdo.Set(ZDOVars.s_cheatedQueued, false);
      }
      BroadcastSmelterRefresh(station);
      StationItemReturn.LogInfo($"Returned smelter input '{prefab.name}' from queue index {queueIndex}.");
    }

    /// <summary>
    /// Subtracts one fuel unit, clamped at zero, after spawning the item at the wood switch.
    /// </summary>
    private static void ReturnSmelterFuelOnOwner(Smelter station, Vector3 userPoint)
    {
      if (!IsEnabled || StationItemReturn.SmelterFuelReturnEnabled?.Value != true || !IsValidOwner(station.m_nview) ||
          !TryGetSmelterFuel(station, out GameObject prefab, out _))
        return;

      Transform spawnPoint = station.m_addWoodSwitch ? station.m_addWoodSwitch.transform : station.transform;
      if (!SpawnItem(prefab, spawnPoint.position, spawnPoint.forward, userPoint, 2f, false, out _))
        return;

      station.SetFuel(Mathf.Max(0f, station.GetFuel() - 1f));
      BroadcastSmelterRefresh(station);
      StationItemReturn.LogInfo($"Returned smelter fuel '{prefab.name}'.");
    }

    /// <summary>
    /// State is computed on the owner after the change and passed as arguments to RefreshSmelter on
    /// every client.
    /// </summary>
    private static void BroadcastSmelterRefresh(Smelter station)
    {
      station.m_nview.InvokeRPC(
        ZNetView.Everybody,
        RefreshSmelterRpc,
        station.IsActive(),
        station.GetFuel() > 0f,
        station.GetQueueSize() > 0);
    }

    /// <summary>
    /// Sets each optional visual object to the broadcast state, then the animation.
    /// </summary>
    private static void RefreshSmelter(Smelter station, bool active, bool hasFuel, bool hasInput)
    {
      if (!station)
        return;
      if (station.m_enabledObject)
        station.m_enabledObject.SetActive(active);
      if (station.m_disabledObject)
        station.m_disabledObject.SetActive(!active);
      if (station.m_haveFuelObject)
        station.m_haveFuelObject.SetActive(hasFuel);
      if (station.m_haveOreObject)
        station.m_haveOreObject.SetActive(hasInput);
      if (station.m_noOreObject)
        station.m_noOreObject.SetActive(!hasInput);
      station.SetAnimation(active);
    }

    /// <summary>
    /// Clears the content hash, start time and queued-cheated flag so the barrel reads as empty,
    /// then has every client hide its fermenting, ready and top objects.
    /// </summary>
    private static void ReturnFermenterIngredientOnOwner(Fermenter station, Vector3 userPoint)
    {
      if (!IsEnabled || StationItemReturn.FermenterIngredientReturnEnabled?.Value != true || !IsValidOwner(station.m_nview) ||
          !TryGetFermenterIngredient(station, out GameObject prefab, out _, out bool cheated))
        return;

      Transform spawnPoint = station.m_outputPoint ? station.m_outputPoint : station.transform;
      if (!SpawnItem(prefab, spawnPoint.position, spawnPoint.forward, userPoint, 2f, cheated, out _))
        return;

      ZDO zdo = station.m_nview.GetZDO();
      zdo.Set(ZDOVars.s_content, 0);
      zdo.Set(ZDOVars.s_startTime, 0L);
      zdo.Set(ZDOVars.s_cheatedQueued, false);
      station.m_nview.InvokeRPC(ZNetView.Everybody, RefreshFermenterRpc);
      StationItemReturn.LogInfo($"Returned fermenter ingredient '{prefab.name}'.");
    }

    private static void RefreshFermenter(Fermenter station)
    {
      if (!station)
        return;
      if (station.m_fermentingObject)
        station.m_fermentingObject.SetActive(false);
      if (station.m_readyObject)
        station.m_readyObject.SetActive(false);
      if (station.m_topObject)
        station.m_topObject.SetActive(false);
    }

    /// <summary>
    /// Spawns one unit a metre above the turret and lowers the ZDO ammo count by one. When it
    /// reaches zero on a turret without default ammo, the ammo type is cleared too; for example,
    /// one arrow left gives 0 and an empty type.
    /// </summary>
    private static void ReturnTurretAmmoOnOwner(Turret station, Vector3 userPoint)
    {
      if (!IsEnabled || StationItemReturn.TurretAmmoReturnEnabled?.Value != true || !IsValidOwner(station.m_nview) ||
          !TryGetTurretAmmo(station, out GameObject prefab, out _))
        return;

      if (!SpawnItem(prefab, station.transform.position + Vector3.up, station.transform.forward, userPoint, 2f, false, out _))
        return;

      int ammo = Mathf.Max(0, station.GetAmmo() - 1);
      ZDO zdo = station.m_nview.GetZDO();
      zdo.Set(ZDOVars.s_ammo, ammo);
      string ammoType = station.GetAmmoType();
      if (ammo == 0 && !station.m_defaultAmmo)
      {
        zdo.Set(ZDOVars.s_ammoType, "");
        ammoType = "";
      }
      station.m_nview.InvokeRPC(ZNetView.Everybody, RefreshTurretRpc, ammo, ammoType);
      StationItemReturn.LogInfo($"Returned turret ammunition '{prefab.name}', remaining: {ammo}.");
    }

    /// <summary>
    /// Resets m_lastAmmo to null; an ammo visual is shown only when its item name equals the
    /// broadcast type, ammo remains and the turret is not cooling down.
    /// </summary>
    private static void RefreshTurret(Turret station, int remainingAmmo, string ammoType)
    {
      if (!station)
        return;
      station.m_lastAmmo = null;
      bool ammoReady = remainingAmmo > 0 && !station.IsCoolingDown();
      foreach (Turret.AmmoType allowedAmmo in station.m_allowedAmmo)
      {
        if (allowedAmmo.m_visual)
          allowedAmmo.m_visual.SetActive(ammoReady && allowedAmmo.m_ammo && allowedAmmo.m_ammo.name == ammoType);
      }
    }

    /// <summary>
    /// A slot matches when it is in range, still holds the expected raw item not yet done, and was
    /// authored by this sender.
    /// </summary>
    private static bool IsMatchingCookingSlot(CookingStation station, ZDO zdo, int slot, long sender, string expectedPrefabName)
    {
      if (slot < 0 || station.m_slots == null || slot >= station.m_slots.Length)
        return false;
      station.GetSlot(slot, out string itemName, out _, out CookingStation.Status status, out _);
      return itemName == expectedPrefabName && status == CookingStation.Status.NotDone &&
             zdo.GetLong(CookingAuthorKey(slot)) == sender;
    }

    /// <summary>
    /// Owner-side handler for RecordCookingSkillRpc. The client sends the free slot it saw before
    /// interacting, but the SetSlot postfix on the owner recorded the slot that was actually
    /// filled, and that recorded slot wins when it matches sender and item. Example: the client
    /// guessed slot 0, the owner filled slot 1 and stored it as last, so slot 1 is marked. The
    /// last-added record is cleared only when it was the slot used.
    /// </summary>
    private static void MarkCookingSkillCreditOnOwner(CookingStation station, long sender, int requestedSlot, string expectedPrefabName)
    {
      if (!IsValidOwner(station.m_nview) || station.m_skill == Skills.SkillType.None)
        return;
      if (string.IsNullOrEmpty(expectedPrefabName))
        return;

      ZDO zdo = station.m_nview.GetZDO();
      long lastAuthor = zdo.GetLong(LastCookingAuthorKey);
      int lastSlot = zdo.GetInt(LastCookingSlotKey, -1);
      int slot = IsMatchingCookingSlot(station, zdo, lastSlot, sender, expectedPrefabName) ? lastSlot : requestedSlot;
      if (!IsMatchingCookingSlot(station, zdo, slot, sender, expectedPrefabName))
        return;

      zdo.Set(CookingSkillKey(slot), true);
      if (lastAuthor == sender && lastSlot == slot)
      {
        zdo.Set(LastCookingAuthorKey, 0L);
        zdo.Set(LastCookingSlotKey, -1);
      }
    }

    /// <summary>
    /// Runs on the author's client through the routed RPC; ignores undefined values and None, then
    /// passes -0.4 to RaiseSkill for the local player. The sender id is not used.
    /// </summary>
    private static void UndoStationSkill(long sender, int skill)
    {
      if (!Enum.IsDefined(typeof(Skills.SkillType), skill) || skill == (int)Skills.SkillType.None || !Player.m_localPlayer)
        return;
      Player.m_localPlayer.RaiseSkill((Skills.SkillType)skill, -0.4f);
    }

    /// <summary>
    /// Registers this station's RPC handlers in an Awake postfix; a station whose view is not valid
    /// at that point gets no handlers.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "Awake")]
    private static class CookingStation_Awake_RegisterRpcs
    {
      private static void Postfix(CookingStation __instance)
      {
        if (!IsValidView(__instance.m_nview))
          return;
        // Each handler captures this instance, so an RPC acts on the station whose view received
        // it.
        __instance.m_nview.Register<Vector3>(ReturnCookingItemRpc, (sender, userPoint) => ReturnCookingItemOnOwner(__instance, userPoint));
        __instance.m_nview.Register<Vector3>(ReturnCookingFuelRpc, (sender, userPoint) => ReturnCookingFuelOnOwner(__instance, userPoint));
        __instance.m_nview.Register<bool, bool>(RefreshCookingStationRpc, (sender, active, hasFuel) => RefreshCookingStation(__instance, active, hasFuel));
        __instance.m_nview.Register<int, string>(RecordCookingSkillRpc, (sender, slot, expectedPrefabName) =>
          MarkCookingSkillCreditOnOwner(__instance, sender, slot, expectedPrefabName));
      }
    }

    /// <summary>
    /// The fireplace refresh takes no arguments; each client calls UpdateState and recomputes its
    /// own state.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), "Awake")]
    private static class Fireplace_Awake_RegisterRpcs
    {
      private static void Postfix(Fireplace __instance)
      {
        if (!IsValidView(__instance.m_nview))
          return;
        __instance.m_nview.Register<Vector3>(ReturnFireplaceFuelRpc, (sender, userPoint) => ReturnFireplaceFuelOnOwner(__instance, userPoint));
        __instance.m_nview.Register(RefreshFireplaceRpc, (sender) => RefreshFireplace(__instance));
      }
    }

    /// <summary>
    /// The smelter refresh takes the active, fuel and input flags computed by the owner.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), "Awake")]
    private static class Smelter_Awake_RegisterRpcs
    {
      private static void Postfix(Smelter __instance)
      {
        if (!IsValidView(__instance.m_nview))
          return;
        __instance.m_nview.Register<Vector3>(ReturnSmelterInputRpc, (sender, userPoint) => ReturnSmelterInputOnOwner(__instance, userPoint));
        __instance.m_nview.Register<Vector3>(ReturnSmelterFuelRpc, (sender, userPoint) => ReturnSmelterFuelOnOwner(__instance, userPoint));
        __instance.m_nview.Register<bool, bool, bool>(RefreshSmelterRpc,
          (sender, active, hasFuel, hasInput) => RefreshSmelter(__instance, active, hasFuel, hasInput));
      }
    }

    /// <summary>
    /// Fermenter registration follows the same pattern; its refresh takes no arguments.
    /// </summary>
    [HarmonyPatch(typeof(Fermenter), "Awake")]
    private static class Fermenter_Awake_RegisterRpcs
    {
      private static void Postfix(Fermenter __instance)
      {
        if (!IsValidView(__instance.m_nview))
          return;
        __instance.m_nview.Register<Vector3>(ReturnFermenterIngredientRpc, (sender, userPoint) => ReturnFermenterIngredientOnOwner(__instance, userPoint));
        __instance.m_nview.Register(RefreshFermenterRpc, (sender) => RefreshFermenter(__instance));
      }
    }

    /// <summary>
    /// The turret refresh takes the remaining ammo and ammo type computed by the owner.
    /// </summary>
    [HarmonyPatch(typeof(Turret), "Awake")]
    private static class Turret_Awake_RegisterRpcs
    {
      private static void Postfix(Turret __instance)
      {
        if (!IsValidView(__instance.m_nview))
          return;
        __instance.m_nview.Register<Vector3>(ReturnTurretAmmoRpc, (sender, userPoint) => ReturnTurretAmmoOnOwner(__instance, userPoint));
        __instance.m_nview.Register<int, string>(RefreshTurretRpc, (sender, remainingAmmo, ammoType) => RefreshTurret(__instance, remainingAmmo, ammoType));
      }
    }

    /// <summary>
    /// Makes the sender of an add-item RPC visible to the SetSlot postfix while the original runs.
    /// The previous value goes into __state and the finalizer restores it even if the original
    /// throws, so a nested or failing call leaves no stale author.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "RPC_AddItem")]
    private static class CookingStation_RPC_AddItem_CaptureAuthor
    {
      private static void Prefix(long sender, out long __state)
      {
        __state = activeCookingAuthor;
        activeCookingAuthor = sender;
      }

      private static void Finalizer(long __state)
      {
        activeCookingAuthor = __state;
      }
    }

    /// <summary>
    /// Owner-side metadata bookkeeping. Emptying a slot wipes its author and credit flag and, if it
    /// was the last-added slot, the last-added record. Filling a slot records an author only inside
    /// RPC_AddItem; any SetSlot call with a name made outside it sees an author of 0 and leaves the
    /// metadata as it is.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "SetSlot")]
    private static class CookingStation_SetSlot_TrackReturnMetadata
    {
      private static void Postfix(CookingStation __instance, int slot, string itemName)
      {
        if (!IsValidOwner(__instance.m_nview))
          return;

        ZDO zdo = __instance.m_nview.GetZDO();
        if (string.IsNullOrEmpty(itemName))
        {
          zdo.Set(CookingAuthorKey(slot), 0L);
          zdo.Set(CookingSkillKey(slot), false);
          if (zdo.GetInt(LastCookingSlotKey, -1) == slot)
          {
            zdo.Set(LastCookingAuthorKey, 0L);
            zdo.Set(LastCookingSlotKey, -1);
          }
          return;
        }

        if (activeCookingAuthor == 0)
          return;
        zdo.Set(CookingAuthorKey(slot), activeCookingAuthor);
        // A new item starts uncredited until RecordCookingSkillRpc marks it.
        zdo.Set(CookingSkillKey(slot), false);
        zdo.Set(LastCookingAuthorKey, activeCookingAuthor);
        zdo.Set(LastCookingSlotKey, slot);
      }
    }

    /// <summary>
    /// Client side: spots an interaction that added a raw item and asks the owner to record skill
    /// credit for it.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "OnInteract")]
    private static class CookingStation_OnInteract_RecordSkillCredit
    {
      private static void Prefix(CookingStation __instance, Humanoid user, out CookingInteractionState __state)
      {
        // With a finished item waiting, the cookable lookup is skipped and no expected name is
        // stored.
        bool hadDoneItem = __instance.HaveDoneItem();
        ItemDrop.ItemData expected = !hadDoneItem && user ? __instance.FindCookableItem(user.GetInventory()) : null;
        __state = new CookingInteractionState
        {
          HadDoneItem = hadDoneItem,
          FreeSlot = __instance.GetFreeSlot(),
          ExpectedPrefabName = expected?.m_dropPrefab?.name
        };
      }

      /// <summary>
      /// Requests credit only when the original returned true, no finished item was waiting, a free
      /// slot existed, a cookable item was found and the station trains a skill.
      /// </summary>
      private static void Postfix(CookingStation __instance, bool __result, CookingInteractionState __state)
      {
        if (__result && !__state.HadDoneItem && __state.FreeSlot >= 0 &&
            !string.IsNullOrEmpty(__state.ExpectedPrefabName) && __instance.m_skill != Skills.SkillType.None)
          RequestCookingSkillCredit(__instance, __state.FreeSlot, __state.ExpectedPrefabName);
      }
    }

    /// <summary>
    /// An alternate press on a station without a separate food switch returns its highest-index raw
    /// item instead of running Interact; stations with a food switch go through the Switch patch.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "Interact")]
    private static class CookingStation_Interact_ReturnStoredItem
    {
      [HarmonyPriority(Priority.First)]
      private static bool Prefix(CookingStation __instance, Humanoid user, bool hold, bool alt, bool __runOriginal)
      {
        // Another prefix already skipped the original, so this one skips as well.
        if (!__runOriginal)
          return false;
        if (ShouldBlockFollowupHold(__instance, hold))
          return false;
        if (hold || !alt || __instance.m_addFoodSwitch)
          return true;
        if (!CanReturnCookingItem(__instance, true, out _))
          return true;
        RequestReturn(__instance.m_nview, user, ReturnCookingItemRpc);
        BlockFollowupHold(__instance);
        // Skips the original Interact so the same press does not also run the station's normal
        // action.
        return false;
      }
    }

    /// <summary>
    /// An alternate press takes one unit of fuel back from a fireplace; this prefix runs first and
    /// is ordered before the two named Harmony ids.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), "Interact")]
    [HarmonyBefore("exampleauthor.MyLittleUI", "exampleauthor.AnyWood")]
    private static class Fireplace_Interact_ReturnFuel
    {
      [HarmonyPriority(Priority.First)]
      private static bool Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt, bool __runOriginal)
      {
        if (!__runOriginal)
          return false;
        if (ShouldBlockFollowupHold(__instance, hold))
          return false;
        if (hold || !alt || !CanReturnFireplaceFuel(__instance, true, out _))
          return true;
        RequestReturn(__instance.m_nview, user, ReturnFireplaceFuelRpc);
        BlockFollowupHold(__instance);
        return false;
      }
    }

    /// <summary>
    /// Entry point for stations with separate add switches; the first return kind whose station
    /// resolves and is returnable wins. The block is set on the switch itself, because the
    /// following hold calls arrive on the switch.
    /// </summary>
    [HarmonyPatch(typeof(Switch), "Interact")]
    [HarmonyBefore("exampleauthor.MyLittleUI", "exampleauthor.AnyWood")]
    private static class Switch_Interact_ReturnStoredItem
    {
      [HarmonyPriority(Priority.First)]
      private static bool Prefix(Switch __instance, Humanoid character, bool hold, bool alt, bool __runOriginal)
      {
        if (!__runOriginal)
          return false;
        if (ShouldBlockFollowupHold(__instance, hold))
          return false;
        if (hold || !alt)
          return true;

        CookingStation itemStation = ResolveCookingItemSwitch(__instance);
        if (itemStation && CanReturnCookingItem(itemStation, true, out _))
        {
          RequestReturn(itemStation.m_nview, character, ReturnCookingItemRpc);
          BlockFollowupHold(__instance);
          return false;
        }

        CookingStation fuelStation = ResolveCookingFuelSwitch(__instance);
        if (fuelStation && CanReturnCookingFuel(fuelStation, true, out _))
        {
          RequestReturn(fuelStation.m_nview, character, ReturnCookingFuelRpc);
          BlockFollowupHold(__instance);
          return false;
        }

        Smelter inputStation = ResolveSmelterInputSwitch(__instance);
        if (inputStation && CanReturnSmelterInput(inputStation, true, out _))
        {
          RequestReturn(inputStation.m_nview, character, ReturnSmelterInputRpc);
          BlockFollowupHold(__instance);
          return false;
        }

        Smelter smelterFuelStation = ResolveSmelterFuelSwitch(__instance);
        if (smelterFuelStation && CanReturnSmelterFuel(smelterFuelStation, true, out _))
        {
          RequestReturn(smelterFuelStation.m_nview, character, ReturnSmelterFuelRpc);
          BlockFollowupHold(__instance);
          return false;
        }

        return true;
      }
    }

    /// <summary>
    /// Same flow for fermenters: an alternate press returns the fermenting ingredient.
    /// </summary>
    [HarmonyPatch(typeof(Fermenter), "Interact")]
    private static class Fermenter_Interact_ReturnIngredient
    {
      [HarmonyPriority(Priority.First)]
      private static bool Prefix(Fermenter __instance, Humanoid user, bool hold, bool alt, bool __runOriginal)
      {
        if (!__runOriginal)
          return false;
        if (ShouldBlockFollowupHold(__instance, hold))
          return false;
        if (hold || !alt || !CanReturnFermenterIngredient(__instance, true, out _))
          return true;
        RequestReturn(__instance.m_nview, user, ReturnFermenterIngredientRpc);
        BlockFollowupHold(__instance);
        return false;
      }
    }

    /// <summary>
    /// Same flow for turrets: an alternate press returns one unit of ammunition.
    /// </summary>
    [HarmonyPatch(typeof(Turret), "Interact")]
    private static class Turret_Interact_ReturnAmmo
    {
      [HarmonyPriority(Priority.First)]
      private static bool Prefix(Turret __instance, Humanoid character, bool hold, bool alt, bool __runOriginal)
      {
        if (!__runOriginal)
          return false;
        if (ShouldBlockFollowupHold(__instance, hold))
          return false;
        if (hold || !alt || !CanReturnTurretAmmo(__instance, true, out _))
          return true;
        RequestReturn(__instance.m_nview, character, ReturnTurretAmmoRpc);
        BlockFollowupHold(__instance);
        return false;
      }
    }

    /// <summary>
    /// Registers the undo-skill handler on the current ZRoutedRpc; repeated Start calls on the same
    /// instance are skipped, and a new instance gets it again.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "Start")]
    private static class ZoneSystem_Start_RegisterRoutedRpc
    {
      private static void Postfix()
      {
        if (ZRoutedRpc.instance == null || registeredRoutedRpc == ZRoutedRpc.instance)
          return;

        registeredRoutedRpc = ZRoutedRpc.instance;
        registeredRoutedRpc.Register<int>(UndoSkillRpc, UndoStationSkill);
      }
    }
  }
}
