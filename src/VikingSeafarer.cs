/*
 * Adds water-combat and fishing behaviour through Harmony patches and helper classes. One postfix
 * turns the local player's melee swing toward the camera while swimming, and another calls
 * FishingSystem.Scare whenever that player fires a projectile attack. NativeThrowPose builds a
 * hidden copy of the player prefab's rig, samples a spear or harpoon throw clip on it and fits the
 * arm pose, and a finally block destroys the graph and the copy. SpearCatch collects the ItemDrops
 * spawned during a projectile hit through a thread-static list that an ItemDrop.Awake postfix
 * fills, then records impale state on fish ZDOs. Rules holds pure clamping and scoring helpers,
 * and FishVisual draws a line from the hunter to each fish whose status is 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Animations;

namespace VikingSeafarer;
[HarmonyPatch(typeof(Attack), nameof(Attack.GetMeleeAttackDir))] internal static class WaterAim {
    /// <summary>
    /// Runs after the game has computed the melee direction. For remote players, non-players,
    /// players out of water, or when WaterCombat is off, the original value passes through
    /// unchanged, so only the local client's own underwater swing is redirected.
    /// </summary>
    private static void Postfix(Attack __instance, ref Vector3 attackDir) {
        if (!Plugin.WaterCombat.Value) return;
        var player = __instance.m_character as Player;
        if (player is not null && player == Player.m_localPlayer && player.InWater()) attackDir = player.GetLookDir().normalized;
    }
}

/// <summary>
/// Fires for any projectile attack by the local player, not only spear throws, whenever Fishing is
/// enabled.
/// </summary>
[HarmonyPatch(typeof(Attack), nameof(Attack.ProjectileAttackTriggered))] internal static class FishingShotNoise {
    private static void Postfix(Attack __instance) { if (Plugin.Fishing.Value && __instance.m_character is Player player && player == Player.m_localPlayer) FishingSystem.Scare(player.GetEyePoint(), player); }
}
/// <summary>Samples the player's Spear or Harpoon throw AnimationClip before its authored release time on a temporary
/// copy of the player prefab's rig through a PlayableGraph, then fits the arm to a validated throw preparation.
/// The temporary sampler and graph are destroyed afterward.</summary>
internal static class NativeThrowPose {
    /// <summary>
    /// Returns false and logs a warning on any failure, and all three outputs then stay at
    /// identity. Each failed precondition throws an InvalidOperationException whose message ends up
    /// in that log. upperInBody is a rotation relative to liveBodyAtNeutral, while foreLocal and
    /// handLocal are parent-relative.
    /// </summary>
    internal static bool TrySample(Player player, Transform upper, Transform fore, Transform hand, out Quaternion upperInBody, out Quaternion foreLocal, out Quaternion handLocal) {
        upperInBody = foreLocal = handLocal = Quaternion.identity;
        GameObject sampler = null;
        // Default-constructed so the finally block can test IsValid even when an exception is
        // thrown before PlayableGraph.Create.
        var graph = new PlayableGraph();
        try {
            var animator = player.m_animator;
            if (!animator || !animator.runtimeAnimatorController) throw new InvalidOperationException("player animation controller unavailable");
            var weapon = player.GetCurrentWeapon();
            // For a non-local player, the weapon comes from the prefab named by the visible
            // right-hand item and replaces GetCurrentWeapon's result when that prefab is found.
            if (player != Player.m_localPlayer && player.m_visEquipment && ObjectDB.instance) {
                var itemPrefab = ObjectDB.instance.GetItemPrefab(player.m_visEquipment.m_rightItem);
                if (itemPrefab) weapon = itemPrefab.GetComponent<ItemDrop>()?.m_itemData;
            }
            // Harpoons read the animation name from their primary attack and other weapons from
            // their secondary attack. A null weapon or attack gives an empty hint, so only the
            // generic throw-plus-spear/harpoon score can pick a clip.
            var attack = FishingSystem.Harpoon(weapon) ? weapon?.m_shared.m_attack : weapon?.m_shared.m_secondaryAttack;
            var hint = attack?.m_attackAnimation ?? "";
            var clips = animator.runtimeAnimatorController.animationClips.Where(c => c && c.length > 0f).Distinct().ToArray();
            // The highest score wins, and ties are broken by ordinal name so the choice is
            // deterministic. Clips scoring 0 are never chosen.
            var clip = clips.OrderByDescending(c => Rules.ThrowClipScore(c.name, hint)).ThenBy(c => c.name, StringComparer.Ordinal).FirstOrDefault(c => Rules.ThrowClipScore(c.name, hint) > 0);
            if (!clip) throw new InvalidOperationException("no native throw clip for '" + hint + "'; candidates: " + string.Join(", ", clips.Where(c => c.name.IndexOf("throw", StringComparison.OrdinalIgnoreCase) >= 0).Select(c => c.name)));
            // Release is the earliest positive time of a Hit or OnAttackTrigger event. When no
            // such event exists, NaN makes ThrowPoseTime fall back to a quarter of the clip
            // length.
            var release = clip.events.Where(e => e.time > 0f && (string.Equals(e.functionName, "Hit", StringComparison.OrdinalIgnoreCase) || string.Equals(e.functionName, "OnAttackTrigger", StringComparison.OrdinalIgnoreCase))).Select(e => e.time).DefaultIfEmpty(float.NaN).Min();
            var time = Rules.ThrowPoseTime(clip.length, release);
            var prefab = ZNetScene.instance && player.m_nview && player.m_nview.IsValid() ? ZNetScene.instance.GetPrefab(player.m_nview.GetZDO().GetPrefab()) : null;
            if (prefab == null) throw new InvalidOperationException("player prefab unavailable for canonical sampling");
            // Maps the live Animator's name path onto the prefab, so sampling runs on the prefab's
            // transforms rather than on the live rig the game is animating.
            var templateRoot = Equivalent(player.transform, animator.transform, prefab.transform);
            if (templateRoot == null) throw new InvalidOperationException("Animator path absent from player prefab");
            var prefabAnimator = templateRoot.GetComponent<Animator>();
            // The avatars must match so that the clip drives the same bone mapping on the copy as
            // on the live player.
            if (prefabAnimator == null || prefabAnimator.avatar != animator.avatar) throw new InvalidOperationException("live rig does not match the player prefab avatar");
            var templateUpper = Equivalent(animator.transform, upper, templateRoot);
            var templateFore = Equivalent(animator.transform, fore, templateRoot);
            var templateHand = Equivalent(animator.transform, hand, templateRoot);
            var liveBodyAtNeutral = Quaternion.identity;
            // Keeps the Animator object's rotation relative to the prefab root, with the sampler
            // placed at the origin.
            var samplerRoot = Quaternion.Inverse(prefab.transform.rotation) * templateRoot.rotation;
            var map = new Dictionary<Transform, Transform>();
            // The sampler is created hidden and inactive. Its Animator is only added and rebound
            // after the whole copied hierarchy exists.
            sampler = new GameObject("VikingSeafarer.NativeThrowSampler") { hideFlags = HideFlags.HideAndDontSave };
            sampler.SetActive(false);
            sampler.transform.SetPositionAndRotation(Vector3.zero, samplerRoot);
            sampler.transform.localScale = templateRoot.lossyScale;
            map.Add(templateRoot, sampler.transform);
            CopyChildren(templateRoot, sampler.transform, map);
            // Every arm bone must resolve in the prefab and have a copy in the map. Otherwise the
            // sampled bones would not correspond to the live ones.
            if (templateUpper == null || templateFore == null || templateHand == null || !map.TryGetValue(templateUpper, out var otherUpper) || !map.TryGetValue(templateFore, out var otherFore) || !map.TryGetValue(templateHand, out var otherHand)) throw new InvalidOperationException("arm paths do not match the canonical Animator hierarchy");
            var other = sampler.AddComponent<Animator>();
            other.avatar = animator.avatar;
            other.applyRootMotion = false;
            // With events off, sampling the clip cannot call Hit or attack callbacks on this
            // object.
            other.fireEvents = false;
            other.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            sampler.SetActive(true);
            other.Rebind();
            // These bind-pose rotations are captured right after Rebind, so the 0.1-degree check
            // below can tell whether the clip actually moved the arm.
            var untouchedUpper = otherUpper.localRotation;
            var untouchedFore = otherFore.localRotation;
            graph = PlayableGraph.Create("VikingSeafarer.NativeThrowSampler");
            // Manual update mode plus speed 0 freezes the clip at the chosen time, and Evaluate(0)
            // applies exactly that one frame.
            graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            var playable = AnimationClipPlayable.Create(graph, clip);
            playable.SetApplyFootIK(false);
            playable.SetApplyPlayableIK(false);
            playable.SetSpeed(0d);
            playable.SetTime(time);
            AnimationPlayableOutput.Create(graph, "Native throw preparation", other).SetSourcePlayable(playable);
            graph.Play();
            graph.Evaluate(0f);
            // The root placement is reapplied after evaluation, so bone positions are measured
            // with the same root as before sampling.
            sampler.transform.SetPositionAndRotation(Vector3.zero, samplerRoot);
            sampler.transform.localScale = templateRoot.lossyScale;
            // If both the upper arm and the forearm stay within 0.1 degrees of the bind pose, the
            // clip is treated as not driving this rig.
            var clipApplied = Quaternion.Angle(untouchedUpper, otherUpper.localRotation) >= 0.1f || Quaternion.Angle(untouchedFore, otherFore.localRotation) >= 0.1f;
            if (!clipApplied) throw new InvalidOperationException("native clip did not animate the arm");
            var upperRotation=otherUpper.rotation;var foreRotation=otherFore.rotation;var handRotation=otherHand.rotation;
            // upperSegment runs from shoulder to elbow and foreSegment from elbow to wrist, both
            // in sampler world space.
            var upperSegment=otherFore.position-otherUpper.position;var foreSegment=otherHand.position-otherFore.position;
            var weaponObject=player.m_visEquipment?player.m_visEquipment.m_rightItemInstance:null;
            var liveShaft=Vector3.zero;
            // The shaft direction toward the tip is expressed in live-hand space only when the
            // visible weapon is parented under the live hand and FindTip succeeds; otherwise it
            // stays zero. Below, otherHand.TransformDirection carries it onto the sampled hand.
            if(weaponObject!=null&&weaponObject.transform.IsChildOf(hand)&&ImpaledFish.FindTip(weaponObject.transform,out _,out var shaft))liveShaft=hand.InverseTransformDirection(weaponObject.transform.TransformDirection(shaft));
            // First tries a fit that keeps the weapon tip level. Only if that fails does it fall
            // back to the general fit, which also reports the wrist correction it used. On the
            // horizontal path wristDegrees stays 0.
            var horizontalGrip = ThrowArmGeometry.TryFitHorizontalGrip(N(upperSegment), N(foreSegment), N(otherHand.TransformDirection(liveShaft)), N(upperRotation), N(foreRotation), N(handRotation), N(liveBodyAtNeutral), out var upperSolution,
                out var foreSolution, out var handSolution);
            var wristDegrees = 0f;
            var fitted = horizontalGrip;
            if (!fitted) {
                fitted = ThrowArmGeometry.TryFit(N(upperSegment), N(foreSegment), N(upperRotation), N(foreRotation), N(handRotation), N(liveBodyAtNeutral), out upperSolution, out foreSolution,
                    out handSolution, out wristDegrees);
                Plugin.Log.LogWarning("Throw pose: horizontal grip unavailable; checking the bounded reference preparation.");
            }
            // This is the rejection text used when neither fit succeeds. It is replaced below when
            // a fit succeeds but then fails the checks.
            var rejection = "wrist correction " + wristDegrees.ToString("F1") + " degrees";
            var elbowAngle = ThrowArmGeometry.ElbowAngle(N(upperSegment), N(foreSegment));
            if (fitted) {
                otherUpper.rotation = U(upperSolution);
                otherFore.rotation = U(foreSolution);
                otherHand.rotation = U(handSolution);
                var finalUpper = otherFore.position - otherUpper.position;
                var finalFore = otherHand.position - otherFore.position;
                elbowAngle = ThrowArmGeometry.ElbowAngle(N(finalUpper), N(finalFore));
                var upperBody = Quaternion.Inverse(liveBodyAtNeutral) * finalUpper.normalized;
                var foreBody = Quaternion.Inverse(liveBodyAtNeutral) * finalFore.normalized;
                // The bounds depend on the path. Horizontal grip accepts an elbow of 65–115
                // degrees and a forearm y of at least 0.5, while the general fit accepts 75–100
                // degrees and y of at least 0.9. Both require the upper arm to be nearly level
                // (|y| ≤ 0.15) and to point along +x (x ≥ 0.75). For example, an elbow of 70
                // degrees passes only on the horizontal path.
                fitted = !float.IsNaN(elbowAngle) && elbowAngle >= (horizontalGrip ? 65f : 75f) && elbowAngle <= (horizontalGrip ? 115f : 100f) && Mathf.Abs(upperBody.y) <= 0.15f && upperBody.x >= 0.75f && foreBody.y >= (horizontalGrip ? 0.5f : 0.9f);
                if (fitted && horizontalGrip) {
                    var shaftDirection=otherHand.TransformDirection(liveShaft).normalized;
                    var deltaBefore=Quaternion.Inverse(foreRotation)*handRotation;
                    var deltaAfter=Quaternion.Inverse(otherFore.rotation)*otherHand.rotation;
                    // Horizontal grip also needs the shaft level to within 0.01, and the hand's
                    // rotation relative to the forearm must change by less than 0.1 degrees, so
                    // the fit keeps the grip intact.
                    fitted = Mathf.Abs(shaftDirection.y) < 0.01f && Quaternion.Angle(deltaBefore, deltaAfter) < 0.1f;
                }
                if(!fitted)rejection="Transform constraints, elbow "+elbowAngle.ToString("F1")+" degrees";
            }
            if(!fitted){var lift=Quaternion.Inverse(liveBodyAtNeutral);var liveUpper=lift*upperSegment.normalized;var liveFore=lift*foreSegment.normalized;
                throw new InvalidOperationException($"canonical '{clip.name}' rejected ({rejection}); upper {liveUpper:F3}, forearm {liveFore:F3}. No unvalidated fallback applied");}
            // The upper arm is returned relative to liveBodyAtNeutral, while the forearm and hand
            // are returned as local rotations of the fitted sampler bones.
            upperInBody = Quaternion.Inverse(liveBodyAtNeutral) * otherUpper.rotation;
            foreLocal = otherFore.localRotation;
            handLocal = otherHand.localRotation;
            if (!Valid(upperInBody) || !Valid(foreLocal) || !Valid(handLocal)) throw new InvalidOperationException("native clip did not produce a valid arm pose");
            Plugin.Log.LogInfo($"Throw pose: canonical prefab fit from '{clip.name}' at {time:F3}s / {clip.length:F3}s, weapon '{hint}', elbow {elbowAngle:F1} degrees, wrist adjustment {wristDegrees:F1} degrees, horizontal grip {horizontalGrip}; cached by weapon prefab.");
            return true;
        } catch (Exception e) { Plugin.Log.LogWarning("Throw pose: native preparation unavailable; visual pose skipped. See Throw aim diagnostics for input/attack status. " + e.Message); return false; }
        finally {
            // Runs on success and failure alike. The graph is destroyed only if it was created,
            // and the sampler is deactivated before being destroyed.
            if (graph.IsValid()) graph.Destroy();
            if (sampler != null) { sampler.SetActive(false); UnityEngine.Object.Destroy(sampler); }
        }
    }
    /// <summary>
    /// Converts to System.Numerics for ThrowArmGeometry, keeping the x, y, z, w component order in
    /// both directions.
    /// </summary>
    private static System.Numerics.Vector3 N(UnityEngine.Vector3 v) => new System.Numerics.Vector3(v.x, v.y, v.z);
    private static System.Numerics.Quaternion N(UnityEngine.Quaternion q) => new System.Numerics.Quaternion(q.x, q.y, q.z, q.w);
    private static UnityEngine.Quaternion U(System.Numerics.Quaternion q) => new UnityEngine.Quaternion(q.X, q.Y, q.Z, q.W);
    /// <summary>
    /// Builds the child-name path from target up to liveRoot, then replays it from templateRoot
    /// with Find. It returns null when target is null, is not under liveRoot, or any name is not
    /// found along the way. When target is liveRoot, it returns templateRoot itself.
    /// </summary>
    private static Transform Equivalent(Transform liveRoot, Transform target, Transform templateRoot) {
        var path = new Stack<string>(); var walk = target; for (; walk && walk != liveRoot; walk = walk.parent) path.Push(walk.name);
        if (walk != liveRoot) return null; walk = templateRoot;
        for (; path.Count > 0 && walk; walk = walk.Find(path.Pop())) {}
        return walk;
    }
    /// <summary>
    /// Depth-first copy of bare GameObjects that carry only local position, rotation and scale.
    /// Each source transform is mapped to its copy so that bones can be looked up later.
    /// </summary>
    private static void CopyChildren(Transform source, Transform parent, Dictionary<Transform, Transform> map) {
        foreach (Transform child in source) {
            var copy = new GameObject(child.name).transform; copy.SetParent(parent, worldPositionStays: false);
            copy.localPosition = child.localPosition; copy.localRotation = child.localRotation; copy.localScale = child.localScale;
            map.Add(child, copy); CopyChildren(child, copy, map);
        }
    }
    /// <summary>
    /// Accepts a quaternion only when its squared length is finite and strictly between 0.9 and
    /// 1.1.
    /// </summary>
    private static bool Valid(Quaternion q) { var m = q.x*q.x+q.y*q.y+q.z*q.z+q.w*q.w; return !float.IsNaN(m) && !float.IsInfinity(m) && m > .9f && m < 1.1f; }
}

/// <summary>
/// Chooses French only when the selected language is "French". Otherwise, including before
/// Localization exists, it falls back to English.
/// </summary>
internal static class Text {
    internal static string T(string fr, string en) => Localization.instance is not null && Localization.instance.GetSelectedLanguage() == "French" ? fr : en;
    /// <summary>
    /// Modifiers set to None are dropped, and the main key is always appended. For example,
    /// LeftControl with K gives "Left Ctrl + K".
    /// </summary>
    internal static string Shortcut(KeyboardShortcut shortcut) => string.Join(" + ", shortcut.Modifiers.Where(k => k != KeyCode.None).Select(Key).Concat(new[] { Key(shortcut.MainKey) }));
    internal static string Key(KeyCode key) => key switch { KeyCode.LeftAlt => T("Alt gauche","Left Alt"), KeyCode.RightAlt => T("Alt droit","Right Alt"),
        KeyCode.LeftControl => T("Ctrl gauche","Left Ctrl"), KeyCode.RightControl => T("Ctrl droit","Right Ctrl"),
        KeyCode.LeftShift => T("Maj gauche","Left Shift"), KeyCode.RightShift => T("Maj droite","Right Shift"),
        KeyCode.Space => T("Espace","Space"), KeyCode.None => T("Aucun","None"), KeyCode.Mouse0 => T("Clic gauche","Left mouse"), KeyCode.Mouse1 => T("Clic droit","Right mouse"), KeyCode.Mouse2 => T("Clic molette","Middle mouse"), _ => key.ToString() };
    internal static void Say(Player p, string fr, string en) => p.Message(MessageHud.MessageType.Center, T(fr, en));
}

internal static class Rules {
    /// <summary>
    /// Strips underscores, hyphens and spaces and lowercases; null becomes empty. For example, both
    /// "harpoon_throw" and "Harpoon-Throw" become "harpoonthrow", so ThrowClipScore gives them an
    /// exact-match score of 100.
    /// </summary>
    private static string ClipKey(string name) => (name ?? "").Replace("_", "").Replace("-", "").Replace(" ", "").ToLowerInvariant();

    // Native throw-clip selection. An attack whose own animation hint names a clip (e.g. "harpoon_throw")
    // selects that clip; otherwise any clip containing throw+spear/harpoon (e.g. Spear_Throw) is used.
    internal static int ThrowClipScore(string name, string attackHint) { var key = ClipKey(name); var hint = ClipKey(attackHint); if (hint.Length > 0 && key == hint) return 100; if (hint.Length >= 5 && (hint.Contains("spear") || hint.Contains("harpoon")) && key.Contains(hint)) return 80; return key.Contains("throw") && (key.Contains("spear") || key.Contains("harpoon")) ? 50 : 0; }
    // Pose at 75% of the authored release time, or a quarter of the clip when no release event is usable.
    internal static float ThrowPoseTime(float length, float release) => float.IsNaN(length) || float.IsInfinity(length) || length <= 0f ? 0f : release > 0f && release <= length && !float.IsNaN(release) ? release * 0.75f : length * 0.25f;
    /// <summary>
    /// Non-finite input gives 0, and anything else is clamped to ±35 degrees, so 50 becomes 35.
    /// PosePitch below clamps asymmetrically, to -45..55 degrees.
    /// </summary>
    internal static float PoseYaw(float degrees) => float.IsNaN(degrees) || float.IsInfinity(degrees) ? 0f : Math.Max(-35f, Math.Min(35f, degrees));
    internal static float PosePitch(float degrees) => float.IsNaN(degrees) || float.IsInfinity(degrees) ? 0f : Math.Max(-45f, Math.Min(55f, degrees));
    /// <summary>
    /// A harpoon may always aim, but a spear may aim only when no shield is held.
    /// </summary>
    internal static bool MayAimWeapon(bool spear, bool harpoon, bool shield) => harpoon || (spear && !shield);
    /// <summary>
    /// The stamp must be positive and its age must fall in [-0.5, 1) seconds. For example, now 10.2
    /// with stamp 10.5 gives an age of -0.3, which counts as fresh.
    /// </summary>
    internal static bool PoseHeartbeatFresh(double now, double stamp)=>stamp>0&&now-stamp>=-0.5&&now-stamp<1;
    /// <summary>
    /// Accepts modes 0 to 2, the values Bind understands: none, held weapon name, or spear drop.
    /// </summary>
    internal static bool ValidSpearCatchMode(int mode)=>mode>=0&&mode<=2;
    /// <summary>
    /// Only finite distances from 0 to 6 are followable.
    /// </summary>
    internal static bool CanFollowSpear(float distance)=>!float.IsNaN(distance)&&!float.IsInfinity(distance)&&distance>=0f&&distance<=6f;
    /// <summary>
    /// Duration is floored at 0.2 and the result clamped to 0..1. For example, 0.5 s of a 1 s
    /// duration gives 0.5, and a zero duration divides by 0.2.
    /// </summary>
    internal static float AimCharge(float seconds,float duration)=>Math.Max(0f,Math.Min(1f,seconds/Math.Max(0.2f,duration)));
    /// <summary>
    /// The maximum is clamped to 1..1.5. For example, charge 0.5 with maximum 1.4 gives 1.2.
    /// </summary>
    internal static float AimSpeedMultiplier(float charge,float maximum)=>1f+Math.Max(0f,Math.Min(1f,charge))*(Math.Max(1f,Math.Min(1.5f,maximum))-1f);
    /// <summary>
    /// Spread scales from 1 at no charge down to 0.25 at full charge.
    /// </summary>
    internal static float AimSpreadMultiplier(float charge)=>1f-0.75f*Math.Max(0f,Math.Min(1f,charge));
    internal static bool IsRestrictedCategory(string type,string skill)=>type=="Bow"||skill=="Bows"||skill=="Crossbows"||skill=="ElementalMagic"||skill=="BloodMagic"||type=="Staff";
    /// <summary>
    /// Levels of 1 or less cost 1, and each level above adds 0.25, so level 3 gives 1.5.
    /// </summary>
    internal static float ReelCostMultiplier(int level)=>1f+Math.Max(0,level-1)*0.25f;
    /// <summary>
    /// A NaN distance never passes, and all five conditions must hold.
    /// </summary>
    internal static bool MayRestore(long savedWorld,long currentWorld,bool alive,bool anchored,float distance,float maximum)=>savedWorld==currentWorld&&alive&&anchored&&!float.IsNaN(distance)&&distance<=maximum;
    /// <summary>
    /// The chum end time must lie in the future and no more than 120 seconds ahead.
    /// </summary>
    internal static bool ChumActive(double now,double until)=>!double.IsNaN(until)&&until>now&&until-now<=120d;
}

internal static class SpearCatch {
    /// <summary>
    /// ZDO keys for the impale mode, the spear drop's ZDOID and the held weapon's prefab name.
    /// </summary>
    internal const string Mode = "VS_impaleMode", DropId = "VS_impaleSpear", Weapon = "VS_impaleWeapon";
    /// <summary>
    /// Thread-static and null except while SpawnNativeSpear runs, so Capture records nothing
    /// outside that window.
    /// </summary>
    [ThreadStatic] private static List<ItemDrop> spawned;
    private static bool warned;
    internal static void Capture(ItemDrop drop) { spawned?.Add(drop); }
    internal static ItemDrop SpawnNativeSpear(Projectile projectile, Fish fish, Collider collider, Vector3 normal) {
        // The previous list is saved and restored in finally, so a nested call does not break an
        // outer capture.
        var previous = spawned;
        var captured = new List<ItemDrop>(); spawned = captured;
        try {
            projectile.SpawnOnHit(fish.gameObject, collider, normal);
            // Picks the first captured drop that has a valid network view and is a spear but not a
            // harpoon.
            var drop = captured.FirstOrDefault(d => d && d.m_nview && d.m_nview.IsValid() && FishingSystem.Spear(d.m_itemData) && !FishingSystem.Harpoon(d.m_itemData));
            // The warned flag is static, so this warning is logged only once per process.
            if (!drop && !warned) { warned = true; Plugin.Log.LogWarning("Native spear drop not found after fish impact; fish stays recoverable without attachment."); }
            return drop;
        } finally { spawned = previous; }
    }
    /// <summary>
    /// The payload order is player ID, harpoon flag, point, mode, then the drop ZDOID (or
    /// ZDOID.None). The receiver of VS_FishHitV2 must read it in the same order.
    /// </summary>
    internal static void SendHit(Fish fish, Player player, bool harpoon, Vector3 point, int mode = 0, ItemDrop spear = null) { var package = new ZPackage(); package.Write(player.GetPlayerID()); package.Write(harpoon); package.Write(point); package.Write(mode); package.Write(spear != null && spear.m_nview ? spear.m_nview.GetZDO().m_uid : ZDOID.None); fish.m_nview.InvokeRPC("VS_FishHitV2", package); }
    /// <summary>
    /// The local player's name comes from the right item's drop prefab, and a remote player's from
    /// the visual equipment hash. Anything other than a non-harpoon spear gives an empty string.
    /// </summary>
    internal static string HeldSpearName(Player player) {
        if (player == Player.m_localPlayer) { var item = player.GetRightItem(); return item?.m_dropPrefab && FishingSystem.Spear(item) && !FishingSystem.Harpoon(item) ? Utils.GetPrefabName(item.m_dropPrefab) : ""; }
        var equipment = player.m_visEquipment;
        var prefab = equipment && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(equipment.m_currentRightItemHash) : null;
        var info = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return info != null && FishingSystem.Spear(info.m_itemData) && !FishingSystem.Harpoon(info.m_itemData) ? Utils.GetPrefabName(prefab) : "";
    }
    internal static void Bind(Fish fish, Player player, int mode, ZDOID drop) {
        // The mode is cleared first, so an empty weapon name, a ZDOID.None drop, or a mode outside
        // 1..2 leaves the fish unbound.
        var zdo = fish.m_nview.GetZDO(); zdo.Set(Mode, 0);
        if (mode == 1) { var weapon = HeldSpearName(player); if (weapon.Length == 0) return; zdo.Set(Weapon, weapon); }
        else if (mode == 2) { if (drop == ZDOID.None) return; zdo.Set(DropId, drop); }
        else return;
        // Clears the same binding from other owned fish first: the same hunter for mode 1, or the
        // same drop for mode 2. One spear therefore ends up in at most one owned fish before this
        // fish's mode is set.
        foreach (var other in FishingSystem.Fishes()) if (other != fish && other.m_nview.IsOwner()) { var previous = other.m_nview.GetZDO(); if (previous.GetInt(Mode, 0) == mode && (mode == 1 ? previous.GetLong(FishingSystem.Hunter, 0) == player.GetPlayerID() : previous.GetZDOID(DropId) == drop)) previous.Set(Mode, 0); }
        zdo.Set(Mode, mode);
    }
    /// <summary>
    /// ImpaledFish is added lazily, only when the ZDO mode is nonzero. Without that component the
    /// method returns false.
    /// </summary>
    internal static bool Hold(Fish fish) { var hold = fish.GetComponent<ImpaledFish>(); if (!hold && fish.m_nview.GetZDO().GetInt(Mode, 0) != 0) hold = fish.gameObject.AddComponent<ImpaledFish>(); return hold && hold.Step(); }
}
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))] internal static class CaptureSpearDrop {
    /// <summary>
    /// Runs for every ItemDrop, but Capture keeps drops only while a SpearCatch capture list is
    /// active on this thread.
    /// </summary>
    private static void Postfix(ItemDrop __instance) { SpearCatch.Capture(__instance); }
}
internal sealed class FishVisual : MonoBehaviour {
    private Fish f; private LineRenderer line; private Material material;
    private void Awake() { f = GetComponent<Fish>(); }
    private void LateUpdate() {
        // The line is hidden unless the fish is valid, its status is 1 and its hunter player is
        // present.
        if (!f || !f.m_nview || !f.m_nview.IsValid() || FishingSystem.Status(f) != 1) { if (line) line.enabled = false; return; }
        var p = Player.GetPlayer(f.m_nview.GetZDO().GetLong(FishingSystem.Hunter)); if (!p) { if (line) line.enabled = false; return; }
        // Built lazily on first use. If the Sprites/Default shader is not found, nothing is drawn
        // and the next frame tries again.
        if (!line) { var shader = Shader.Find("Sprites/Default"); if (!shader) return; material = new Material(shader); line = gameObject.AddComponent<LineRenderer>(); line.material = material; line.startWidth = line.endWidth = 0.015f; line.startColor = line.endColor = new Color(.5f, .38f, .2f); line.positionCount = 2; line.useWorldSpace = true; }
        // The line starts half a metre below the hunter's eye point and ends at the fish.
        line.enabled = true; line.SetPosition(0, p.GetEyePoint() - Vector3.up * .5f); line.SetPosition(1, f.transform.position);
    }
    /// <summary>
    /// A material created with new Material must be destroyed explicitly, so it is cleaned up
    /// together with the line.
    /// </summary>
    private void OnDestroy() { if (material) Destroy(material); if (line) Destroy(line); }
}
