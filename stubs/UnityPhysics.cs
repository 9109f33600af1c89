// Stand-in for the Unity engine's physics and rendering components (the engine can't be had here):
// box colliders tested by Linecast against their world bounds, rigidbodies moved by velocity in the
// fixed step, and renderers that only keep their settings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class LayerMask
    {
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "character", "piece", "terrain", "static_solid", "item" };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        /// <summary>World-space box that holds all eight corners of the local box.</summary>
        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { if (ignore) { ignored.Add((a, b)); ignored.Add((b, a)); } else { ignored.Remove((a, b)); ignored.Remove((b, a)); } }
        public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains((a, b));
        /// <summary>
        /// UseGlobal skips triggers here, just as Ignore does; Unity resolves UseGlobal through
        /// Physics.queriesHitTriggers, which is true by default, so there a default Linecast also
        /// hits triggers.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Hits(start, end, layerMask, triggers != QueryTriggerInteraction.Collide).Any();
        /// <summary>Active colliders on the mask's layers that the segment enters, nearest first, with the entry point.</summary>
        public static IEnumerable<(Collider collider, Vector3 point)> Hits(Vector3 start, Vector3 end, int layerMask = ~0, bool skipTriggers = true)
        {
            var hits = new List<(Collider, Vector3, float)>();
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & 1 << c.gameObject.layer) != 0 && !(skipTriggers && c.isTrigger) && Enter(c.bounds, start, end, out var t)) hits.Add((c, start + (end - start) * t, t));
            return hits.OrderBy(h => h.Item3).Select(h => (h.Item1, h.Item2));
        }
        private static bool Enter(Bounds b, Vector3 start, Vector3 end, out float t)
        {
            float lo = 0f, hi = 1f; t = 0f;
            for (int i = 0; i < 3; i++)
            {
                float d = end[i] - start[i], min = b.min[i], max = b.max[i];
                if (Math.Abs(d) < 1e-8f) { if (start[i] < min || start[i] > max) return false; continue; }
                float a = (min - start[i]) / d, z = (max - start[i]) / d;
                lo = Math.Max(lo, Math.Min(a, z)); hi = Math.Min(hi, Math.Max(a, z));
                if (lo > hi) return false;
            }
            t = lo; return true;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public bool isKinematic, useGravity = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        internal void Step(float dt)
        {
            if (isKinematic) return;
            if (useGravity) velocity += Physics.gravity * dt;
            position += velocity * dt;
            if (angularVelocity.sqrMagnitude > 0f) rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * rotation;
        }
    }

    public sealed class Mesh : Object { public Bounds bounds; }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    /// <summary>
    /// material is a plain field in this stub; Unity's Renderer.material getter clones a shared
    /// material so that the renderer gets its own instance.
    /// </summary>
    public class Renderer : Component { public bool enabled = true; public Material material; }
    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public bool useWorldSpace = true;
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }

    public sealed class Shader : Object
    {
        private static readonly string[] builtIn = { "Standard", "Sprites/Default" };
        public static Shader Find(string name) => builtIn.Contains(name) ? new Shader { name = name } : null;
    }

    public sealed class Material : Object { public readonly Shader shader; public Material(Shader shader) { this.shader = shader; } }

    /// <summary>
    /// The device type here is a fixed, writable Vulkan value; in Unity graphicsDeviceType is
    /// read-only and reports the device actually in use.
    /// </summary>
    public static class SystemInfo { public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Vulkan; }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
