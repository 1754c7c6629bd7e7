/*
 * Keeps per-station feeding switches in memory by ZDOID, storing only stations with some flag off,
 * and persists them to a per-world text file. Load reads the file into a pending list of
 * persistent keys. OnUpdate matches those keys to live ZDOs in batches once the world is ready,
 * then writes changes after they have stayed unsaved for the save interval. TrySet is the runtime
 * writer and raises Changed. Save is refused while keys are still pending, so the file is never
 * rewritten from a partly matched set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using AliceLink;
using BepInEx;
using UnityEngine;
using Wonderland.Core.Data;

namespace Wonderland.Subsystems.ItemFlow
{
    /// <summary>Per-station switches of the production supply (Enabled, FuelOn, OreOn; all on by default),
    /// saved per world under each station's persistent key so they survive ZDOID renumbering.</summary>
    public static class SupplySwitch
    {
        /// <summary>Seconds pending changes wait before they are written out.</summary>
        private const float SaveInterval = 15f;
        /// <summary>
        /// Caps persistent-key lookups per OnUpdate; e.g. 150 loaded keys resolve over three frames
        /// as 64, 64 and 22.
        /// </summary>
        private const int ResolvePerFrame = 64;

        /// <summary>Stations with any flag off; a station with all flags on has no entry.</summary>
        private static readonly Dictionary<ZDOID, StationFlags> _flags = new Dictionary<ZDOID, StationFlags>();
        /// <summary>
        /// Persistent key per station, taken when its flags are first set or its loaded key
        /// resolves; Save writes only stations that have one.
        /// </summary>
        private static readonly Dictionary<ZDOID, string> _keys = new Dictionary<ZDOID, string>();
        /// <summary>
        /// Keys and flags read from the file and not yet matched to a ZDO; only flag sets other
        /// than All are added.
        /// </summary>
        private static readonly List<KeyValuePair<string, StationFlags>> _pending = new List<KeyValuePair<string, StationFlags>>();
        /// <summary>
        /// Where the next frame resumes in _pending; _unmatched counts keys that found no ZDO.
        /// </summary>
        private static int _resolveIndex;
        private static int _unmatched;
        private static bool _dirty;
        private static float _saveTimer;

        /// <summary>
        /// Raised only from TrySet, with the new flags; matching loaded keys raises nothing.
        /// </summary>
        public static event Action<ZDOID, StationFlags> Changed;

        /// <summary>Stations switched off.</summary>
        public static int Count
        {
            get
            {
                int n = 0;
                // Looks only at the Enabled bit; the fuel and ore bits do not matter here.
                foreach (StationFlags f in _flags.Values) if ((f & StationFlags.Enabled) == 0) n++;
                return n;
            }
        }

        /// <summary>Stations with their fuel or ore feeding switched off.</summary>
        public static int PartialCount
        {
            get
            {
                int n = 0;
                // Counts an entry when either feeding bit is clear, so a station can be in both
                // Count and PartialCount.
                foreach (StationFlags f in _flags.Values) if ((f & (StationFlags.FuelOn | StationFlags.OreOn)) != (StationFlags.FuelOn | StationFlags.OreOn)) n++;
                return n;
            }
        }

        /// <summary>
        /// A station with no entry reads as All, matching the rule that all-on entries are removed.
        /// </summary>
        public static StationFlags GetFlags(ZDOID station) =>
            _flags.TryGetValue(station, out StationFlags flags) ? flags : StationFlags.All;

        /// <summary>Sets the masked flags from <paramref name="values"/>, or flips them when <paramref name="toggle"/>.
        /// True only when the flags changed; then raises <see cref="Changed"/>.</summary>
        public static bool TrySet(ZDOID station, StationFlags mask, StationFlags values, bool toggle, out StationFlags result)
        {
            StationFlags old = GetFlags(station);
            // Restricting the mask keeps bits outside All from ever being stored.
            mask &= StationFlags.All;
            // E.g. toggling mask FuelOn on All yields All without FuelOn; setting with values 0
            // clears every masked bit.
            result = toggle ? old ^ mask : (old & ~mask) | (values & mask);
            if (result == old) return false;
            // Back to all on: the entry and its key go, so the next save drops the station from
            // the file.
            if (result == StationFlags.All)
            {
                _flags.Remove(station);
                _keys.Remove(station);
            }
            else
            {
                _flags[station] = result;
                // The persistent key is captured once; without the ZDO the entry lives in memory only.
                if (!_keys.ContainsKey(station))
                {
                    ZDO zdo = ZDOMan.instance?.GetZDO(station);
                    // Without a valid ZDO no key is made, and Save skips this station.
                    if (zdo != null && zdo.IsValid()) _keys[station] = ZdoPersistKey.Make(zdo);
                }
            }
            _dirty = true;
            Changed?.Invoke(station, result);
            return true;
        }

        /// <summary>"on", "off", or which feeding is off, e.g. "on, fuel off".</summary>
        public static string Describe(StationFlags flags)
        {
            if ((flags & StationFlags.Enabled) == 0) return "off";
            // Enabled is checked first, so a disabled station reads "off" whatever its feeding
            // bits.
            if ((flags & StationFlags.FuelOn) == 0 && (flags & StationFlags.OreOn) == 0) return "on, fuel and ore off";
            if ((flags & StationFlags.FuelOn) == 0) return "on, fuel off";
            if ((flags & StationFlags.OreOn) == 0) return "on, ore off";
            return "on";
        }

        public static void Initialize() { Load(); }

        public static void OnUpdate(float dt)
        {
            // Resolution runs each frame until done, whether or not anything is dirty.
            if (_pending.Count > 0) ResolvePending();
            if (!_dirty) return;
            _saveTimer += dt;
            // Save resets the timer even when it returns early.
            if (_saveTimer >= SaveInterval) Save();
        }

        public static void Shutdown()
        {
            if (_dirty) Save();
        }

        private static string FilePath()
        {
            // Without a running ZNet the name "default" is used, so those switches share one file.
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "default";
            return Path.Combine(Paths.ConfigPath, "Wonderland.SupplySwitch." + world + ".dat");
        }

        /// <summary>Matches the loaded keys to the world's stations, a bounded number per frame; a key that
        /// matches no station is dropped.</summary>
        private static void ResolvePending()
        {
            // Until the world is ready nothing resolves; _resolveIndex keeps its place for the
            // next frame.
            if (!ZdoPersistKey.WorldReady) return;
            int end = Math.Min(_pending.Count, _resolveIndex + ResolvePerFrame);
            for (; _resolveIndex < end; _resolveIndex++)
            {
                KeyValuePair<string, StationFlags> pending = _pending[_resolveIndex];
                // The parse result is ignored because Load kept only keys that already parsed.
                ZdoPersistKey.TryParse(pending.Key, out int prefab, out Vector3 position);
                ZDO zdo = ZdoPersistKey.Find(prefab, position);
                if (zdo == null) { _unmatched++; continue; }
                // A resolved key overwrites any flags already held in memory for that ZDO.
                _flags[zdo.m_uid] = pending.Value;
                _keys[zdo.m_uid] = ZdoPersistKey.Make(zdo);
            }
            if (_resolveIndex < _pending.Count) return;
            WonderlandDebug.LogAlways("[SupplySwitch] loaded " + _flags.Count + " station switch(es) from " + FilePath()
                + (_unmatched > 0 ? "; " + _unmatched + " matched no station and are dropped." : "."));
            // Marking dirty makes a later save rewrite the file without the dropped keys.
            if (_unmatched > 0) _dirty = true;
            _pending.Clear();
            _resolveIndex = 0;
            _unmatched = 0;
        }

        /// <summary>Writes one "S @key F=flags" line per switched station; never while loaded keys are unresolved.</summary>
        private static void Save()
        {
            _saveTimer = 0f;
            // _dirty stays set, so the save is retried after another interval once resolution
            // finishes.
            if (_pending.Count > 0) return;
            try
            {
                // Stations destroyed since the last save are dropped.
                var stale = new List<ZDOID>();
                // Stale IDs are gathered first because removing from _flags while enumerating its
                // keys would throw.
                if (ZDOMan.instance != null) foreach (ZDOID id in _flags.Keys) if (ZDOMan.instance.GetZDO(id) == null) stale.Add(id);
                foreach (ZDOID id in stale) { _flags.Remove(id); _keys.Remove(id); }
                var sb = new StringBuilder();
                foreach (KeyValuePair<ZDOID, StationFlags> kv in _flags)
                {
                    if (!_keys.TryGetValue(kv.Key, out string key)) continue;
                    sb.Append("S @").Append(key).Append(" F=").Append(((int)kv.Value).ToString(CultureInfo.InvariantCulture)).Append('\n');
                }
                string path = FilePath();
                string tmp = path + ".tmp";
                // Writing to a temporary file and then swapping it in leaves the previous file
                // whole if the write fails; File.Move would fail over an existing file, hence
                // File.Replace there.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                // Cleared only on success; after an exception the changes stay dirty and are
                // retried.
                _dirty = false;
                WonderlandDebug.LogInfo("[SupplySwitch] saved " + _flags.Count + " station switch(es) to " + path + ".");
            }
            catch (Exception ex)
            {
                WonderlandDebug.LogWarning("[SupplySwitch] save failed: " + ex.Message);
            }
        }

        private static void Load()
        {
            // All state is reset so loading for another world starts empty.
            _flags.Clear();
            _keys.Clear();
            _pending.Clear();
            _resolveIndex = 0;
            _unmatched = 0;
            _dirty = false;
            _saveTimer = 0f;
            try
            {
                string path = FilePath();
                if (!File.Exists(path)) return;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string[] parts = line.Split(' ');
                    // A valid line has exactly three space-separated fields: "S", "@" plus a
                    // non-empty key, and "F=" plus the flags.
                    if (parts.Length != 3 || parts[0] != "S" || parts[1].Length < 2 || parts[1][0] != '@' || !parts[2].StartsWith("F=")) continue;
                    string key = parts[1].Substring(1);
                    // Flags must parse as a byte (0 to 255); bits outside All are masked off next.
                    if (!ZdoPersistKey.TryParse(key, out _, out _) || !byte.TryParse(parts[2].Substring(2), out byte flags)) continue;
                    StationFlags value = (StationFlags)flags & StationFlags.All;
                    // All-on lines are dropped, keeping the rule that only switched stations have
                    // entries.
                    if (value != StationFlags.All) _pending.Add(new KeyValuePair<string, StationFlags>(key, value));
                }
            }
            catch (Exception ex)
            {
                // Lines read before the failure stay pending and are still resolved.
                WonderlandDebug.LogWarning("[SupplySwitch] load failed: " + ex.Message);
            }
        }
    }
}
