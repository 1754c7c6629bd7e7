using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;
using Wonderland.Core;
using Wonderland.Core.Data;

namespace Wonderland.Subsystems.ItemFlow
{
    /// <summary>
    /// Per-chest overrides of the chest vacuum behaviour:
    ///   - whether the chest vacuums at all
    ///   - which pickups it accepts (match what it holds, a filter list, or everything)
    ///   - how far it reaches, capped at the server's radius
    /// </summary>
    public sealed class ContainerPrefsData
    {
        public readonly bool Vacuum;
        public readonly ChestVacuumMode Mode;
        public readonly float Radius;
        public readonly string[] Filter;

        private ContainerPrefsData(bool vacuum, ChestVacuumMode mode, float radius, string[] filter)
        {
            Vacuum = vacuum;
            Mode = mode;
            Radius = radius;
            Filter = filter;
        }

        /// <summary>A chest left on its defaults is stored as no entry at all.</summary>
        public bool IsDefault => Vacuum
            && Mode == ChestVacuumMode.MatchOnly
            && Radius <= 0f
            && Filter.Length == 0;
        public static readonly string[] NoFilter = new string[0];
        public static readonly ContainerPrefsData Default = new ContainerPrefsData(true, ChestVacuumMode.MatchOnly, 0f, NoFilter);

        /// <summary>The one place chest settings are validated and normalised. Returns false on an invalid radius,
        /// an invalid filter name or too many filter names. Never throws.</summary>
        public static bool TryCreate(bool vacuum, byte mode, float radius, IEnumerable<string> filter, out ContainerPrefsData data)
        {
            // Out is set to the defaults first, so callers never see null even when this returns
            // false.
            data = Default;
            if (float.IsNaN(radius) || float.IsInfinity(radius)) return false;
            // Any unknown mode byte falls back to MatchOnly instead of failing, so a damaged M=
            // field still loads.
            var resolvedMode = mode == (byte)ChestVacuumMode.CatchAll ? ChestVacuumMode.CatchAll
                : mode == (byte)ChestVacuumMode.Filter ? ChestVacuumMode.Filter
                : ChestVacuumMode.MatchOnly;
            // Zero or below means "use the server radius"; anything else is rounded to one decimal
            // and kept within 2..100. For example, 1.24 becomes 2, 37.46 becomes 37.5 and 250
            // becomes 100.
            var normalisedRadius = radius <= 0f ? 0f : Mathf.Clamp((float)Math.Round(radius, 1), 2f, 100f);
            var names = NoFilter;
            if (filter != null)
            {
                // Ordinal sorted set: duplicates collapse and input order stops mattering, which
                // lets Same compare filters element by element.
                var set = new SortedSet<string>(StringComparer.Ordinal);
                foreach (var token in filter)
                {
                    // Null and whitespace-only names are skipped, not refused.
                    var value = token == null ? "" : token.Trim();
                    if (value.Length == 0) continue;
                    if (!ContainerPrefs.IsValidToken(value)) return false;   // too long or control characters
                    set.Add(value);
                    // Checked after Add, so repeats don't count: 16 distinct names pass and the
                    // 17th fails.
                    if (set.Count > ContainerPrefs.MaxFilter) return false;
                }
                // An empty result keeps the shared NoFilter array, so Filter is never null.
                if (set.Count > 0) { names = new string[set.Count]; set.CopyTo(names); }
            }
            data = new ContainerPrefsData(vacuum, resolvedMode, normalisedRadius, names);
            return true;
        }

        public bool FilterContains(string sharedName)
        {
            for (var i = 0; i < Filter.Length; i++)
                if (string.Equals(Filter[i], sharedName, StringComparison.Ordinal)) return true;
            return false;
        }
    }

    /// <summary>Per-chest settings for the chest vacuum, saved per world under each chest's persistent key
    /// so they survive ZDOID renumbering.</summary>
    public static class ContainerPrefs
    {
        /// <summary>Per-chest filter cap.</summary>
        public const int MaxFilter = 16;
        /// <summary>Longest accepted filter name; anything past it is refused.</summary>
        public const int MaxTokenLength = 64;
        private const int MaxEntries = 20000;

        /// <summary>Seconds pending changes wait before they are written out.</summary>
        private const float SaveInterval = 15f;
        private const int ResolvePerFrame = 64;

        private static readonly Dictionary<ZDOID, ContainerPrefsData> _prefs = new Dictionary<ZDOID, ContainerPrefsData>();

        /// <summary>Persistent keys for the entries in memory: a ZDOID is renumbered every time the world is
        /// loaded, so the file names each chest by its persistent key instead.</summary>
        private static readonly Dictionary<ZDOID, string> _keys = new Dictionary<ZDOID, string>();
        private struct PendingChest
        { public int Prefab; public Vector3 Position; public ContainerPrefsData Data; }
        private static readonly List<PendingChest> _pending = new List<PendingChest>();
        private static int _resolveIndex;
        private static int _unmatched;
        private static int _legacyLines;

        private static bool _dirty;
        private static float _saveTimer;
        private static int _sinks;

        public static bool Enabled { get; set; }
        public static event System.Action<ZDOID, ContainerPrefsData> Changed;

        public static int Count => _prefs.Count;
        public static int SinkCount => _sinks;
        public static bool HasSinks => Enabled && _sinks > 0;

        /// <summary>Printable, short names only: they end up in a line of the settings file.</summary>
        public static bool IsValidToken(string token)
        {
            // Refuses control characters, newline included, because a newline inside a name would
            // split its line in the settings file.
            if (token.Length == 0 || token.Length > MaxTokenLength) return false;
            for (var i = 0; i < token.Length; i++)
                if (token[i] < 0x20 || token[i] == 0x7F) return false;
            return true;
        }

        /// <summary>Null means the chest uses the defaults; always null while disabled.</summary>
        public static ContainerPrefsData TryGet(ZDOID chest)
        {
            // Skips the lookup when nothing is stored.
            if (!Enabled || _prefs.Count == 0) return null;
            ContainerPrefsData data;
            return _prefs.TryGetValue(chest, out data) ? data : null;
        }

        /// <summary>The chest's stored settings, or the defaults when it has none; ignores Enabled.</summary>
        public static ContainerPrefsData Stored(ZDOID chest)
        {
            ContainerPrefsData data;
            return _prefs.TryGetValue(chest, out data) ? data : ContainerPrefsData.Default;
        }

        public static bool IsSink(ZDOID chest)
        {
            var data = TryGet(chest);
            return data != null && data.Mode == ChestVacuumMode.CatchAll;
        }

        /// <summary>The whole acceptance policy of the vacuum, in one place.</summary>
        public static bool Accepts(ContainerPrefsData prefs, string sharedName, bool chestHoldsIt)
        {
            // No entry means the defaults, which accept only what the chest already holds.
            if (prefs == null) return chestHoldsIt;
            if (!prefs.Vacuum) return false;
            switch (prefs.Mode)
            {
                case ChestVacuumMode.Filter: return prefs.FilterContains(sharedName);
                case ChestVacuumMode.CatchAll: return true;
                default: return chestHoldsIt;
            }
        }

        /// <summary>Whether an empty chest's settings still let it take pickups (a non-empty filter or catch-all).</summary>
        public static bool CanReceiveWhenEmpty(ZDOID chest)
        {
            var data = TryGet(chest);
            return data != null && data.Vacuum && (
                (data.Mode == ChestVacuumMode.Filter && data.Filter.Length > 0)
                || data.Mode == ChestVacuumMode.CatchAll);
        }

        /// <summary>The scan radius for one chest: its own setting, capped at the server's radius so it
        /// can only shrink what it vacuums, never grow it.</summary>
        public static float EffectiveRadius(ContainerPrefsData prefs, float adminRadius)
        {
            // Example: own radius 40 with server radius 25 gives 25; own radius 10 gives 10; 0
            // gives 25.
            return prefs == null || prefs.Radius <= 0f ? adminRadius : Mathf.Min(prefs.Radius, adminRadius);
        }

        public static bool Set(ZDOID chest, ContainerPrefsData data)
        {
            // Compared against the defaults when there is no entry, so resetting a chest that has
            // no settings changes nothing and returns false.
            var old = Stored(chest);
            if (Same(old, data)) return false;

            if (data.IsDefault)
            {
                // The sink count tracks the CatchAll entries in _prefs. It drops only when an
                // entry was really removed.
                if (_prefs.Remove(chest) && old.Mode == ChestVacuumMode.CatchAll) _sinks--;
                _keys.Remove(chest);
            }
            else
            {
                // The cap stops new chests only; a chest that already has an entry can still be
                // updated.
                if (_prefs.Count >= MaxEntries && !_prefs.ContainsKey(chest))
                {
                    WonderlandDebug.LogWarning("[ContainerPrefs] " + MaxEntries + " chests already carry settings - not storing another.");
                    return false;
                }
                _prefs[chest] = data;
                // The persistent key is captured here and taken again at each save. If the ZDO can't
                // be found, the entry lives in memory but Save counts it as unsaved and does not write it.
                if (!_keys.ContainsKey(chest))
                {
                    var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(chest) : null;
                    if (zdo != null && zdo.IsValid()) _keys[chest] = ZdoPersistKey.Make(zdo);
                }
                if (old.Mode == ChestVacuumMode.CatchAll && data.Mode != ChestVacuumMode.CatchAll) _sinks--;
                else if (old.Mode != ChestVacuumMode.CatchAll && data.Mode == ChestVacuumMode.CatchAll) _sinks++;
            }
            _dirty = true;
            // Subscribers get null for a reset chest. A throwing subscriber is logged, and the
            // change still counts as made.
            try { Changed?.Invoke(chest, data.IsDefault ? null : data); }
            catch (Exception ex) { WonderlandDebug.LogWarning("[ContainerPrefs] a Changed subscriber threw: " + ex.Message); }
            return true;
        }

        public static bool Same(ContainerPrefsData a, ContainerPrefsData b)
        {
            // Radii within 0.001 count as equal; filters can be compared in order because
            // TryCreate sorts them.
            if (a.Vacuum != b.Vacuum || a.Mode != b.Mode || Math.Abs(a.Radius - b.Radius) > 0.001f
                || a.Filter.Length != b.Filter.Length) return false;
            for (var i = 0; i < a.Filter.Length; i++)
                if (!string.Equals(a.Filter[i], b.Filter[i], StringComparison.Ordinal)) return false;
            return true;
        }

        public static void Initialize() { Load(); }

        public static void OnUpdate(float dt)
        {
            // Loaded keys are resolved before any save is considered; Save refuses to run while
            // any are pending.
            if (_pending.Count > 0) ResolvePending();
            if (!_dirty) return;
            // The timer runs only while there are unsaved changes, and Save resets it.
            _saveTimer += dt;
            if (_saveTimer >= SaveInterval) Save();
        }

        public static void Shutdown()
        {
            // A hold whose ship sailed since the last save is saved again, keyed where it is now.
            foreach (var kv in _keys) if (ZDOMan.instance?.GetZDO(kv.Key) is ZDO z && ZdoPersistKey.Make(z) != kv.Value) _dirty = true;
            if (_dirty) Save();
        }

        private static string FilePath()
        {
            var world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "default";
            // One file per world, named by the world, so each world keeps its own chest settings.
            return Path.Combine(Paths.ConfigPath, "Wonderland.ContainerPrefs." + world + ".dat");
        }

        /// <summary>Resolves the keys loaded from disk against the world, a bounded number per frame. A key that
        /// matches no chest is counted and dropped; a resolved one is keyed by the live ZDOID from then on.</summary>
        private static void ResolvePending()
        {
            // Resolution waits until persistent keys can be looked up in the world.
            if (!ZdoPersistKey.WorldReady) return;
            // At most 64 per frame. For example, 200 loaded chests resolve over four frames: 64,
            // 64, 64, then 8.
            var end = Math.Min(_pending.Count, _resolveIndex + ResolvePerFrame);
            while (_resolveIndex < end)
            {
                var pending = _pending[_resolveIndex];
                var zdo = ZdoPersistKey.Find(pending.Prefab, pending.Position);
                if (zdo == null) _unmatched++;
                else if (!_prefs.ContainsKey(zdo.m_uid))
                {
                    _prefs[zdo.m_uid] = pending.Data;
                    _keys[zdo.m_uid] = ZdoPersistKey.Make(zdo);
                    if (pending.Data.Mode == ChestVacuumMode.CatchAll) _sinks++;
                }
                _resolveIndex++;
            }
            if (_resolveIndex < _pending.Count) return;
            WonderlandDebug.LogAlways("[ContainerPrefs] loaded " + _prefs.Count + " chest setting(s) (" + _sinks + " sink(s)) from " + FilePath()
                + (_unmatched > 0 ? "; " + _unmatched + " line(s) matched no chest there (destroyed since) and are dropped." : "."));
            // Rewrites the file so that unmatched and old-form lines disappear from it.
            if (_unmatched > 0 || _legacyLines > 0) _dirty = true;
            _pending.Clear();
            _resolveIndex = 0;
            _unmatched = 0;
            _legacyLines = 0;
        }

        public static void Save()
        {
            _saveTimer = 0f;
            // The timer has already been reset and _dirty stays set, so the save is retried one
            // interval later.
            if (_pending.Count > 0) return;   // never overwrite the file while its own keys are still unresolved
            try
            {
                if (ZDOMan.instance != null)
                {
                    // Prune chests destroyed since the last save; the others are keyed where they are
                    // now, as a ship's hold moves with its ship.
                    var stale = new List<ZDOID>();
                    foreach (var kv in _prefs)
                        if (ZDOMan.instance.GetZDO(kv.Key) is ZDO live) _keys[kv.Key] = ZdoPersistKey.Make(live); else stale.Add(kv.Key);
                    foreach (var id in stale)
                    {
                        if (_prefs.TryGetValue(id, out var pruned) && pruned.Mode == ChestVacuumMode.CatchAll) _sinks--;
                        _prefs.Remove(id);
                        _keys.Remove(id);
                    }
                }
                var sb = new StringBuilder();
                var unsaved = 0;   // entries without a persistent key are counted, not written
                foreach (var kv in _prefs)
                {
                    if (!_keys.TryGetValue(kv.Key, out var persist)) { unsaved++; continue; }
                    var id = "@" + persist;
                    var data = kv.Value;
                    sb.Append("C ").Append(id)
                        .Append(" V=").Append(data.Vacuum ? '1' : '0')
                        .Append(" M=").Append(((int)data.Mode).ToString(CultureInfo.InvariantCulture))
                        .Append(" R=").Append(data.Radius.ToString("0.0", CultureInfo.InvariantCulture)).Append('\n');
                    // Each name goes on its own T line. Load takes everything after the key as the
                    // name, so inner spaces survive.
                    foreach (var name in data.Filter) sb.Append("T ").Append(id).Append(' ').Append(name).Append('\n');
                }
                var path = FilePath();
                var tmp = path + ".tmp";
                // Written to a temporary file first, so a failed write leaves the previous file
                // intact.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                // File.Replace needs an existing target; the first save moves the file into place
                // instead.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                // Cleared only on success; a failed save stays dirty and is retried.
                _dirty = false;
                WonderlandDebug.LogInfo("[ContainerPrefs] saved " + (_prefs.Count - unsaved) + " chest setting(s) (" + _sinks + " sink(s)) to " + path + ".");
            }
            catch (Exception ex)
            {
                WonderlandDebug.LogWarning("[ContainerPrefs] save failed: " + ex.Message);
            }
        }

        private static void Load()
        {
            // Load runs again for each world, so all state from the previous world is reset first.
            _prefs.Clear();
            _keys.Clear();
            _pending.Clear();
            _resolveIndex = 0;
            _unmatched = 0;
            _legacyLines = 0;
            _sinks = 0;
            _dirty = false;
            try
            {
                var path = FilePath();
                // If a save stopped after writing the temporary file but before moving it, that
                // file is the newest data.
                if (!File.Exists(path) && File.Exists(path + ".tmp")) path += ".tmp";   // a save interrupted before the rename
                if (!File.Exists(path)) return;
                // Lines are grouped per chest key first: C lines carry the scalar fields, T lines one filter
                // name each. Each key then goes to _pending and is resolved against the world during play.
                var vacuum = new Dictionary<string, bool>();
                var mode = new Dictionary<string, byte>();
                var radius = new Dictionary<string, float>();
                var filters = new Dictionary<string, List<string>>();
                var keys = new List<string>();
                foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    // Every valid line is "C " or "T " followed by a key; anything else is
                    // skipped.
                    if (line.Length < 3 || line[1] != ' ') continue;
                    if (line[0] != 'C' && line[0] != 'T') continue;
                    var rest = line.Substring(2);
                    var sep = rest.IndexOf(' ');
                    var token = sep < 0 ? rest : rest.Substring(0, sep);
                    var tail = sep < 0 ? "" : rest.Substring(sep + 1);
                    // Keys must be '@' followed by a parseable persistent key.
                    if (token.Length < 2 || token[0] != '@' || !ZdoPersistKey.TryParse(token.Substring(1), out _, out _))
                    { _legacyLines++; continue; }   // old form naming a ZDOID, which does not survive a world reload
                    var id = token;
                    if (!keys.Contains(id)) keys.Add(id);
                    // T lines accumulate, one filter name each, in any order relative to the C
                    // line.
                    if (line[0] == 'T') { if (tail.Length > 0) { if (!filters.TryGetValue(id, out var names)) filters[id] = names = new List<string>(); names.Add(tail); } continue; }
                    var fields = tail.Split(' ');
                    for (var k = 0; k < fields.Length; k++)
                    {
                        var f = fields[k];
                        if (f.Length < 3 || f[1] != '=') continue;
                        var value = f.Substring(2);
                        switch (f[0])
                        {
                            // Any value but "0" counts as on.
                            case 'V': vacuum[id] = value != "0"; break;
                            // A later C line for the same key overwrites the earlier fields.
                            case 'M': if (byte.TryParse(value, out var m)) mode[id] = m; break;
                            case 'R': if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var r)) radius[id] = r; break;
                        }
                    }
                }
                foreach (var id in keys)
                {
                    vacuum.TryGetValue(id, out var v); if (!vacuum.ContainsKey(id)) v = true;   // a missing V= means on
                    // A missing M= or R= leaves 0. TryCreate maps an unknown mode to MatchOnly and
                    // treats radius 0 as the server radius.
                    mode.TryGetValue(id, out var m);
                    radius.TryGetValue(id, out var r);
                    filters.TryGetValue(id, out var names);
                    // Entries that fail validation are dropped without a message.
                    if (!ContainerPrefsData.TryCreate(v, m, r, names, out var data)) continue;
                    // Defaults are never stored, and the file can't hold more than MaxEntries
                    // chests.
                    if (data.IsDefault || _pending.Count >= MaxEntries) continue;
                    if (!ZdoPersistKey.TryParse(id.Substring(1), out var prefab, out var position)) continue;
                    _pending.Add(new PendingChest { Prefab = prefab, Position = position, Data = data });
                }
                if (_legacyLines > 0)
                    WonderlandDebug.LogAlways("[ContainerPrefs] " + _legacyLines + " line(s) in " + path
                        + " are in the old \"user:id\" form and are ignored: a ZDOID is renumbered every time the world is loaded, so those lines no longer name their chests.");
                // With chests pending, ResolvePending marks the file dirty. With none, nothing
                // else would rewrite it.
                if (_legacyLines > 0 && _pending.Count == 0) _dirty = true;   // nothing else will rewrite them away
            }
            catch (Exception ex)
            {
                WonderlandDebug.LogWarning("[ContainerPrefs] load failed: " + ex.Message);
            }
        }
    }
}
