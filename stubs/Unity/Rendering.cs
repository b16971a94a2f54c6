// Stand-in for Unity's rendering types (engine, not served here): meshes, renderers, materials, lights,
// particles, sprites, canvases and cameras as plain data; nothing is drawn. Only the members src/ uses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public static class SystemInfo
    {
        /// <summary>Null, as in a headless process; the host sets another device when it renders.</summary>
        public static GraphicsDeviceType graphicsDeviceType = GraphicsDeviceType.Null;
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds;
        /// <summary>
        /// A new mesh reports 24 vertices in this stub, while a new Unity mesh has none.
        /// </summary>
        public int vertexCount = 24, subMeshCount = 1;
        public bool isReadable = true;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] sharedMaterials = Array.Empty<Material>();
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new();
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// Gives the shared material itself, unlike Unity, which gives this renderer its own copy
        /// on first use.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public void GetPropertyBlock(MaterialPropertyBlock block, int index)
        {
            block.Clear();
            if (blocks.TryGetValue(index, out MaterialPropertyBlock saved)) foreach (var pair in saved.colors) block.colors[pair.Key] = pair.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock block, int index)
        {
            var saved = new MaterialPropertyBlock();
            foreach (var pair in block.colors) saved.colors[pair.Key] = pair.Value;
            blocks[index] = saved;
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }

    public sealed class Shader : Object
    {
        static readonly List<string> properties = new();
        /// <summary>
        /// Always returns a shader, even for an unknown name, where Unity returns null.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
        public static int PropertyToID(string name)
        {
            if (!properties.Contains(name)) properties.Add(name);
            return properties.IndexOf(name);
        }
    }

    public sealed class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        /// <summary>Property ids the material's shader has.</summary>
        public readonly HashSet<int> properties = new();
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public bool HasProperty(int id) => properties.Contains(id);
    }

    /// <summary>
    /// Holds colours only, while Unity's block also holds floats, vectors, textures and matrices.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new();
        public void Clear() => colors.Clear();
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : Color.clear;
        public void SetColor(int id, Color c) => colors[id] = c;
    }

    public enum LightType { Spot, Directional, Point, Area }
    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10, intensity = 1;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float height, Renderer[] renderers) { screenRelativeTransitionHeight = height; this.renderers = renderers; }
    }

    public sealed class LODGroup : Component
    {
        [SerializeField] LOD[] lods = Array.Empty<LOD>();
        public LOD[] GetLODs() => lods.ToArray();
        public void SetLODs(LOD[] value) => lods = value.ToArray();
    }

    public sealed class ParticleSystem : Component { }

    public sealed class Texture2D : Object
    {
        public readonly int width, height;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect };
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Camera : Behaviour { }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t; t = t.parent) if (t.GetComponent<Canvas>() is Canvas c && c) root = c;
                return root;
            }
        }
        public static void ForceUpdateCanvases() { }
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class RectTransformUtility
    {
        /// <summary>Overlay canvases map screen points straight to world points.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            // The camera is ignored and true is always returned; Unity projects through the camera
            // for non-overlay canvases and returns false when the point misses the rectangle's
            // plane.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}
