/*
 * The plug-in's start. BepInEx creates Plugin, whose Awake binds the config entries that the other
 * classes read and applies every Harmony patch of this assembly; destroying it undoes both. The
 * aim shortcut is read by WaterThrowAim, and ThrowPoseCache keeps each weapon's sampled throw pose.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VikingSeafarer;
[BepInPlugin(Guid, "VikingSeafarer", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin {
    internal const string Guid = "vikingseafarer";
    internal static ConfigEntry<bool> Fishing, WaterCombat, ThrowPose;
    internal static ConfigEntry<KeyboardShortcut> AimKey;
    internal static ManualLogSource Log;
    private Harmony harmony;
    private void Awake() {
        Log = Logger;
        Fishing = Config.Bind("General", "Fishing", true, "Spear and harpoon fishing.");
        WaterCombat = Config.Bind("General", "WaterCombat", true, "Melee swings in water follow the look direction.");
        ThrowPose = Config.Bind("General", "ThrowPose", true, "The right arm takes the throw pose while aiming in water.");
        AimKey = Config.Bind("General", "AimKey", new KeyboardShortcut(KeyCode.Mouse1), "Hold to aim a spear or harpoon in water.");
        harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
    }
    private void OnDestroy() { ThrowAimPose.Shutdown(); harmony?.UnpatchAll(Guid); }
}

internal static class WaterThrowAim {
    /// <summary>Whether the shield message was given during the current press of the aim shortcut.</summary>
    private static bool told;
    internal static bool Active {
        get {
            var player = Player.m_localPlayer;
            if (!Plugin.AimKey.Value.IsPressed()) { told = false; return false; }
            if (!player || !player.InWater()) return false;
            if (WeaponEligible(player)) return true;
            if (!told && FishingSystem.Spear(player.GetCurrentWeapon()) && HasShield(player)) {
                told = true;
                var key = Text.Shortcut(Plugin.AimKey.Value);
                Text.Say(player, $"Rangez le bouclier pour viser avec la lance ({key}).", $"Put the shield away to aim the spear ({key}).");
            }
            return false;
        }
    }
    internal static bool WeaponEligible(Player player) { var weapon = player.GetCurrentWeapon(); return Rules.MayAimWeapon(FishingSystem.Spear(weapon), FishingSystem.Harpoon(weapon), HasShield(player)); }
    /// <summary>The local player's left item, or for a remote player the item its visible equipment shows there.</summary>
    internal static bool HasShield(Player player) {
        var left = player == Player.m_localPlayer ? player.GetLeftItem() : player.m_visEquipment && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(player.m_visEquipment.m_leftItem)?.GetComponent<ItemDrop>()?.m_itemData : null;
        return left?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
    }
}

/// <summary>
/// Poses by weapon key. A key stays refused from BeginSample until StoreValidated or Clear, so a
/// sample that failed is not tried again every frame.
/// </summary>
internal sealed class ThrowPoseCache<T> {
    private readonly Dictionary<int, T> poses = new Dictionary<int, T>();
    private readonly HashSet<int> sampling = new HashSet<int>();
    internal bool TryGet(int key, out T value) => poses.TryGetValue(key, out value);
    internal bool BeginSample(int key) => sampling.Add(key);
    internal void StoreValidated(int key, T value) { sampling.Remove(key); poses[key] = value; }
    internal void Clear() { poses.Clear(); sampling.Clear(); }
}
