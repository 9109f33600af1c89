/*
 * Pins a speared fish's rigidbody to the head of the spear that hit it, and bends a player's right
 * arm toward a throwing pose while they aim. Other code calls ImpaledFish.Step, which reads the
 * fish's replicated impale mode and finds the spear's rendered object, either in the hunter's hand
 * or as a world item. It locates the head with FindTip, moves the kinematic body there, and
 * returns false once the fish is let go. A Harmony postfix on Player.Awake adds ThrowAimPose to
 * each player. That component publishes the local player's aimed weapon and a heartbeat into the
 * player's ZDO, blends the arm bones in LateUpdate on every client, and undoes its own writes at
 * the next Update or FixedUpdate. Both classes save the physics or bone state they change and put
 * it back when they stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VikingSeafarer
{
    internal sealed class ImpaledFish : MonoBehaviour
    {
        private Fish fish;
        private GameObject visual;
        /// <summary>
        /// Head point and shaft direction in the local space of visual, as FindTip returns them;
        /// Step turns them into world space on each call.
        /// </summary>
        private Vector3 tip;
        private Vector3 axis;
        /// <summary>
        /// True while Freeze holds the body. The two flags below keep the body's settings from the
        /// first Freeze only, so a repeated call never records the frozen state as the one to
        /// restore.
        /// </summary>
        private bool frozen;
        private bool oldKinematic;
        private bool oldGravity;
        private GameObject collisionTarget;
        /// <summary>
        /// Holds only the pairs this component switched off, so restoring never re-enables pairs
        /// that were already ignored before.
        /// </summary>
        private readonly List<(Collider, Collider)> ignored = new List<(Collider, Collider)>();
        /// <summary>
        /// Unscaled time when the spear object first went missing, or -1 while it is present; it
        /// drives the two-second grace in Step.
        /// </summary>
        private float missingSince = -1f;
        private void Awake() { fish = GetComponent<Fish>(); }
        /// <summary>
        /// Returns true while the fish is held at the spear head and false once it is let go. Every
        /// false path runs Restore, directly or through Detach, so the body goes back to its saved
        /// physics settings.
        /// </summary>
        internal bool Step()
        {
            // Without a valid network view or body nothing can be read or moved, so this path
            // restores locally and writes nothing to the ZDO.
            if (!fish || !fish.m_nview || !fish.m_nview.IsValid() || !fish.m_body) { Restore(); return false; }
            var z = fish.m_nview.GetZDO(); int mode = z.GetInt(SpearCatch.Mode);
            // Fishing switched off, a fishing status other than 2, or mode 0 release the fish
            // locally without clearing the replicated mode.
            if (!Plugin.Fishing.Value || FishingSystem.Status(fish) != 2 || mode == 0) { Restore(); return false; }
            GameObject spear = null, ignoreTarget = null;
            // Mode 1 means the spear is held and mode 2 that it lies in the world. Mode 2 without
            // a ZNetScene, and any other non-zero mode, reach the final else and detach.
            if (mode == 1)
            { // spear in the hunter's hand
                var hunter = Player.GetPlayer(z.GetLong(FishingSystem.Hunter));
                if (hunter && !hunter.IsDead() && !hunter.IsTeleporting())
                {
                    var name = SpearCatch.HeldSpearName(hunter);
                    // The held spear must match, by name, the weapon recorded in the ZDO. On a
                    // remote client a mismatch leaves spear null and falls into the grace below.
                    // Only the hunter's own client treats a mismatch as the spear leaving the
                    // hand.
                    if (name.Length > 0 && name == z.GetString(SpearCatch.Weapon, string.Empty) && hunter.m_visEquipment)
                    { spear = hunter.m_visEquipment.m_rightItemInstance; ignoreTarget = hunter.gameObject; }
                    else if (hunter == Player.m_localPlayer) return Detach(); // the spear really left
                }
                else return Detach();
            }
            else if (mode == 2 && ZNetScene.instance) // spear lying in the world
            {
                // If the spear item isn't instantiated here, or isn't a plain spear, spear stays
                // null and the grace timer runs instead of detaching at once.
                var world = ZNetScene.instance.FindInstance(z.GetZDOID(SpearCatch.DropId));
                var item = world ? world.GetComponent<ItemDrop>() : null;
                if (item != null && FishingSystem.Spear(item.m_itemData) && !FishingSystem.Harpoon(item.m_itemData)) { spear = world; ignoreTarget = world; }
            }
            else return Detach();
            if (spear == null || !spear.activeInHierarchy)
            { // mesh off mid-animation? Give it a beat before letting the fish go.
                // Example: the mesh vanishes at t = 10.0. The fish stays frozen where it is and
                // Step keeps returning true until t passes 12.0, when it detaches. Unscaled time
                // keeps this independent of the game's time scale.
                if (missingSince < 0f) missingSince = Time.unscaledTime;
                if (Time.unscaledTime - missingSince > 2f) return Detach();
                Freeze(); return true;
            }
            // Reset here, so the next disappearance gets its own full two seconds.
            missingSince = -1f;
            // A different spear object needs a new tip. A spear with no rendered mesh, or a
            // longest side of 0.2 or less, releases the fish.
            if (visual != spear) { visual = spear; if (!FindTip(spear.transform, out tip, out axis)) return Detach(); }
            // Tip and axis follow the spear's current transform, so the fish moves and turns with
            // it.
            var point = spear.transform.TransformPoint(tip);
            var dir = spear.transform.TransformDirection(axis).normalized;
            if (!Rules.CanFollowSpear(Vector3.Distance(point, fish.transform.position))) return Detach(); // torn loose
            // Terrain, building pieces or static geometry between the fish and the head release
            // it, rather than letting it be pulled through them.
            if (Physics.Linecast(fish.transform.position, point, LayerMask.GetMask("terrain", "piece", "static_solid"), QueryTriggerInteraction.Ignore)) return Detach();
            // Collisions with the holder's or the item's colliders are turned off so the pinned
            // fish doesn't push against what carries the spear.
            Freeze(); IgnoreTarget(ignoreTarget);
            // The fish's up axis is turned onto the shaft direction, so it lies along the spear.
            var rot = Quaternion.FromToRotation(Vector3.up, dir);
            fish.m_body.position = point; fish.m_body.rotation = rot;
            return true;
        }
        // Detach: clear the replicated ZDO; the flop block lets go on its next
        // frame and the ordinary fallback handles a fish left in mid-air.
        private bool Detach()
        {
            // Only the owner of the fish's ZDO writes mode 0. Other clients just restore locally
            // and follow the replicated value.
            if (fish && fish.m_nview && fish.m_nview.IsValid() && fish.m_nview.IsOwner()) fish.m_nview.GetZDO().Set(SpearCatch.Mode, 0);
            Restore(); return false;
        }
        /// <summary>
        /// Saves the physics settings once, then makes the body kinematic and gravity-free so Step
        /// can place it directly. A second call while frozen does nothing.
        /// </summary>
        private void Freeze()
        {
            if (!fish.m_body || frozen) return;
            oldKinematic = fish.m_body.isKinematic; oldGravity = fish.m_body.useGravity;
            // Velocities are cleared only when the body was still dynamic.
            if (!oldKinematic) { fish.m_body.velocity = Vector3.zero; fish.m_body.angularVelocity = Vector3.zero; }
            fish.m_body.useGravity = false; fish.m_body.isKinematic = true; frozen = true;
        }
        /// <summary>
        /// Keeps collisions off between the fish and one target at a time. A new target first
        /// restores the previous pairs, null leaves nothing ignored, and the same target again does
        /// no work. Example: the hunter drops the spear, so the target changes from the player
        /// object to the item, and the player's pairs are re-enabled.
        /// </summary>
        private void IgnoreTarget(GameObject target)
        {
            if (collisionTarget == target) return; RestoreCollisions(); collisionTarget = target;
            if (target == null) return;
            foreach (var c in fish.GetComponentsInChildren<Collider>()) foreach (var other in target.GetComponentsInChildren<Collider>())
                if (c != other && !Physics.GetIgnoreCollision(c, other)) { Physics.IgnoreCollision(c, other); ignored.Add((c, other)); }
        }
        private void RestoreCollisions()
        {
            // Pairs whose colliders were destroyed meanwhile are skipped by Unity's null check.
            foreach (var pair in ignored) if (pair.Item1 && pair.Item2) Physics.IgnoreCollision(pair.Item1, pair.Item2, false);
            ignored.Clear(); collisionTarget = null;
        }
        /// <summary>
        /// Returns the body to its saved kinematic and gravity flags and clears the cached spear
        /// object, so the next Step locates the tip again. Calling it when nothing is held changes
        /// nothing.
        /// </summary>
        private void Restore()
        {
            if (frozen && fish && fish.m_body) { fish.m_body.isKinematic = oldKinematic; fish.m_body.useGravity = oldGravity; }
            frozen = false; visual = null; missingSince = -1f; RestoreCollisions();
        }
        private void OnDestroy() { Restore(); }
        // The longest axis of the rendered meshes' bounds is the shaft; the
        // end farther from the grip origin is taken as the head, and the tip
        // point sits a little inside it.
        internal static bool FindTip(Transform root, out Vector3 point, out Vector3 direction)
        {
            Bounds bounds = default; bool any = false;
            foreach (var f in root.GetComponentsInChildren<MeshFilter>())
            {
                if (!f.sharedMesh || !f.GetComponent<MeshRenderer>()) continue;
                var mb = f.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign for x, y and z, so i from 0 to 7 visits
                    // all eight corners of the mesh's own bounding box.
                    var corner = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Corners pass through world space into root's local space, so child mesh
                    // offsets are included and the result is in the frame Step converts with
                    // root's transform.
                    var world = root.InverseTransformPoint(f.transform.TransformPoint(corner));
                    if (!any) { bounds = new Bounds(world, Vector3.zero); any = true; }
                    else bounds.Encapsulate(world);
                }
            }
            // With no rendered mesh it fails, leaving the direction at up.
            point = default; direction = Vector3.up;
            if (!any) return false;
            var size = bounds.size;
            // Ties go to the later axis: equal x and y lead to comparing y with z, and equal y and
            // z pick z. Example: size (0.1, 1.8, 0.1) gives axis 1, the y axis.
            int axis = size.x > size.y ? (size.x > size.z ? 0 : 2) : (size.y > size.z ? 1 : 2);
            direction = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
            var plus = bounds.center + direction * bounds.extents[axis];
            var minus = bounds.center - direction * bounds.extents[axis];
            // sqrMagnitude is the distance from root's origin, which is taken as the grip.
            // Example: center (0, 0.5, 0) with y extent 0.9 puts plus at y 1.4 and minus at y
            // -0.4, so the direction stays up.
            if (minus.sqrMagnitude > plus.sqrMagnitude) direction = -direction;
            // Continuing the example, the tip lands at y = 0.5 + 0.9 × 0.82 ≈ 1.24, about 0.16
            // short of the end.
            point = bounds.center + direction * bounds.extents[axis] * 0.82f;
            // Point and direction are still filled in when a longest side of 0.2 or less makes
            // this return false.
            return size[axis] > 0.2f;
        }
    }

    // Blends a player's right arm toward a throwing pose while aiming a
    // throw. The local player replicates only the weapon and a heartbeat;
    // the pose is sampled once per weapon from the native animation and
    // written after the animator without taking over its bones.
    [DefaultExecutionOrder(10000)]
    internal sealed class ThrowAimPose : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys for the heartbeat stamp in milliseconds, the hash of the aimed weapon's prefab
        /// name, and whether that weapon is a harpoon.
        /// </summary>
        private static readonly int PoseStamp = "VS_aimPoseStamp".GetStableHashCode();
        private static readonly int PoseWeapon = "VS_aimPoseWeapon".GetStableHashCode();
        private static readonly int PoseHarpoon = "VS_aimPoseHarpoon".GetStableHashCode();
        /// <summary>
        /// Every live component, so Shutdown can undo and remove all of them.
        /// </summary>
        private static readonly HashSet<ThrowAimPose> instances = new HashSet<ThrowAimPose>();
        private Player player;
        private Transform upper, fore, hand;
        /// <summary>
        /// Before holds the animator's rotations for this frame, and Written holds what LateUpdate
        /// left. Restore uses both to undo only the bones that nothing has changed since.
        /// </summary>
        private Quaternion upperBefore, foreBefore, handBefore;
        private Quaternion upperWritten, foreWritten, handWritten;
        /// <summary>
        /// The sampled native pose: the upper arm relative to the yaw-only body frame, and the
        /// forearm and hand as local rotations.
        /// </summary>
        private Quaternion neutralUpperInBody, neutralFore, neutralHand;
        private bool neutralReady; private int preparedWeapon;
        private readonly ThrowPoseCache<PreparedPose> preparations = new ThrowPoseCache<PreparedPose>();
        private RuntimeAnimatorController sampledController; private Animator resolvedAnimator; private Avatar resolvedAvatar;
        private float aimYaw, aimPitch; private bool applied, resolved, warned;
        /// <summary>
        /// What Publish last wrote, and the unscaled time when a resend is due.
        /// </summary>
        private bool sentActive; private float blend, nextPublish; private int sentWeapon;
        private void Awake() { player = GetComponent<Player>(); instances.Add(this); }
        private void FixedUpdate() => Restore();
        /// <summary>
        /// Undoing last frame's write before game logic and animation keeps the pose from stacking
        /// onto itself.
        /// </summary>
        private void Update() { Restore(); if (player == Player.m_localPlayer) Publish(); }
        /// <summary>
        /// Runs only on the owning client. While the player aims, it rewrites all three keys every
        /// 0.1 s, which refreshes the stamp as a heartbeat. A change of aim state or weapon is sent
        /// at once. Once aiming stops, it writes weapon 0 and stamp 0 once and then stays silent.
        /// </summary>
        private void Publish()
        {
            if (!player || !player.m_nview || !player.m_nview.IsValid() || !player.m_nview.IsOwner()) return;
            bool wants = Plugin.ThrowPose.Value && WaterThrowAim.Active;
            var current = player.GetCurrentWeapon();
            int weapon = 0;
            // The stable hash of the drop prefab name is the value WantsPose compares with a
            // remote player's visible right item.
            if (wants && current != null && current.m_dropPrefab != null)
                weapon = Utils.GetPrefabName(current.m_dropPrefab).GetStableHashCode();
            wants &= weapon != 0;
            if (wants == sentActive && weapon == sentWeapon && Time.unscaledTime < nextPublish) return;
            if (!wants && !sentActive && sentWeapon == 0) return; // no frame owed the peers
            nextPublish = Time.unscaledTime + 0.1f; sentActive = wants; sentWeapon = weapon;
            var z = player.m_nview.GetZDO();
            z.Set(PoseWeapon, weapon);
            z.Set(PoseHarpoon, FishingSystem.Harpoon(current));
            // The stamp is FishingSystem.Now in milliseconds, and 0 marks the pose as off.
            z.Set(PoseStamp, wants ? (long)(FishingSystem.Now * 1000) : 0L);
        }
        /// <summary>
        /// The local player uses its own aim state. A remote player is posed only while the
        /// heartbeat is fresh and the published weapon is the one visibly in their right hand.
        /// </summary>
        private bool WantsPose()
        {
            if (player == Player.m_localPlayer) return WaterThrowAim.Active;
            if (!player.m_nview || !player.m_nview.IsValid() || !player.m_visEquipment) return false;
            var z = player.m_nview.GetZDO();
            // The stamp is turned back into seconds so Rules.PoseHeartbeatFresh compares it on the
            // same clock as Now.
            if (!Rules.PoseHeartbeatFresh(FishingSystem.Now, z.GetLong(PoseStamp) / 1000.0)) return false;
            int weapon = z.GetInt(PoseWeapon);
            if (weapon == 0 || player.m_visEquipment.m_rightItem != weapon) return false;
            // Only the harpoon may keep its pose through a shield.
            return z.GetBool(PoseHarpoon) || !WaterThrowAim.HasShield(player);
        }
        private void LateUpdate()
        {
            // Any of these states, or a null graphics device, drops the pose at once instead of
            // fading it out.
            if (!player || !Plugin.ThrowPose.Value || player.IsDead() || player.IsTeleporting() || player.InAttack() ||
                player.InDodge() || player.IsStaggering() || player.IsAttached() || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            { ResetPose(); return; }
            bool wants = WantsPose();
            // The local player is posed only while holding an eligible weapon.
            if (player == Player.m_localPlayer && !WaterThrowAim.WeaponEligible(player)) { ResetPose(); return; }
            // Blend moves by deltaTime / 0.22 each frame, so a full fade in or out takes 0.22 s,
            // about 13 frames at 60 frames per second.
            blend = Mathf.MoveTowards(blend, wants ? 1f : 0f, Time.deltaTime / 0.22f);
            // Once fully faded out, nothing is written this frame, so Restore has nothing to undo.
            if (blend <= 0f) { aimYaw = aimPitch = 0f; return; }
            if (!ResolveArm()) return;
            var rendered = player.m_visEquipment ? player.m_visEquipment.m_rightItemInstance : null;
            // Posing goes ahead only when the rendered weapon hangs under the resolved hand bone.
            if (rendered == null || !rendered.activeInHierarchy || !rendered.transform.IsChildOf(hand)) { ResetPose(); return; }
            // A controller change invalidates every sampled pose.
            var controller = player.m_animator ? player.m_animator.runtimeAnimatorController : null;
            if (sampledController != controller) { sampledController = controller; preparations.Clear(); neutralReady = false; }
            int weapon = player.m_visEquipment.m_rightItem;
            if (weapon == 0 || player.m_visEquipment.m_currentRightItemHash != weapon) { ResetPose(); return; }
            // The local player's rendered weapon must match the equipped one.
            if (player == Player.m_localPlayer)
            {
                var current = player.GetCurrentWeapon();
                if (current?.m_dropPrefab == null || Utils.GetPrefabName(current.m_dropPrefab).GetStableHashCode() != weapon) { ResetPose(); return; }
            }
            // A new weapon needs its own neutral pose, and its aim restarts from zero.
            if (preparedWeapon != weapon) { preparedWeapon = weapon; neutralReady = false; aimYaw = aimPitch = 0f; }
            var look = player.GetLookDir();
            var flatForward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
            // A near-zero or non-finite look or forward vector skips this frame without resetting
            // the blend.
            if (!Finite(look) || look.sqrMagnitude < 0.01f || !Finite(flatForward) || flatForward.sqrMagnitude < 0.01f) return;
            var body = Quaternion.LookRotation(flatForward.normalized, Vector3.up);
            // The look direction is expressed in a yaw-only body frame. Example: looking level
            // along the body's forward gives (0, 0, 1), so yaw 0 and pitch 0. Looking 30 degrees
            // up gives y = 0.5, so the raw pitch is 30 before Rules adjusts it.
            var local = Quaternion.Inverse(body) * look.normalized;
            float targetYaw = Rules.PoseYaw(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg);
            float targetPitch = Rules.PosePitch(Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg);
            // Sample the native arm pose once per weapon before any correction.
            if (!neutralReady && !PrepareNeutral()) { blend = 0f; return; }
            // The animator's pose for this frame is saved before any write. It is both the start
            // of the slerp and what Restore puts back.
            upperBefore = upper.localRotation; foreBefore = fore.localRotation; handBefore = hand.localRotation; applied = true;
            // Aim angles move at 120 degrees per second, with deltaTime capped at 0.05 s, so a
            // frame hitch moves them at most 6 degrees.
            float step = 120f * Mathf.Min(Time.deltaTime, 0.05f);
            aimYaw = Mathf.MoveTowards(aimYaw, targetYaw, step);
            aimPitch = Mathf.MoveTowards(aimPitch, targetPitch, step);
            // Pitch is negated because a positive Euler x angle tips forward downward in Unity, so
            // a positive aimPitch raises the arm.
            var target = body * Quaternion.Euler(-aimPitch, aimYaw, 0f);
            upper.rotation = target * neutralUpperInBody;
            fore.localRotation = neutralFore;
            hand.localRotation = neutralHand;
            // Setting the world rotation and reading localRotation back converts the desired
            // upper-arm pose into its parent's space for the slerp.
            var desiredUpper = upper.localRotation;
            // Blend mixes from the animator's pose toward the desired one; at 0.5 each bone sits
            // halfway.
            upper.localRotation = Quaternion.Slerp(upperBefore, desiredUpper, blend);
            fore.localRotation = Quaternion.Slerp(foreBefore, neutralFore, blend);
            hand.localRotation = Quaternion.Slerp(handBefore, neutralHand, blend);
            upperWritten = upper.localRotation; foreWritten = fore.localRotation; handWritten = hand.localRotation;
        }
        /// <summary>
        /// Takes the pose from the cache, or samples it once through NativeThrowPose. A refused or
        /// failed sample returns false, and LateUpdate then sets blend to 0. On success the aim
        /// angles reset, so the arm eases in from the native pose.
        /// </summary>
        private bool PrepareNeutral()
        {
            if (!preparations.TryGet(preparedWeapon, out var cached))
            {
                if (!preparations.BeginSample(preparedWeapon)) return false;
                // TrySample fills the cached struct's fields directly through its out parameters.
                if (!NativeThrowPose.TrySample(player, upper, fore, hand, out cached.Upper, out cached.Fore, out cached.Hand)) return false;
                preparations.StoreValidated(preparedWeapon, cached);
            }
            neutralUpperInBody = cached.Upper; neutralFore = cached.Fore; neutralHand = cached.Hand;
            neutralReady = true; aimYaw = 0f; aimPitch = 0f;
            return neutralReady;
        }
        private void ResetPose() { Restore(); blend = 0f; aimYaw = aimPitch = 0f; }
        private bool ResolveArm()
        {
            var animator = player.m_animator; var avatar = animator ? animator.avatar : null;
            // A new animator or avatar drops the bones and every cached pose, since they belong to
            // the old rig.
            if (resolvedAnimator != animator || resolvedAvatar != avatar)
            { resolvedAnimator = animator; resolvedAvatar = avatar; upper = fore = hand = null; resolved = neutralReady = false; preparations.Clear(); }
            // A destroyed bone compares equal to null here but not through ReferenceEquals below.
            // A destroyed rig is therefore looked up again, while a rig that was set to null after
            // failing stays unsupported.
            if (resolved && upper && fore && hand) return true;
            // A rig that failed to resolve stays unsupported until the animator changes.
            if (resolved && ReferenceEquals(upper, null)) return false;
            neutralReady = false; preparations.Clear(); resolved = true;
            if (animator && animator.avatar && animator.avatar.isValid && animator.isHuman)
            {
                upper = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                fore = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                hand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            }
            if (!upper || !fore || !hand)
            {
                // Mixamo uses colon names and generic exports often use plain
                // spellings.
                var bones = (player.m_visual ? player.m_visual.transform : player.transform).GetComponentsInChildren<Transform>(true);
                hand = Find(bones, "righthand", "handr", "rhand");
                fore = Find(bones, "rightforearm", "rightlowerarm", "lowerarmr", "forearmr");
                upper = Find(bones, "rightarm", "rightupperarm", "upperarmr");
            }
            // The three bones must form a parent chain, upper above forearm above hand, so
            // unrelated matches elsewhere in the hierarchy are rejected.
            if (upper != null && fore != null && hand != null && fore.IsChildOf(upper) && hand.IsChildOf(fore)) return true;
            upper = fore = hand = null;
            // The warning is logged once per component.
            if (!warned) { warned = true; Plugin.Log.LogWarning("Throw pose: unsupported player arm rig; aiming remains available without the preparation pose."); }
            return false;
        }
        /// <summary>
        /// Returns the first bone in hierarchy order whose normalized name is in the list.
        /// Normalizing keeps the text after the last colon, removes underscores, dots and spaces,
        /// and lowercases it. Example: "rig:RightForeArm" becomes "rightforearm", and "upper_arm.R"
        /// becomes "upperarmr".
        /// </summary>
        private static Transform Find(Transform[] bones, params string[] names)
        {
            return bones.FirstOrDefault(t =>
            {
                var n = t.name;
                int colon = n.LastIndexOf(':');
                if (colon >= 0) n = n.Substring(colon + 1);
                n = n.Replace("_", "").Replace(".", "").Replace(" ", "").ToLowerInvariant();
                return names.Contains(n);
            });
        }
        /// <summary>
        /// Puts the animator's rotation back on each bone still within 0.05 degrees of what
        /// LateUpdate wrote. A bone already changed by the animator or other code is left alone.
        /// Clearing applied makes it act once per write.
        /// </summary>
        private void Restore()
        {
            if (!applied) return;
            if (upper != null && Quaternion.Angle(upper.localRotation, upperWritten) < 0.05f) upper.localRotation = upperBefore;
            if (fore != null && Quaternion.Angle(fore.localRotation, foreWritten) < 0.05f) fore.localRotation = foreBefore;
            if (hand != null && Quaternion.Angle(hand.localRotation, handWritten) < 0.05f) hand.localRotation = handBefore;
            applied = false;
        }
        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
        private struct PreparedPose { internal Quaternion Upper, Fore, Hand; }
        private static bool Finite(Vector3 v) => Finite(v.x) && Finite(v.y) && Finite(v.z);
        private void OnDisable() => ResetPose();
        private void OnDestroy() { Restore(); instances.Remove(this); }
        /// <summary>
        /// Disables, unposes and destroys every live component, iterating over a copy of the set,
        /// then empties the set.
        /// </summary>
        internal static void Shutdown()
        {
            foreach (var pose in instances.ToArray()) if (pose)
            { pose.enabled = false; pose.Restore(); Destroy(pose); }
            instances.Clear();
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Player), "Awake")]
    internal static class AddThrowAimPose
    {
        /// <summary>
        /// Adds the pose component to each player after its Awake, unless one is already there.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (!__instance.GetComponent<ThrowAimPose>()) __instance.gameObject.AddComponent<ThrowAimPose>();
        }
    }
}
