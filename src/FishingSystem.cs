/*
 * Fish state and the patches that join the catch. A fish ZDO records its hunter and status; a
 * thrown spear or harpoon, or a melee spear, that hits a fish sends VS_FishHitV2 to the fish's
 * owner, whose handler records the hit and binds the fish to the spear. While bound, the fish's own
 * movement is skipped and ImpaledFish keeps it on the spear head.
 */
using System;
using UnityEngine;
using HarmonyLib;

namespace VikingSeafarer;
internal static class FishingSystem {
    /// <summary>Fish ZDO keys: the hunter's player id, and the status: 0 free, 1 on a harpoon line, 2 speared.</summary>
    internal const string Hunter = "VS_hunter", StatusKey = "VS_fishStatus";
    internal static int Status(Fish fish) => fish.m_nview.GetZDO().GetInt(StatusKey);
    internal static bool Spear(ItemDrop.ItemData item) => item?.m_shared.m_skillType == Skills.SkillType.Spears;
    internal static bool Harpoon(ItemDrop.ItemData item) => item?.m_shared.m_attack?.m_attackAnimation.IndexOf("harpoon", StringComparison.OrdinalIgnoreCase) >= 0;
    /// <summary>Seconds on the UTC wall clock, which every client shares.</summary>
    internal static double Now => DateTime.UtcNow.Ticks / (double)TimeSpan.TicksPerSecond;
    internal static Fish[] Fishes() => UnityEngine.Object.FindObjectsOfType<Fish>();
    /// <summary>Free fish within 10 m of the point swim away from it at 5 m/s.</summary>
    internal static void Scare(Vector3 point, Player player) {
        foreach (var fish in Fishes()) {
            var away = fish.transform.position - point;
            if (away.magnitude <= 10f && fish.m_body && fish.m_nview.IsValid() && Status(fish) == 0) fish.m_body.velocity = away.normalized * 5f;
        }
    }
    /// <summary>Reads VS_FishHitV2 in SendHit's order, on the fish's owner.</summary>
    internal static void Receive(Fish fish, ZPackage package) {
        long playerID = package.ReadLong(); bool harpoon = package.ReadBool(); package.ReadVector3(); int mode = package.ReadInt(); var drop = package.ReadZDOID();
        if (!fish.m_nview.IsOwner()) return;
        var zdo = fish.m_nview.GetZDO(); zdo.Set(Hunter, playerID); zdo.Set(StatusKey, harpoon ? 1 : 2);
        var player = Player.GetPlayer(playerID);
        if (player && Rules.ValidSpearCatchMode(mode)) SpearCatch.Bind(fish, player, mode, drop);
    }
}

[HarmonyPatch(typeof(Fish), nameof(Fish.Awake))] internal static class FishHitReceiver {
    private static void Postfix(Fish __instance) { __instance.m_nview.Register("VS_FishHitV2", (sender, package) => FishingSystem.Receive(__instance, package)); __instance.gameObject.AddComponent<FishVisual>(); }
}

/// <summary>The flop block: the fish does not swim by itself while SpearCatch holds it.</summary>
[HarmonyPatch(typeof(Fish), "FixedUpdate")] internal static class FishFlopBlock {
    private static bool Prefix(Fish __instance) => !SpearCatch.Hold(__instance);
}

/// <summary>A spear or harpoon thrown by the local player that hits a fish.</summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))] internal static class FishShotHit {
    private static void Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, Vector3 normal) {
        var fish = collider ? collider.GetComponentInParent<Fish>() : null;
        if (!Plugin.Fishing.Value || !fish || __instance.m_owner is not Player player || player != Player.m_localPlayer) return;
        if (FishingSystem.Harpoon(__instance.m_weapon)) SpearCatch.SendHit(fish, player, true, hitPoint);
        else if (FishingSystem.Spear(__instance.m_weapon)) { var drop = SpearCatch.SpawnNativeSpear(__instance, fish, collider, normal); SpearCatch.SendHit(fish, player, false, hitPoint, drop ? 2 : 0, drop); }
    }
}

/// <summary>A melee spear hit by the local player keeps the fish on the held spear.</summary>
[HarmonyPatch(typeof(Attack), nameof(Attack.OnMeleeHit))] internal static class FishMeleeHit {
    private static void Postfix(Attack __instance, Collider collider, Vector3 hitPoint) {
        var fish = collider ? collider.GetComponentInParent<Fish>() : null;
        if (Plugin.Fishing.Value && fish && __instance.m_character is Player player && player == Player.m_localPlayer && FishingSystem.Spear(__instance.m_weapon) && !FishingSystem.Harpoon(__instance.m_weapon)) SpearCatch.SendHit(fish, player, false, hitPoint, 1);
    }
}
