// Сцена для примера и тестов: то, что в игре кладёт мир Valheim, здесь кладётся на стенд-инах из stubs/.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class Scene
{
    // Предметы, которые называет VehicleMaterials по умолчанию
    private static readonly string[] Items =
        { "Wood", "BronzeNails", "GreyDwarfEye", "Resin", "FineWood", "DeerHide", "IronNails", "ElderBark" };

    // Мир заново: ObjectDB с предметами, камера и игрок в начале координат, верстак рядом
    public static Player Lay()
    {
        // Everything from an earlier run is removed first, including the old ObjectDB prefabs.
        foreach (Transform t in Object.FindObjectsOfType<Transform>()) Object.Destroy(t.gameObject);
        var world = new GameObject("World");
        world.AddComponent<ZNetScene>();
        world.AddComponent<ZoneSystem>();
        ObjectDB db = world.AddComponent<ObjectDB>();
        foreach (string item in Items)
        {
            var prefab = new GameObject(item);
            // With a stack limit of 50, large returns split: FineWood 80 drops as stacks of 50 and
            // 30.
            prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 50;
            db.m_items.Add(prefab);
        }
        new GameObject("GameCamera").AddComponent<GameCamera>();
        // The workbench sits 2 units from the player, so the plugin's default station check has
        // one nearby.
        Station("$piece_workbench", new Vector3(2f, 0f, 0f));
        return new GameObject("Player").AddComponent<Player>();
    }

    public static CraftingStation Station(string name, Vector3 position)
    {
        var station = new GameObject(name).AddComponent<CraftingStation>();
        station.m_name = name;
        station.transform.position = position;
        return station;
    }

    // Транспорт слоя vehicle с коллайдером 2x2x2
    public static GameObject Vehicle(string name, Vector3 position)
    {
        var vehicle = new GameObject(name) { layer = LayerMask.NameToLayer("vehicle") };
        vehicle.transform.position = position;
        // The box reaches one unit each way. A cart at z 10 is hit at z 9 by a ray from the origin
        // along +z.
        vehicle.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
        vehicle.AddComponent<ZNetView>();
        vehicle.AddComponent<WearNTear>();
        return vehicle;
    }

    // Груз в дочернем контейнере транспорта
    public static void Cargo(GameObject vehicle, string item, int amount)
    {
        var hold = new GameObject("Container");
        // The container is a child, so the plugin reaches it through GetComponentsInChildren.
        hold.transform.parent = vehicle.transform;
        hold.AddComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
    }

    /// <summary>
    /// Call Lay first and use an item from Items.
    /// </summary>
    public static Piece.Requirement Cost(string item, int amount, bool recover = true) =>
        new Piece.Requirement
        {
            m_resItem = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(),
            m_amount = amount,
            m_recover = recover,
        };

    public static void Aim(Vector3 direction) => GameCamera.instance.transform.forward = direction;

    // Предметы, лежащие в мире (не префабы ObjectDB), как "Предмет xN"
    public static IEnumerable<string> Drops() =>
        Object.FindObjectsOfType<ItemDrop>()
            .Where(d => !ObjectDB.instance.m_items.Contains(d.gameObject))
            .Select(d => $"{Utils.GetPrefabName(d.gameObject)} x{d.m_itemData.m_stack}");
}
