// Stand-in for UnityEngine's physics queries and bodies (Physics raycasts against collider boxes,
// RaycastHit, LayerMask with a fixed layer table, Collider, BoxCollider, Rigidbody):
// plain replacement; the engine cannot be had here.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer;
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
                Vector3 p = ray.GetPoint(d);
                hits.Add(new RaycastHit { point = p, distance = d, collider = c });
            }
            return hits.ToArray();
        }
    }

    public struct LayerMask
    {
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

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }
}
