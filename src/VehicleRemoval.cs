/*
 * Extends the player's remove action so that objects on the vehicle layer, such as ships and
 * carts, can be dismantled. A Harmony postfix on Player.RemovePiece runs only after vanilla
 * removal fails. It raycasts from the camera, resolves the hit to a Piece, Ship or Vagon, and
 * checks build zones, wards, stations and removability. If this client owns the network object, it
 * drops container cargo and refunded materials, then destroys the object; otherwise it removes the
 * object through WearNTear. Refunds come from Piece.m_resources, else a matching item recipe, else
 * the VehicleMaterials table that VehicleRemovalState parses at startup and on every setting
 * change.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VehicleRemoval
{
    // Разбор транспорта под прицелом: корабли (Ship) и повозки (Vagon) с возвратом груза и материалов.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class VehicleRemovalPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id when patching.
        /// </summary>
        public const string PluginGuid = "frost.vehicleremoval";
        public const string PluginName = "VehicleRemoval";
        public const string PluginVersion = "1.6.0";

        internal static ManualLogSource Log;
        /// <summary>
        /// Raw config text only; the parsed lookup table lives in VehicleRemovalState and is
        /// rebuilt from this value.
        /// </summary>
        internal static ConfigEntry<string> VehicleMaterials;
        /// <summary>
        /// Read on every removal attempt, so toggling it takes effect without a restart.
        /// </summary>
        internal static ConfigEntry<bool> RequireWorkbench;

        private void Awake()
        {
            // Assigned first because Parse below logs through it.
            Log = Logger;
            VehicleMaterials = Config.Bind(
                PluginName,
                "VehicleMaterials",
                "Cart=Wood:20,BronzeNails:10;Raft=Wood:20,GreyDwarfEye:5,Resin:10;Karve=FineWood:30,BronzeNails:80,DeerHide:10,Resin:20;VikingShip=FineWood:40,IronNails:100,ElderBark:40,DeerHide:10",
                "Материалы возврата, если у транспорта нет Piece/рецепта в игре. " +
                "Формат: Префаб=Предмет:кол-во,Предмет:кол-во;... " +
                "Имена предметов — префабы ObjectDB. У Piece-транспорта (корабли 1.0.15) берётся настоящая стоимость из Piece.m_resources, рецепт предмета имеет второй приоритет, это запасной путь");
            RequireWorkbench = Config.Bind(
                PluginName,
                "RequireWorkbench",
                true,
                "Разбор транспорта требует станцию в радиусе (как ванильный снос деталей; мировая настройка NoWorkbench её отменяет) / Dismantling requires a station in range like vanilla piece removal (NoWorkbench world setting overrides)");
            // Builds the table once now, and the handler on the next line rebuilds it whenever the
            // setting is edited.
            VehicleRemovalState.Parse(VehicleMaterials.Value);
            VehicleMaterials.SettingChanged += (s, e) => VehicleRemovalState.Parse(VehicleMaterials.Value);
            // Patching happens after the table is ready, so the first removal attempt already sees
            // parsed materials.
            new Harmony(PluginGuid).PatchAll();
            Logger.LogInfo($"{PluginName} {PluginVersion} загружен");
        }
    }

    // Таблица материалов "Префаб=Предмет:2,Предмет:2;..."
    internal static class VehicleRemovalState
    {
        /// <summary>
        /// Maps a vehicle prefab name, ignoring case, to its ordered item/count refund pairs; Parse
        /// fully rebuilds it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>> _map =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>>(
                System.StringComparer.OrdinalIgnoreCase);

        // Псевдонимы предметов конфига
        private static readonly System.Collections.Generic.Dictionary<string, string> ItemAliases =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "AncientBark", "ElderBark" },
            };

        /// <summary>
        /// Example: "Cart=Wood:20,BronzeNails:10" yields key Cart with
        /// [(Wood,20),(BronzeNails,10)]; an empty config leaves the table empty.
        /// </summary>
        public static void Parse(string config)
        {
            // Cleared first so vehicles removed from the setting stop refunding.
            _map.Clear();
            foreach (string part in config.Split(';'))
            {
                string[] kv = part.Split('=');
                // Skips segments without exactly one '=' or with a blank prefab, such as the empty
                // piece after a trailing ';'.
                if (kv.Length != 2 || kv[0].Trim().Length == 0) continue;
                var res = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>();
                foreach (string pair in kv[1].Split(','))
                {
                    string[] p = pair.Split(':');
                    // Keeps only item:integer pairs, so "Wood:x" or "Wood" is dropped silently;
                    // zero or negative counts are kept but SpawnDrop spawns nothing for them.
                    if (p.Length == 2 && int.TryParse(p[1].Trim(), out int n) && p[0].Trim().Length > 0)
                    {
                        string item = p[0].Trim();
                        // Renames config item names, e.g. AncientBark becomes ElderBark before
                        // storage.
                        if (ItemAliases.TryGetValue(item, out string alias))
                        {
                            VehicleRemovalPlugin.Log.LogInfo($"Псевдоним предмета: {item} -> {alias}");
                            item = alias;
                        }
                        res.Add(new System.Collections.Generic.KeyValuePair<string, int>(item, n));
                    }
                }
                // A vehicle with no valid pairs is not added, and a repeated prefab key takes the
                // later entry's list.
                if (res.Count > 0) _map[kv[0].Trim()] = res;
            }
            VehicleRemovalPlugin.Log.LogInfo($"Таблица материалов транспорта: {string.Join(", ", _map.Keys)}");
        }

        /// <summary>
        /// Returns null for unknown prefabs; otherwise returns the stored list itself, which the
        /// next Parse replaces.
        /// </summary>
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> Get(string prefabName) =>
            _map.TryGetValue(prefabName, out var list) ? list : null;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    internal static class Player_RemovePiece_Patch
    {
        // Ванильное имя станции, если у детали не задана своя
        private const string FallbackStationName = "$piece_workbench";

        /// <summary>
        /// Private field read by reflection; if it is not found, the removal effect is skipped.
        /// </summary>
        private static readonly System.Reflection.FieldInfo RemoveEffectsField =
            HarmonyLib.AccessTools.Field(typeof(Player), "m_removeEffects");

        /// <summary>
        /// Private method invoked by reflection; if it is not found, the stamina cost is zero.
        /// </summary>
        private static readonly System.Reflection.MethodInfo GetBuildStaminaMethod =
            HarmonyLib.AccessTools.Method(typeof(Player), "GetBuildStamina");

        /// <summary>
        /// A true __result means vanilla already removed something, so vehicles are handled only
        /// when it failed; exceptions are logged here rather than escaping into the patched call.
        /// </summary>
        private static void Postfix(Player __instance, bool __result)
        {
            if (__result) return;
            try
            {
                TryRemoveVehicle(__instance);
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError("[VehicleRemoval] Ошибка сноса транспорта: " + ex);
            }
        }

        /// <summary>
        /// The returned flag is not used by Postfix; false just means nothing was removed or a
        /// check refused with a message.
        /// </summary>
        private static bool TryRemoveVehicle(Player player)
        {
            GameCamera cam = GameCamera.instance;
            if (cam == null) return false;
            // 50-unit ray masked to the vehicle layer only, so ordinary build pieces are never hit
            // here.
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 50f,
                    LayerMask.GetMask("vehicle")))
                return false;
            // Piece цели напрямую, иначе вверх к Ship/Vagon
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            // Resolution order is Piece, then Ship, then Vagon; a ship that carries a Piece takes
            // the Piece path.
            GameObject target = piece != null ? piece.gameObject : null;
            if (target == null)
            {
                var vs = hit.collider.GetComponentInParent<Ship>();
                if (vs != null) target = vs.gameObject;
            }
            if (target == null)
            {
                var vc = hit.collider.GetComponentInParent<Vagon>();
                if (vc != null) target = vc.gameObject;
            }
            if (target == null) return false;
            // m_canBeRemoved applies only to Piece targets; Ship and Vagon targets skip this
            // check.
            if (piece != null && !piece.m_canBeRemoved) return false;
            if (Location.IsInsideNoBuildLocation(target.transform.position))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_nobuildzone");
                return false;
            }
            if (!PrivateArea.CheckAccess(target.transform.position, 0f, true, false))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return false;
            }
            // Station check runs before the piece's own CanBeRemoved, so a missing station reports
            // $msg_missingstation first.
            if (!CheckStationInRange(player, piece)) return false;
            if (piece != null && !piece.CanBeRemoved())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
                return false;
            }
            // Looked up again from the collider so a Ship without a Piece still gets its own
            // CanBeRemoved check.
            Ship ship = hit.collider.GetComponentInParent<Ship>();
            if (piece == null && ship != null && !ship.CanBeRemoved())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
                return false;
            }
            ZNetView nview = target.GetComponent<ZNetView>();
            // No network view, or an invalid one, is treated as local and owned.
            bool owned = nview == null || !nview.IsValid();
            if (!owned)
            {
                nview.ClaimOwnership();
                // Ownership is taken from IsOwner after the claim, so drops happen only when this
                // client actually holds the object.
                owned = nview.IsOwner();
            }
            // Груз возвращается только владельцу
            if (owned) DropVehicleCargo(target);
            // Raised 0.3 above the hit point so refunds spawn just above the surface.
            Vector3 dropPoint = hit.point + Vector3.up * 0.3f;
            if (owned)
            {
                if (piece != null) DropPieceResources(piece, dropPoint);
                else DropRecipeResources(target, dropPoint);
            }
            var effects = RemoveEffectsField?.GetValue(player) as EffectList;
            if (effects != null)
                effects.Create(target.transform.position, target.transform.rotation, target.transform, 1f, -1, player.GetZDOID());
            // Costs the same build stamina as vanilla removal.
            float stamina = GetBuildStaminaMethod != null ? (float)GetBuildStaminaMethod.Invoke(player, null) : 0f;
            player.UseStamina(stamina);
            player.AddNoise(50f);
            player.FaceLookDirection();
            if (owned)
            {
                // Destroyed only after cargo and materials have been spawned.
                ZNetScene.instance.Destroy(target);
                player.Message(MessageHud.MessageType.TopLeft, "Транспорт разобран — материалы возвращены");
            }
            else
            {
                // Не-владелец разрушает транспорт через WearNTear
                var wnt = target.GetComponent<WearNTear>();
                if (wnt == null) return false;
                wnt.Remove(false);
                player.Message(MessageHud.MessageType.TopLeft, "Транспорт уничтожен — материалы в обломках");
            }
            VehicleRemovalPlugin.Log.LogInfo($"Разобран транспорт: префаб={Utils.GetPrefabName(target)}, объект={target.name}" +
                                             (piece != null ? " (Piece, стоимость из m_resources)" : " (без Piece)"));
            return true;
        }

        // Станция в радиусе: Piece.m_craftingStation при наличии, иначе ванильный "$piece_workbench"
        private static bool CheckStationInRange(Player player, Piece piece)
        {
            // Both the config switch and the NoWorkbench world key bypass the station requirement.
            if (!VehicleRemovalPlugin.RequireWorkbench.Value) return true;
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return true;
            // Example: a Piece with no m_craftingStation, or no Piece at all as with a bare Vagon,
            // checks for "$piece_workbench".
            string name = piece != null && piece.m_craftingStation != null ? piece.m_craftingStation.m_name : FallbackStationName;
            if (CraftingStation.HaveBuildStationInRange(name, player.transform.position) != null) return true;
            VehicleRemovalPlugin.Log.LogInfo($"Снос отменён: нет станции {name} в радиусе");
            player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }

        private static void DropVehicleCargo(GameObject target)
        {
            // Private method looked up on every call; without it cargo is left in place with a
            // warning.
            var dropAll = AccessTools.Method(typeof(Container), "DropAllItems");
            if (dropAll == null)
            {
                VehicleRemovalPlugin.Log.LogWarning("Container.DropAllItems не найден — груз мог пропасть");
                return;
            }
            int containers = 0, stacks = 0;
            // Including inactive children so containers on disabled sub-objects are also emptied.
            foreach (var c in target.GetComponentsInChildren<Container>(true))
            {
                var inv = c.GetInventory();
                if (inv == null) continue;
                // Counted before dropping; the logged stack total is the sum of these counts over
                // non-empty containers.
                int n = inv.NrOfItems();
                if (n == 0) continue;
                dropAll.Invoke(c, null);
                containers++;
                stacks += n;
            }
            if (containers > 0) VehicleRemovalPlugin.Log.LogInfo($"Груз возвращён: контейнеров {containers}, стаков {stacks}");
        }

        // Стоимость Piece из m_resources (только возвращаемые позиции)
        private static void DropPieceResources(Piece piece, Vector3 dropPoint)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            int drops = 0;
            foreach (var req in piece.m_resources)
            {
                // Only recoverable entries with a positive amount are refunded, matching what
                // piece removal returns.
                if (req == null || req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
                SpawnDrop(db, Utils.GetPrefabName(req.m_resItem.name), req.m_amount, dropPoint);
                drops++;
            }
            VehicleRemovalPlugin.Log.LogInfo($"Стоимость Piece {Utils.GetPrefabName(piece.gameObject)}: возвращено позиций {drops}");
        }

        // Второй приоритет: рецепт транспорта, затем конфиг
        private static void DropRecipeResources(GameObject target, Vector3 dropPoint)
        {
            ObjectDB db = ObjectDB.instance;
            string prefab = Utils.GetPrefabName(target);
            if (db == null || string.IsNullOrEmpty(prefab)) return;

            // Priority is a matching recipe, then the config table; the diagnostic log runs only
            // when both give nothing.
            Recipe recipe = FindRecipe(db, prefab);
            if (recipe != null)
            {
                DropFromRecipe(db, recipe, dropPoint, prefab);
                return;
            }
            if (DropFromConfig(db, prefab, dropPoint)) return;
            LogRecipeDiagnostics(db, prefab);
            VehicleRemovalPlugin.Log.LogWarning($"Материалы для {prefab} не возвращены: рецепта нет и в VehicleMaterials пусто");
        }

        private static void DropFromRecipe(ObjectDB db, Recipe found, Vector3 dropPoint, string prefabName)
        {
            int drops = 0;
            foreach (var req in found.m_resources)
            {
                // Unlike the Piece path, there is no m_recover filter here; every positive recipe
                // entry is refunded.
                if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
                string itemPrefab = Utils.GetPrefabName(req.m_resItem.name);
                SpawnDrop(db, itemPrefab, req.m_amount, dropPoint);
                drops++;
            }
            VehicleRemovalPlugin.Log.LogInfo($"Рецепт {prefabName}: материалов возвращено позиций {drops}");
        }

        private static bool DropFromConfig(ObjectDB db, string prefabName, Vector3 dropPoint)
        {
            var res = VehicleRemovalState.Get(prefabName);
            // Returns false so the caller can fall through to diagnostics when the prefab has no
            // config entry.
            if (res == null || res.Count == 0) return false;
            foreach (var kv in res)
                SpawnDrop(db, kv.Key, kv.Value, dropPoint);
            VehicleRemovalPlugin.Log.LogInfo($"Материалы из конфига для {prefabName}: {res.Count} позиций");
            return true;
        }

        // Стак делится по m_maxStackSize
        private static void SpawnDrop(ObjectDB db, string itemName, int amount, Vector3 position)
        {
            // Items missing from ObjectDB are skipped with a warning, and the other refunds still
            // spawn.
            GameObject prefab = db.GetItemPrefab(itemName);
            if (prefab == null)
            {
                VehicleRemovalPlugin.Log.LogWarning($"Предмет для возврата не найден в ObjectDB: {itemName}");
                return;
            }
            int remaining = amount;
            // Splits the amount into stacks; e.g. 120 with a max stack of 50 spawns 50, 50 and 20.
            while (remaining > 0)
            {
                GameObject go = Object.Instantiate(prefab, position, Quaternion.identity);
                ItemDrop drop = go.GetComponent<ItemDrop>();
                drop.SetStack(Mathf.Min(remaining, drop.m_itemData.m_shared.m_maxStackSize));
                ItemDrop.OnCreateNew(drop, false);
                // Subtracts the stack actually set on the drop, not the requested amount.
                remaining -= drop.m_itemData.m_stack;
            }
            VehicleRemovalPlugin.Log.LogInfo($"Возврат: {itemName} x{amount}");
        }

        /// <summary>
        /// Tries exact passes in order and returns the first hit; a substring match on the recipe
        /// name is used only when every exact pass fails.
        /// </summary>
        private static Recipe FindRecipe(ObjectDB db, string prefabName)
        {
            // 1. Результат рецепта — предмет с этим префабом
            foreach (var recipe in db.m_recipes)
            {
                if (recipe == null || recipe.m_item == null) continue;
                if (recipe.m_item.gameObject.name == prefabName) return recipe;
            }
            // Remembers only the first recipe whose name contains the prefab name, compared in
            // lower case.
            Recipe substring = null;
            string expected = "Recipe_" + prefabName;
            foreach (var recipe in db.m_recipes)
            {
                if (recipe == null) continue;
                // 2. Рецепты с именем Recipe_<префаб>
                if (string.Equals(recipe.name, expected, System.StringComparison.OrdinalIgnoreCase)) return recipe;
                // 3. Подстрока — только если строгие проходы провалились
                if (substring == null && recipe.name != null &&
                    recipe.name.ToLowerInvariant().Contains(prefabName.ToLowerInvariant()))
                    substring = recipe;
            }
            // Matches recipes whose crafted item shares the same shared item data as the prefab's
            // ItemDrop.
            var itemDrop = db.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>();
            if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
            {
                var shared = itemDrop.m_itemData.m_shared;
                foreach (var recipe in db.m_recipes)
                {
                    if (recipe == null || recipe.m_item == null) continue;
                    if (recipe.m_item.m_itemData != null && recipe.m_item.m_itemData.m_shared == shared) return recipe;
                }
            }
            // 5. Имя префаба предмета без учёта регистра
            foreach (var recipe in db.m_recipes)
            {
                if (recipe == null || recipe.m_item == null) continue;
                if (string.Equals(recipe.m_item.name, prefabName, System.StringComparison.OrdinalIgnoreCase)) return recipe;
            }
            return substring;
        }

        private static void LogRecipeDiagnostics(ObjectDB db, string prefabName)
        {
            // Counts only recipes with a result item and lists at most 10 result names containing
            // the prefab name, to help fill VehicleMaterials.
            int total = 0;
            var candidates = new System.Collections.Generic.List<string>();
            string needle = prefabName.ToLowerInvariant();
            foreach (var recipe in db.m_recipes)
            {
                if (recipe == null || recipe.m_item == null) continue;
                total++;
                string n = recipe.m_item.gameObject.name;
                if (candidates.Count < 10 && n.ToLowerInvariant().Contains(needle))
                    candidates.Add(n);
            }
            var item = db.GetItemPrefab(prefabName);
            VehicleRemovalPlugin.Log.LogWarning(
                $"Рецепт для {prefabName} не найден. Рецептов всего: {total}; кандидаты по подстроке: [{string.Join(", ", candidates)}]; предмет {prefabName} в ObjectDB: {(item != null ? "ЕСТЬ" : "НЕТ")}");
        }
    }
}
