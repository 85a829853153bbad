// Stand-in of the Unity engine (the host): camera projection, gizmos and image effects as
// plain state and arithmetic. Nothing is drawn or rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// One plain perspective projection from the camera's position, looking along +z.
    /// </summary>
    public class Camera : Behaviour
    {
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;
        public float nearClipPlane { get; set; } = 0.3f;
        public float fieldOfView { get; set; } = 60;
        public RenderTexture targetTexture { get; set; }

        public static Camera main { get { return FindObjectOfType<Camera>(); } }

        private float Scale { get { return pixelHeight / 2f / (float)Math.Tan(fieldOfView * Math.PI / 360); } }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 d = position - transform.position;
            return new Vector3(pixelWidth / 2f + d.x / d.z * Scale, pixelHeight / 2f + d.y / d.z * Scale, d.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 s = WorldToScreenPoint(position);
            return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float x = (position.x - pixelWidth / 2f) / Scale * position.z;
            float y = (position.y - pixelHeight / 2f) / Scale * position.z;
            return transform.position + new Vector3(x, y, position.z);
        }

        /// <summary>
        /// Hands a new frame to OnRenderImage of the camera object's enabled behaviours.
        /// </summary>
        public void Render()
        {
            RenderTexture source = new RenderTexture(pixelWidth, pixelHeight, 24);
            foreach (Component c in gameObject._components.ToArray())
                if (c is MonoBehaviour && ((MonoBehaviour)c).enabled)
                    ((MonoBehaviour)c).SendMessage("OnRenderImage", source, targetTexture);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        /// <summary>
        /// There are no colliders: nothing is hit.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
    }

    public static class Gizmos
    {
        public struct Shape
        {
            public string Kind;
            public Color Color;
            public Vector3 From, To;
            public float Radius;
            public string Icon;
        }

        public static readonly List<Shape> Drawn = new List<Shape>();
        public static Color color { get; set; }

        public static void DrawLine(Vector3 from, Vector3 to) { Drawn.Add(new Shape { Kind = "Line", Color = color, From = from, To = to }); }
        public static void DrawWireSphere(Vector3 center, float radius) { Drawn.Add(new Shape { Kind = "WireSphere", Color = color, From = center, Radius = radius }); }
        public static void DrawIcon(Vector3 center, string name) { Drawn.Add(new Shape { Kind = "Icon", Color = color, From = center, Icon = name }); }
    }

    public class Texture : Object { }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { }
    }

    public class Shader : Object { }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { }

        public void SetTexture(string name, Texture value) { _textures[name] = value; }

        public Texture GetTexture(string name)
        {
            Texture t;
            return _textures.TryGetValue(name, out t) ? t : null;
        }
    }

    public static class Graphics
    {
        public static Texture LastSource { get; private set; }
        public static RenderTexture LastDestination { get; private set; }
        public static Material LastMaterial { get; private set; }

        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            LastSource = source;
            LastDestination = dest;
            LastMaterial = mat;
        }
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName) { }
    }
}

namespace UnityEngine.CrashLog
{
    /// <summary>
    /// The crash service is a server; this only keeps what it was given.
    /// </summary>
    public static class CrashReporting
    {
        public static string ProjectId { get; private set; }
        public static string AppVersion { get; private set; }
        public static string AppName { get; private set; }

        public static void Init(string projectId, string appVersion, string appName)
        {
            ProjectId = projectId;
            AppVersion = appVersion;
            AppName = appName;
        }
    }
}

/// <summary>
/// Unity's standard image-effect base: a shader, and a material made from it on first use.
/// </summary>
public class ImageEffectBase : UnityEngine.MonoBehaviour
{
    public UnityEngine.Shader shader;
    private UnityEngine.Material _material;

    protected UnityEngine.Material material
    {
        get
        {
            if (_material == null)
                _material = new UnityEngine.Material(shader);
            return _material;
        }
    }
}
