using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace Wonderland.Subsystems.Storage
{
    /// <summary>Items the server had nowhere to put, kept where they were left until a player claims them
    /// back as ground stacks. One file per world, rewritten on every change.</summary>
    public static class ItemCache
    {
        private sealed class Entry
        {
            public float X, Y, Z;
            public string Prefab = "";
            public int Stack, Quality, WorldLevel;
            public long CrafterId;
            public string CrafterName = "";
            public string Tag = "";
        }

        private static List<Entry> _entries = new List<Entry>();
        private static string _loadedFrom;

        /// <summary>Keeps the stack at the position; the tag says who and why, for the log and the file.</summary>
        public static void Store(Vector3 at, ItemDrop.ItemData item, string tag)
        {
            Load();
            _entries.Add(new Entry
            {
                X = at.x, Y = at.y, Z = at.z, Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "",
                Stack = item.m_stack, Quality = item.m_quality, WorldLevel = item.m_worldLevel,
                CrafterId = item.m_crafterID, CrafterName = item.m_crafterName ?? "", Tag = tag ?? "",
            });
            Save();
            WonderlandDebug.LogInfo($"[ItemCache] kept {item.m_stack} {item.m_shared.m_name} at {at:F0} ({tag}).");
        }

        /// <summary>Cached stacks and items within the radius of the position; radius -1 means any range.</summary>
        public static (int stacks, int items) GetSummary(Vector3 at, float radius)
        {
            Load();
            int stacks = 0, items = 0;
            foreach (Entry e in _entries)
            {
                if (!Within(e, at, radius)) continue;
                stacks++;
                items += e.Stack;
            }
            return (stacks, items);
        }

        /// <summary>Hands the cached stacks within the radius (-1: any) back as ground stacks at the position;
        /// returns how many. A stack whose item prefab the world no longer knows stays cached.</summary>
        public static int ClaimAt(Vector3 at, float radius)
        {
            Load();
            if (ZDOMan.instance == null || ZNetScene.instance == null) return 0;
            int claimed = 0;
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Entry e = _entries[i];
                if (!Within(e, at, radius) || ZNetScene.instance.GetPrefab(e.Prefab) == null) continue;
                ZDO drop = ZDOMan.instance.CreateNewZDO(at, e.Prefab.GetStableHashCode());
                drop.Set(ZDOVars.s_stack, e.Stack);
                drop.Set(ZDOVars.s_quality, e.Quality);
                drop.Set(ZDOVars.s_worldLevel, e.WorldLevel);
                drop.Set(ZDOVars.s_crafterID, e.CrafterId);
                drop.Set(ZDOVars.s_crafterName, e.CrafterName);
                _entries.RemoveAt(i);
                claimed++;
            }
            if (claimed > 0) Save();
            return claimed;
        }

        private static bool Within(Entry e, Vector3 at, float radius) =>
            radius < 0f || (new Vector3(e.X, e.Y, e.Z) - at).sqrMagnitude <= radius * radius;

        private static string FilePath()
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "default";
            return Path.Combine(Paths.ConfigPath, "Wonderland.ItemCache." + world + ".dat");
        }

        /// <summary>Reads the world's file the first time the cache is used for that world.</summary>
        private static void Load()
        {
            string path = FilePath();
            if (path == _loadedFrom) return;
            _loadedFrom = path;
            _entries = new List<Entry>();
            if (!File.Exists(path)) return;
            try
            {
                _entries = JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(path)) ?? new List<Entry>();
                WonderlandDebug.LogAlways($"[ItemCache] {_entries.Count} cached stack(s) loaded from {path}.");
            }
            catch (Exception ex) { WonderlandDebug.LogWarning($"[ItemCache] could not read {path} ({ex.Message})."); }
        }

        private static void Save()
        {
            string path = FilePath();
            try
            {
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(_entries));
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception ex) { WonderlandDebug.LogWarning($"[ItemCache] could not write {path} ({ex.Message})."); }
        }
    }
}
