/*
 * Sorts a water level and player height into water, dry or unusable, then uses that to gate
 * restoring a submerged state and waiting for water after a teleport.
 */

namespace VikingSeafarer
{
    internal static class WaterTransitionRules
    {
        internal const float NoLiquidLevel = -10000f;
        internal const float SurfaceClearance = 0.15f;
        internal const float TeleportRecoverySeconds = 2f;

        internal static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static WaterContact Classify(float waterLevel, float playerY)
        {
            if (!IsFinite(waterLevel) || !IsFinite(playerY))
            {
                return WaterContact.Unavailable;
            }

            if (waterLevel <= NoLiquidLevel)
            {
                return WaterContact.Dry;
            }

            float surfaceDelta = waterLevel - playerY;
            // Two huge finite values can still overflow to infinity when subtracted.
            if (!IsFinite(surfaceDelta))
            {
                return WaterContact.Unavailable;
            }

            // Feet up to 0.15 above the surface still count as water: level 10, feet 10.1 gives
            // delta -0.1, Water; feet 10.2 gives Dry.
            return surfaceDelta >= -SurfaceClearance
                ? WaterContact.Water
                : WaterContact.Dry;
        }

        internal static bool MayRestoreSubmerged(float waterLevel, float playerY, float eyeY, float surfaceDepth)
        {
            // With level 10 and depth 1, feet must sit below 8.99 and eyes below 9.99.
            return Classify(waterLevel, playerY) == WaterContact.Water &&
                   IsFinite(eyeY) &&
                   IsFinite(surfaceDepth) &&
                   surfaceDepth >= 0.1f &&
                   waterLevel - eyeY > 0.01f &&
                   waterLevel - playerY > surfaceDepth + 0.01f;
        }

        internal static bool MayWaitForWater(float now, float deadline)
        {
            // A deadline already passed or more than 2 seconds ahead stops the wait.
            return IsFinite(now) && IsFinite(deadline) && now <= deadline &&
                   deadline - now <= TeleportRecoverySeconds;
        }
    }
}

namespace VikingSeafarer
{
    internal enum WaterContact { Unavailable, Dry, Water }
}
