// Stand-in for UnityEngine's physics queries and bodies (Physics raycasts against collider boxes,
// RaycastHit, LayerMask with a fixed layer table, Collider, BoxCollider, CapsuleCollider, Rigidbody):
// plain replacement; the engine cannot be had here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider ? collider.transform : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
        public static bool queriesHitTriggers { get; set; } = true;

        // Tests the ray against the world box of every enabled collider on an active object whose layer
        // is in the mask; a box holding the origin is not hit. Hits come in no particular order.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction);
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide ||
                            queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 || c.isTrigger && !triggers) continue;
                Bounds b = c.bounds;
                if (b.Contains(origin) || !b.IntersectRay(ray, out float d) || d > maxDistance) continue;
                Vector3 p = ray.GetPoint(d), l = p - b.center, e = b.extents;
                float[] gap = { Mathf.Abs(e.x - Mathf.Abs(l.x)), Mathf.Abs(e.y - Mathf.Abs(l.y)), Mathf.Abs(e.z - Mathf.Abs(l.z)) };
                int axis = Array.IndexOf(gap, gap.Min());
                Vector3 n = axis == 0 ? new Vector3(Mathf.Sign(l.x), 0f, 0f) : axis == 1 ? new Vector3(0f, Mathf.Sign(l.y), 0f) : new Vector3(0f, 0f, Mathf.Sign(l.z));
                hits.Add(new RaycastHit { point = p, normal = n, distance = d, collider = c });
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }
    }

    public struct LayerMask
    {
        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new() { m_Mask = intVal };

        // The fixed layer table: Unity's built-in layers and the game layers the plugin names.
        private static readonly string[] s_layers = new string[32];
        static LayerMask()
        {
            (int, string)[] table =
            {
                (0, "Default"), (1, "TransparentFX"), (2, "Ignore Raycast"), (4, "Water"), (5, "UI"), (9, "character"),
                (10, "piece"), (11, "terrain"), (14, "character_trigger"), (15, "static_solid"), (16, "piece_nonsolid"),
                (20, "Default_small"), (26, "character_net"), (27, "character_noenv")
            };
            foreach ((int index, string layer) in table) s_layers[index] = layer;
        }
        public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_layers[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
                if (NameToLayer(n) is int l && l >= 0) mask |= 1 << l;
            return mask;
        }
    }

    // Every collider answers with a box: a plain Collider a unit box at its transform.
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Bounds bounds => transform.ToWorld(LocalBox);
        internal virtual Bounds LocalBox => new(Vector3.zero, Vector3.one);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new(center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBox
        {
            get
            {
                float d = 2f * radius, h = Mathf.Max(height, d);
                return new Bounds(center, new Vector3(direction == 0 ? h : d, direction == 1 ? h : d, direction == 2 ? h : d));
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode) => velocity += mode switch
        {
            ForceMode.Force => force / mass * Time.fixedDeltaTime,
            ForceMode.Acceleration => force * Time.fixedDeltaTime,
            ForceMode.Impulse => force / mass,
            _ => force
        };
    }
}
