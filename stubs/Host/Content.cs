// Stand-in content: the game's prefabs the mod touches, named as the game names them (host stand-in, not the game's code).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    public static class Content
    {
        public static readonly string[] Bosses = { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };

        public static List<GameObject> Build()
        {
            var all = new List<GameObject>();
            var items = new Dictionary<string, ItemDrop>();

            ItemDrop Item(string name, string shared, int maxStack)
            {
                var go = new GameObject(name);
                var drop = go.AddComponent<ItemDrop>();
                drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = shared, m_maxStackSize = maxStack };
                drop.m_itemData.m_dropPrefab = go;
                all.Add(go);
                return items[name] = drop;
            }

            GameObject Chest(string name, string label, int w, int h, Container.PrivacySetting privacy, bool piece = true)
            {
                var go = new GameObject(name);
                var c = go.AddComponent<Container>();
                c.m_width = w; c.m_height = h; c.m_privacy = privacy; c.m_checkGuardStone = piece;
                if (piece) go.AddComponent<Piece>().m_name = label;
                all.Add(go);
                return go;
            }

            Item("Wood", "$item_wood", 50);
            Item("Stone", "$item_stone", 50);
            Item("Coal", "$item_coal", 50);
            Item("CopperOre", "$item_copperore", 50);
            Item("Copper", "$item_copper", 50);
            Item("TinOre", "$item_tinore", 50);
            Item("Tin", "$item_tin", 50);
            Item("Resin", "$item_resin", 50);
            Item("Raspberry", "$item_raspberries", 50);
            Item("Mushroom", "$item_mushroom", 50);
            Item("SwordBronze", "$item_sword_bronze", 1);

            Chest("piece_chest_wood", "$piece_chestwood", 5, 2, Container.PrivacySetting.Public);
            Chest("piece_chest", "$piece_chest", 6, 4, Container.PrivacySetting.Public);
            Chest("piece_chest_private", "$piece_chestprivate", 5, 2, Container.PrivacySetting.Private);
            Chest("piece_chest_blackmetal", "$piece_chest_blackmetal", 8, 4, Container.PrivacySetting.Public);
            Chest("Karve", "$ship_karve_cargo", 2, 2, Container.PrivacySetting.Public).AddComponent<Ship>();
            Chest("Player_tombstone", "$piece_tombstone", 8, 4, Container.PrivacySetting.Public, piece: false).AddComponent<TombStone>();

            var ward = new GameObject("guard_stone");
            ward.AddComponent<PrivateArea>().m_radius = 32f;
            ward.AddComponent<Piece>().m_name = "$piece_guardstone";
            all.Add(ward);

            var bench = new GameObject("piece_workbench");
            var station = bench.AddComponent<CraftingStation>();
            station.m_rangeBuild = 20f;
            bench.AddComponent<Piece>().m_name = "$piece_workbench";
            all.Add(bench);

            Smelter Smelter(string name, string label, ItemDrop fuel, int maxOre, int maxFuel, params (string from, string to)[] conv)
            {
                var go = new GameObject(name);
                var s = go.AddComponent<Smelter>();
                s.m_fuelItem = fuel; s.m_maxOre = maxOre; s.m_maxFuel = maxFuel;
                // Only the input item of each conversion pair is stored and the output name is
                // ignored, while the game's smelter conversions also name their output item.
                foreach (var (from, to) in conv) s.m_conversion.Add(new Smelter.ItemConversion { m_from = items[from] });
                go.AddComponent<Piece>().m_name = label;
                all.Add(go);
                return s;
            }
            Smelter("charcoal_kiln", "$piece_charcoalkiln", null, 25, 0, ("Wood", "Coal"));
            Smelter("smelter", "$piece_smelter", items["Coal"], 10, 20, ("CopperOre", "Copper"), ("TinOre", "Tin"));

            var fire = new GameObject("fire_pit");
            var fp = fire.AddComponent<Fireplace>();
            fp.m_fuelItem = items["Wood"]; fp.m_maxFuel = 10f;
            fire.AddComponent<Piece>().m_name = "$piece_firepit";
            all.Add(fire);

            void Pickable(string name, string item, int amount)
            {
                var go = new GameObject(name);
                var p = go.AddComponent<Pickable>();
                p.m_itemPrefab = items[item].gameObject; p.m_amount = amount;
                all.Add(go);
            }
            Pickable("Pickable_Mushroom", "Mushroom", 1);
            Pickable("RaspberryBush", "Raspberry", 1);

            var tc = new GameObject("_TerrainCompiler");
            tc.AddComponent<TerrainComp>();
            all.Add(tc);

            var player = new GameObject("Player");
            player.AddComponent<Character>();
            all.Add(player);

            foreach (string boss in Bosses)
            {
                var go = new GameObject(boss);
                var c = go.AddComponent<Character>();
                c.m_defeatSetGlobalKey = "defeated_" + boss.ToLowerInvariant().Replace("_", "");
                all.Add(go);
            }
            return all;
        }

        // A fresh ItemData of an item prefab in the running ZNetScene, with the stack given.
        public static ItemDrop.ItemData CreateItem(string prefabName, int stack = 1, int quality = 1)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) throw new ArgumentException("not an item prefab: " + prefabName);
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            return item;
        }

        // The name the game shows for an item prefab, e.g. "$item_wood".
        public static string SharedName(string prefabName) => CreateItem(prefabName).m_shared.m_name;
    }
}
