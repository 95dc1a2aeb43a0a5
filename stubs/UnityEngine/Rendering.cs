// Stand-in for UnityEngine's rendering, animation and asset types (Renderer and its kinds, meshes,
// materials, Camera, textures, Sprite, ParticleSystem, Animator, AssetBundle, Font, Resources, GL):
// plain replacement that stores what is set; nothing is drawn. The engine cannot be had here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
}

namespace UnityEngine
{
    public enum SkinQuality { }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    // bounds: the renderer's box in world space (a point at its transform unless a mesh gives one).
    public class Renderer : Component
    {
        internal Dictionary<string, object> m_block = new();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }
        public Bounds bounds => WorldBounds;
        internal virtual Bounds WorldBounds => transform.ToWorld(default);
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.m_values = new(m_block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_block = new(properties.m_values);
        internal override void OnCloned() { base.OnCloned(); m_block = new(m_block); }
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<string, object> m_values = new();
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds => transform.ToWorld(GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default);
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        internal override Bounds WorldBounds => (rootBone ? rootBone : transform).ToWorld(localBounds);
    }

    public class SpriteRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Material : Object { }

    // main: the first enabled camera on an active object tagged "MainCamera". Render draws nothing.
    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public void Render() { }
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture { }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// The width, height, depth and format are dropped in this stub. Unity gives the texture
        /// those dimensions and that format.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { }
        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// The texture, rect and pivot are ignored and a blank sprite is returned. Unity builds the
        /// sprite from that texture region and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new();
    }

    public sealed class ParticleSystem : Component
    {
        private float m_duration = 5f;
        private MinMaxCurve m_startLifetime = 5f;
        private bool m_loop = true;
        public MainModule main => new(this);
        public bool isPlaying { get; private set; }
        /// <summary>
        /// This only sets a flag, so a non-looping system keeps isPlaying true until Stop is
        /// called. In Unity it ends by itself once the duration has passed and its particles have
        /// died.
        /// </summary>
        public void Play(bool withChildren) { foreach (ParticleSystem p in Systems(withChildren)) p.isPlaying = true; }
        public void Stop() => Stop(true);
        /// <summary>
        /// stopBehavior is ignored here, since no particles exist to keep or clear; either choice
        /// only sets isPlaying to false.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Systems(withChildren)) p.isPlaying = false;
        }
        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public struct MainModule
        {
            private readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) => m_system = system;
            public float duration { get => m_system.m_duration; set => m_system.m_duration = value; }
            public MinMaxCurve startLifetime { get => m_system.m_startLifetime; set => m_system.m_startLifetime = value; }
            public bool loop { get => m_system.m_loop; set => m_system.m_loop = value; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { constantMax = constant; }
            public float constantMax { get; set; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    // Parameters are stored by name hash; a trigger reads as a bool until reset.
    public class Animator : Behaviour
    {
        private Dictionary<int, object> m_params = new();
        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }
        private T Get<T>(int id) => m_params.TryGetValue(id, out object v) && v is T t ? t : default;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        /// <summary>
        /// Any id is stored, so GetBool later returns the value. In Unity, setting a parameter the
        /// controller does not define only logs a warning.
        /// </summary>
        public void SetBool(int id, bool value) => m_params[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => m_params[id] = true;
        internal override void OnCloned() { base.OnCloned(); m_params = new(m_params); }
    }

    // LoadFromStream reads the stream; the bundle holds nothing (the art is a blank placeholder).
    public sealed class AssetBundle : Object
    {
        /// <summary>
        /// Any readable stream gives an empty bundle here, even one holding no bundle data. Unity's
        /// LoadFromStream returns null when the data is not a valid bundle.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            stream.CopyTo(Stream.Null);
            return new AssetBundle();
        }
    }

    public sealed class Font : Object { }

    public static class Resources
    {
        private static readonly Dictionary<(Type, string), Object> s_builtin = new();
        /// <summary>
        /// Any type and path give a new empty instance named after the path's file name, cached per
        /// type and path until destroyed. Unity returns only its real built-in assets.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!s_builtin.TryGetValue((typeof(T), path), out Object o) || !o)
            {
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.name = Path.GetFileNameWithoutExtension(path);
                s_builtin[(typeof(T), path)] = o;
            }
            return (T)o;
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }
}
