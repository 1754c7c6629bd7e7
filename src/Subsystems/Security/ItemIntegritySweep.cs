using System.Collections.Generic;

namespace Wonderland.Subsystems.Security
{
    /// <summary>Once a second, checks the item ZDOs created or written since the last pass: a stack above the
    /// item's limit is flagged against the ZDO's owner.</summary>
    public static class ItemIntegritySweep
    {
        private const float SweepSeconds = 1f;
        private static readonly HashSet<ZDOID> _pending = new HashSet<ZDOID>();
        private static float _timer;

        public static void Initialize()
        {
            _pending.Clear();
            _timer = 0f;
        }

        /// <summary>Queues a ZDO for the next pass; ignored before the world is ready.</summary>
        public static void Note(ZDO zdo)
        {
            if (zdo != null && ModEnforcement.Active) _pending.Add(zdo.m_uid);
        }

        public static void OnUpdate(float dt)
        {
            _timer += dt;
            if (_timer < SweepSeconds || _pending.Count == 0) return;
            _timer = 0f;
            foreach (ZDOID id in _pending)
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(id);
                ItemDrop.ItemData.SharedData shared = zdo != null ? ItemTierClassifier.Get(zdo.m_prefab) : null;
                if (shared == null) continue;
                int stack = zdo.GetInt(ZDOVars.s_stack, 1);
                if (stack <= shared.m_maxStackSize) continue;
                ModEnforcement.Flag("ItemIntegrity", ZNet.instance?.GetPeer(zdo.GetOwner()),
                    $"item {shared.m_name} ({id}) holds a stack of {stack}, above its limit of {shared.m_maxStackSize}");
            }
            _pending.Clear();
        }
    }
}
