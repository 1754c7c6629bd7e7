namespace Wonderland.Subsystems.Security
{
    // TODO(issue 8): one file per guard.
    public static class ItemTierClassifier { public static void OnWorldReady() { } public static void OnUpdate() { } }
    public static class ItemIntegritySweep { public static void Initialize() { } public static void OnUpdate(float dt) { } }
    public static class EquipmentGuard { public static void OnWorldReady() { } public static void OnUpdate(float dt) { } }
    public static class VitalsGuard { public static void OnUpdate(float dt) { } }
    public static class PositionWatch { public static void OnUpdate(float dt) { } }
}
