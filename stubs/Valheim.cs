// Стенд-ин (stand-in) для классов игры Valheim (assembly_valheim): самой игры здесь нет. Только то, что вызывают
// плагин, пример и тесты; ответы считаются по сцене, которую кладёт вызывающий.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class Player : MonoBehaviour
{
    private EffectList m_removeEffects = new EffectList();
    public float m_buildStamina = 10f;
    public float m_stamina = 100f;
    public float m_noise;

    // Ванильный снос молотом: деталь слоя piece под прицелом
    public bool RemovePiece()
    {
        Transform cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, LayerMask.GetMask("piece"))) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null || !piece.m_canBeRemoved || !piece.CanBeRemoved()) return false;
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    private float GetBuildStamina() => m_buildStamina;

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");

    public void UseStamina(float v) => m_stamina -= v;

    public void AddNoise(float range) => m_noise = Math.Max(m_noise, range);

    public void FaceLookDirection() => transform.forward = GameCamera.instance.transform.forward;

    public ZDOID GetZDOID() => default;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }

    private void Awake() => instance = this;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

public class Piece : MonoBehaviour
{
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    // Деталь-корабль нельзя снести, пока кто-то на борту
    public bool CanBeRemoved()
    {
        Ship ship = gameObject.GetComponent<Ship>();
        return ship == null || ship.CanBeRemoved();
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class Ship : MonoBehaviour
{
    public readonly List<Player> m_players = new List<Player>();

    public bool CanBeRemoved() => m_players.Count == 0;
}

public class Vagon : MonoBehaviour { }

// Каждая локация стенда запрещает строительство в своём радиусе
public class Location : MonoBehaviour
{
    public float m_exteriorRadius = 20f;

    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        Object.FindObjectsOfType<Location>().Any(l => Vector3.Distance(l.transform.position, point) < l.m_exteriorRadius);
}

// Обереги стенда чужие: игрок в их список не внесён
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;

    /// <summary>
    /// The flash and wardCheck arguments are ignored.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) =>
        !Object.FindObjectsOfType<PrivateArea>().Any(a => Vector3.Distance(a.transform.position, point) < a.m_radius + radius);
}

// Как в игре: заявка на владение исполняется сразу
public class ZNetView : MonoBehaviour
{
    private bool m_owner;

    /// <summary>
    /// Stays true after the object is destroyed, while the game's version turns false once the
    /// view's network object is gone.
    /// </summary>
    public bool IsValid() => gameObject != null;

    public void ClaimOwnership() => m_owner = true;

    public bool IsOwner() => m_owner;
}

public struct ZDOID { }

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    /// <summary>
    /// Ignores baseParent, scale, variant and source, so effects are neither parented nor scaled as
    /// in the game.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID source) =>
        m_effectPrefabs.Select(p => Object.Instantiate(p, basePos, baseRot)).ToArray();
}

public class WearNTear : MonoBehaviour
{
    /// <summary>
    /// Ignores blockDrop and drops nothing, only destroying the object; in the game, removal
    /// through WearNTear also drops the piece's resources unless the drop is blocked.
    /// </summary>
    public void Remove(bool blockDrop) => ZNetScene.instance.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    private void Awake() => instance = this;

    public new void Destroy(GameObject go) => Object.Destroy(go);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    // Имя префаба без суффикса копии "(Clone)"
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf('(');
        return (i < 0 ? name : name.Substring(0, i)).Trim();
    }
}

public enum GlobalKeys
{
    NoWorkbench,
}

public class ZoneSystem : MonoBehaviour
{
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public static ZoneSystem instance { get; private set; }

    private void Awake() => instance = this;

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);

    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20f;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        Object.FindObjectsOfType<CraftingStation>()
            .FirstOrDefault(s => s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    // Весь груз выпадает предметами в мир, инвентарь пустеет
    private void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.m_inventory)
            Object.Instantiate(item.m_dropPrefab, transform.position + Vector3.up, Quaternion.identity)
                .GetComponent<ItemDrop>().SetStack(item.m_stack);
        m_inventory.m_inventory.Clear();
    }
}

public class Inventory
{
    internal readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public int NrOfItems() => m_inventory.Count;

    public void AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        m_inventory.Add(item);
    }
}

public class ObjectDB : MonoBehaviour
{
    public readonly List<GameObject> m_items = new List<GameObject>();
    public readonly List<Recipe> m_recipes = new List<Recipe>();

    public static ObjectDB instance { get; private set; }

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public void SetStack(int stack) => m_itemData.m_stack = stack;

    // Новый предмет в мире связывается со своим префабом в ObjectDB
    public static void OnCreateNew(ItemDrop item, bool fromLoad) =>
        item.m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(item.gameObject));

    internal override Component Copy()
    {
        var copy = (ItemDrop)base.Copy();
        copy.m_itemData = m_itemData.Clone();
        return copy;
    }

    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public class SharedData
    {
        public int m_maxStackSize = 1;
    }
}
