using UnityEngine;

namespace Wonderland.Subsystems.Storage
{
    // TODO(issue 5)
    public static class ItemCache
    {
        public static void Store(Vector3 at, ItemDrop.ItemData item, string tag) { }
        public static (int stacks, int items) GetSummary(Vector3 at, float radius) => (0, 0);
        public static int ClaimAt(Vector3 at, float radius) => 0;
    }
}
