// Stand-in for the Unity engine's animation system and playables (the engine can't be had here):
// clips hold keyed bone rotations by transform path, which a PlayableGraph writes onto the bound
// Animator's transforms when it is evaluated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HumanBodyBones { RightUpperArm = 14, RightLowerArm = 16, RightHand = 18 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    /// <summary>A human avatar names the transform of each bone it maps.</summary>
    public sealed class Avatar : Object
    {
        public readonly Dictionary<HumanBodyBones, string> humanBones = new Dictionary<HumanBodyBones, string>();
        public bool isValid => true;
        public bool isHuman => humanBones.Count > 0;
    }

    public sealed class AnimationEvent { public float time; public string functionName; }

    public sealed class AnimationClip : Object
    {
        private readonly Dictionary<string, SortedList<float, Quaternion>> curves = new Dictionary<string, SortedList<float, Quaternion>>();
        public float length;
        public AnimationEvent[] events = new AnimationEvent[0];
        /// <summary>Keys the local rotation of the transform at path (relative to the Animator) at a time.</summary>
        public void SetRotation(string path, float time, Quaternion localRotation)
        {
            if (!curves.TryGetValue(path, out var keys)) curves[path] = keys = new SortedList<float, Quaternion>();
            keys[time] = localRotation; length = Math.Max(length, time);
        }
        internal void SampleOnto(Transform root, float time)
        {
            foreach (var (path, keys) in curves)
            {
                var bone = root.Find(path); if (!bone) continue;
                int next = keys.Keys.TakeWhile(k => k < time).Count();
                if (next == 0 || next == keys.Count) { bone.localRotation = keys.Values[Math.Min(next, keys.Count - 1)]; continue; }
                float a = keys.Keys[next - 1], b = keys.Keys[next];
                bone.localRotation = Quaternion.Slerp(keys.Values[next - 1], keys.Values[next], (time - a) / (b - a));
            }
        }
    }

    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips = new AnimationClip[0]; }

    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
        public bool applyRootMotion, fireEvents = true;
        public AnimatorCullingMode cullingMode;
        public bool isHuman => avatar && avatar.isHuman;
        public Transform GetBoneTransform(HumanBodyBones bone) =>
            isHuman && avatar.humanBones.TryGetValue(bone, out var name) ? GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name) : null;
        /// <summary>Binds the controller to the current hierarchy; the stand-in keeps no bindings to reset.</summary>
        public void Rebind() { }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        internal sealed class Data { public bool destroyed; public readonly List<Animations.AnimationPlayableOutput> outputs = new List<Animations.AnimationPlayableOutput>(); }
        internal Data data;
        public static PlayableGraph Create(string name) => new PlayableGraph { data = new Data() };
        public bool IsValid() => data != null && !data.destroyed;
        public void SetTimeUpdateMode(DirectorUpdateMode mode) { }
        /// <summary>
        /// Play does nothing and the update mode is ignored, so poses change only when Evaluate is
        /// called. Unity advances a playing graph by itself each frame unless its mode is Manual.
        /// </summary>
        public void Play() { }
        public void Destroy() => data.destroyed = true;
        /// <summary>Advances every clip by its speed times deltaTime and writes its pose onto its Animator.</summary>
        public void Evaluate(float deltaTime)
        {
            foreach (var output in data.outputs)
            {
                var source = output.source; if (source?.clip == null || !output.target) continue;
                source.time += deltaTime * source.speed;
                // The clip's events are never raised here, whatever fireEvents says. Unity calls
                // each event's function on the Animator's GameObject when playback passes that
                // event's time.
                source.clip.SampleOnto(output.target.transform, (float)source.time);
            }
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public sealed class AnimationClipPlayable
    {
        internal AnimationClip clip; internal double time, speed = 1d;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { clip = clip };
        public void SetApplyFootIK(bool value) { }
        public void SetApplyPlayableIK(bool value) { }
        public void SetSpeed(double value) => speed = value;
        public void SetTime(double value) => time = value;
    }

    public sealed class AnimationPlayableOutput
    {
        internal Animator target; internal AnimationClipPlayable source;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var output = new AnimationPlayableOutput { target = target }; graph.data.outputs.Add(output); return output;
        }
        public void SetSourcePlayable(AnimationClipPlayable playable) => source = playable;
    }
}
