// Пример: роль BepInEx и игры на стенд-инах из stubs/ — загрузка плагина, сцена, снос обоих транспортов молотом.
using System;
using UnityEngine;
using VehicleRemoval;

// The plugin is added before Scene.Lay, which then destroys every existing object, this manager
// included.
new GameObject("BepInEx_Manager").AddComponent<VehicleRemovalPlugin>();
Player player = Scene.Lay();

GameObject cart = Scene.Vehicle("Cart", new Vector3(0f, 0f, 10f));
cart.AddComponent<Vagon>();
Scene.Cargo(cart, "Resin", 15);

GameObject ship = Scene.Vehicle("Karve", new Vector3(10f, 0f, 0f));
ship.AddComponent<Ship>();
// DeerHide has m_recover false, unlike the other two costs.
ship.AddComponent<Piece>().m_resources = new[]
    { Scene.Cost("FineWood", 80), Scene.Cost("DeerHide", 10, recover: false), Scene.Cost("BronzeNails", 30) };

Console.WriteLine("-- Молот: снос повозки Cart (без Piece, материалы из VehicleMaterials) --");
// From the camera at the origin, +Z points at the cart at z=10, and +X, set below, points at the
// Karve at x=10.
Scene.Aim(new Vector3(0f, 0f, 1f));
player.RemovePiece();

Console.WriteLine("-- Молот: снос корабля Karve (Piece.m_resources) --");
Scene.Aim(new Vector3(1f, 0f, 0f));
player.RemovePiece();

Console.WriteLine("-- Предметы в мире --");
foreach (string drop in Scene.Drops()) Console.WriteLine("  " + drop);
