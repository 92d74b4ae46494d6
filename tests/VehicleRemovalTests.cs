/*
 * Runs xUnit tests of the vehicle removal plugin against the stub scene. The static constructor
 * writes a config file with a preset materials table, loads the plugin once and keeps its console
 * output. Each test instance then rebuilds the world with Scene.Lay, resets RequireWorkbench to
 * true and sends console output to its own writer. Most tests put a vehicle on the default camera
 * ray, call Player.RemovePiece, whose postfix handles vehicles, and check what is left, what
 * dropped and what was printed. Parallel runs are disabled because the scene, the console and the
 * config file are shared.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VehicleRemoval;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class VehicleRemovalTests
{
    /// <summary>
    /// The path the stub BaseUnityPlugin builds from the plugin GUID, so the preset written here is
    /// what the plugin's config reads.
    /// </summary>
    private const string ConfigPath = "BepInEx/config/frost.vehicleremoval.cfg";
    /// <summary>
    /// Static, so every test instance sees the output of the single load.
    /// </summary>
    private static readonly string LoadLog;
    private readonly StringWriter _out = new StringWriter();
    /// <summary>
    /// The field initializer runs before the constructor body, so each test starts from a fresh
    /// world: the camera is at the origin facing +Z and a workbench stands at (2,0,0).
    /// </summary>
    private readonly Player _player = Scene.Lay();

    // Плагин грузится один раз, как в BepInEx; в файле конфига уже стоит своя таблица
    static VehicleRemovalTests()
    {
        // The file must exist before the plugin is added, because ConfigFile reads it only in its
        // constructor.
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText(ConfigPath, "[VehicleRemoval]\nVehicleMaterials = Cart=Wood:7\n");
        var log = new StringWriter();
        // Redirected before AddComponent, which runs Awake at once, so the load messages land in
        // LoadLog.
        Console.SetOut(log);
        new GameObject("BepInEx_Manager").AddComponent<VehicleRemovalPlugin>();
        LoadLog = log.ToString();
    }

    public VehicleRemovalTests()
    {
        // The static entry survives between tests, so this undoes any test that turned it off; in
        // the stub each set also rewrites the config file and raises SettingChanged.
        VehicleRemovalPlugin.RequireWorkbench.Value = true;
        // Each test gets its own writer, so the assertions on _out see only that test's output.
        Console.SetOut(_out);
    }

    private static GameObject Ship(bool withPiece = true)
    {
        // On the default camera ray: the 2x2x2 box spans z 9..11, so the ray hits it at distance
        // 9, within the 50 limit.
        GameObject ship = Scene.Vehicle("Karve", new Vector3(0f, 0f, 10f));
        ship.AddComponent<Ship>();
        if (withPiece)
            ship.AddComponent<Piece>().m_resources = new[] { Scene.Cost("FineWood", 120), Scene.Cost("Resin", 5, recover: false) };
        return ship;
    }

    private static void Cart() => Scene.Vehicle("Cart", new Vector3(0f, 0f, 10f)).AddComponent<Vagon>();

    private static string Drops() => string.Join(", ", Scene.Drops());

    [Fact]
    public void Load_KeepsFileValue_WritesBothKeys_PatchesRemovePieceOnce()
    {
        // The newline right after Cart shows the loaded table holds only the preset Cart row, so
        // the file value beat the default.
        Assert.Contains("Таблица материалов транспорта: Cart" + Environment.NewLine, LoadLog);
        Assert.EndsWith("VehicleRemoval 1.6.0 загружен" + Environment.NewLine, LoadLog);
        string file = File.ReadAllText(ConfigPath);
        Assert.Contains("VehicleMaterials = ", file);
        Assert.Contains("RequireWorkbench = True", file);
        // A single postfix shows that loading patched RemovePiece exactly once.
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "RemovePiece")).Postfixes);
    }

    [Fact]
    public void MaterialsTable_ReparsedOnChange_AliasAndCase_MalformedPartsSkipped()
    {
        // Worked table: the cart row keeps Wood:2, and AncientBark:3 comes back as ElderBark:3.
        // Nails (no amount), Resin:x (not a number) and :4 (no item) are skipped, "=Wood:1" has no
        // vehicle name, "Raft=" has no items and "Karve" has no '='. The lookup with CART shows
        // names match regardless of case.
        VehicleRemovalPlugin.VehicleMaterials.Value = "cart=Wood:2,AncientBark:3,Nails,Resin:x,:4;=Wood:1;Raft=;Karve";
        var cart = VehicleRemovalState.Get("CART");
        Assert.Equal("Wood:2, ElderBark:3", string.Join(", ", cart.Select(kv => kv.Key + ":" + kv.Value)));
        // Only cart is listed, so rows with no vehicle name or no valid items are dropped whole.
        Assert.Contains("Таблица материалов транспорта: cart" + Environment.NewLine, _out.ToString());
    }

    [Fact]
    public void PieceVehicle_DropsCargoAndRecoverableCostInMaxStacks_AndIsDestroyed()
    {
        Scene.Cargo(Ship(), "DeerHide", 4);
        _player.RemovePiece();
        Assert.Empty(Object.FindObjectsOfType<Ship>());
        // Cargo DeerHide x4 comes out first, then the recoverable FineWood 120 split into max
        // stacks of 50 (50, 50, 20); Resin has m_recover false and gives nothing.
        Assert.Equal("DeerHide x4, FineWood x50, FineWood x50, FineWood x20", Drops());
        Assert.Contains("[TopLeft] Транспорт разобран — материалы возвращены", _out.ToString());
        // Stamina falls by the 10 of m_buildStamina, from 100 to 90.
        Assert.Equal((90f, 50f), (_player.m_stamina, _player.m_noise));
    }

    [Theory]
    [InlineData("Cart=Wood:20,Missing:1", "Wood x20", "Предмет для возврата не найден в ObjectDB: Missing")]
    [InlineData("Raft=Wood:20", "", "Рецепт для Cart не найден")]
    public void VehicleWithoutPiece_NoRecipe_TakesTable_ElseDropsNothingAndWarns(string table, string drops, string warning)
    {
        // The cart has no Piece and no recipe, so the table decides. The first case drops Wood x20
        // and warns about Missing; the second has no Cart row, so nothing drops and a
        // missing-recipe warning is printed. The cart is destroyed in both cases.
        VehicleRemovalPlugin.VehicleMaterials.Value = table;
        Cart();
        _player.RemovePiece();
        Assert.Empty(Object.FindObjectsOfType<Vagon>());
        Assert.Equal(drops, Drops());
        Assert.Contains(warning, _out.ToString());
    }

    [Theory]
    [InlineData(true, "BronzeNails x3")]
    [InlineData(false, "Resin x1")]
    public void VehicleWithoutPiece_RecipeBeatsTable_ExactRecipeBeatsSubstring(bool exact, string drops)
    {
        VehicleRemovalPlugin.VehicleMaterials.Value = "Cart=Wood:20";
        // Recipe_CartWheel only contains Cart as a substring, yet it still beats the table's
        // Wood:20, giving Resin x1. The exact Recipe_Cart is added after it and still wins with
        // BronzeNails x3, so the preference does not depend on list order.
        ObjectDB.instance.m_recipes.Add(new Recipe { name = "Recipe_CartWheel", m_resources = new[] { Scene.Cost("Resin", 1) } });
        if (exact)
            ObjectDB.instance.m_recipes.Add(new Recipe { name = "Recipe_Cart", m_resources = new[] { Scene.Cost("BronzeNails", 3) } });
        Cart();
        _player.RemovePiece();
        Assert.Equal(drops, Drops());
    }

    [Theory]
    [InlineData("nobuildzone", true)]
    [InlineData("privatezone", true)]
    [InlineData("missingstation", true)]
    [InlineData("cantremovenow", true)]
    [InlineData("cantremovenow", false)]
    public void Refusal_KeepsVehicleAndTellsPlayer(string reason, bool withPiece)
    {
        GameObject ship = Ship(withPiece);
        // The guard stands on the ship: a Location of radius 20 or a PrivateArea of radius 32
        // covers it.
        var guard = new GameObject("guard");
        guard.transform.position = ship.transform.position;
        if (reason == "nobuildzone") guard.AddComponent<Location>();
        if (reason == "privatezone") guard.AddComponent<PrivateArea>();
        if (reason == "missingstation")
            ship.GetComponent<Piece>().m_craftingStation = Scene.Station("$piece_stonecutter", new Vector3(0f, 0f, 100f));
        // A player on board makes Ship.CanBeRemoved false, which refuses even a ship without a
        // Piece.
        if (reason == "cantremovenow") ship.GetComponent<Ship>().m_players.Add(_player);
        _player.RemovePiece();
        Assert.Single(Object.FindObjectsOfType<Ship>());
        Assert.Empty(Scene.Drops());
        // Each refusal prints a Center message named $msg_ followed by the reason, and neither the
        // ship nor any drop is touched.
        Assert.Contains("[Center] $msg_" + reason, _out.ToString());
    }

    [Fact]
    public void NoVehicleUnderCrosshair_OrPieceNotRemovable_NothingHappensSilently()
    {
        GameObject ship = Ship();
        // Along +X the ray misses the ship's box at z 9..11, and the workbench has no collider, so
        // nothing is hit.
        Scene.Aim(new Vector3(1f, 0f, 0f));
        _player.RemovePiece();
        // The second aim hits the ship, but its Piece is marked not removable; neither attempt may
        // print anything.
        ship.GetComponent<Piece>().m_canBeRemoved = false;
        Scene.Aim(new Vector3(0f, 0f, 1f));
        _player.RemovePiece();
        Assert.Single(Object.FindObjectsOfType<Ship>());
        Assert.Equal("", _out.ToString());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void NoStationNeeded_WithNoWorkbenchKey_OrRequireWorkbenchOff(bool worldKey)
    {
        // Removes the only workbench Scene.Lay placed; Single throws if there is not exactly one.
        Object.Destroy(Object.FindObjectsOfType<CraftingStation>().Single().gameObject);
        if (worldKey) ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoWorkbench);
        else VehicleRemovalPlugin.RequireWorkbench.Value = false;
        Ship();
        _player.RemovePiece();
        Assert.Empty(Object.FindObjectsOfType<Ship>());
    }

    [Fact]
    public void VanillaRemovalOfAPiece_LeavesVehicleAlone()
    {
        Ship();
        // The wall on the piece layer at z=5 has a 1x1x1 box spanning z 4.5..5.5, so it sits
        // between the camera and the ship.
        var wall = new GameObject("wall") { layer = LayerMask.NameToLayer("piece") };
        wall.transform.position = new Vector3(0f, 0f, 5f);
        wall.AddComponent<BoxCollider>();
        wall.AddComponent<Piece>();
        Assert.True(_player.RemovePiece());
        // The Piece that remains is the ship's own, so only the wall went, and the postfix left
        // the vehicle alone.
        Assert.Single(Object.FindObjectsOfType<Piece>());
        Assert.Single(Object.FindObjectsOfType<Ship>());
        Assert.Empty(Scene.Drops());
    }
}
