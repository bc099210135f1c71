// Stand-in for the game engine's built-in components and assets (UnityEngine): cameras that
// record what they rendered, simple physics, lights, renderers, audio, particles, textures,
// fonts and the Resources table.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class ScriptableObject : Object { }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPostRender;
        public float fieldOfView = 60f;

        /// <summary>Stand-in only: the pose and field of view of the last rendered frame.</summary>
        public Vector3 renderedPosition;
        public Quaternion renderedRotation = Quaternion.identity;
        public float renderedFieldOfView;

        /// <summary>
        /// When no enabled camera is tagged MainCamera, this stub falls back to any enabled camera.
        /// Unity gives null in that case.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera")
            ?? Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);

        internal static void RenderAll()
        {
            foreach (var cam in Object.FindObjectsOfType<Camera>())
            {
                if (!cam.isActiveAndEnabled) continue;
                onPreCull?.Invoke(cam);
                cam.renderedPosition = cam.transform.position;
                cam.renderedRotation = cam.transform.rotation;
                cam.renderedFieldOfView = cam.fieldOfView;
                onPostRender?.Invoke(cam);
            }
        }
    }

    public enum QueryTriggerInteraction { Ignore }

    public struct RaycastHit
    {
        public float distance;
    }

    public class Collider : Component { }

    /// <summary>An axis-aligned box around the object's position.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public static class Physics
    {
        /// <summary>A sphere swept along the direction, tested against each box grown by the radius.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            // The layer mask and trigger setting are ignored, and only BoxColliders count, treated
            // as unrotated and unscaled boxes. Unity filters by layer and tests every collider
            // shape in its real orientation.
            hitInfo = default;
            var dir = direction.normalized;
            float best = float.MaxValue;
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                var c = box.transform.position + box.center;
                var half = box.size / 2f + Vector3.one * radius;
                if (!Slab(origin.x, dir.x, c.x - half.x, c.x + half.x, out var n1, out var f1)
                    || !Slab(origin.y, dir.y, c.y - half.y, c.y + half.y, out var n2, out var f2)
                    || !Slab(origin.z, dir.z, c.z - half.z, c.z + half.z, out var n3, out var f3)) continue;
                float near = Math.Max(n1, Math.Max(n2, n3)), far = Math.Min(f1, Math.Min(f2, f3));
                if (near > far || far < 0f || near > maxDistance || near < 0f || near >= best) continue;
                best = near;
                hitInfo = new RaycastHit { distance = near };
            }
            return best < float.MaxValue;
        }

        static bool Slab(float o, float d, float min, float max, out float near, out float far)
        {
            if (Math.Abs(d) < 1e-6f)
            {
                near = float.MinValue; far = float.MaxValue;
                return o >= min && o <= max;
            }
            float a = (min - o) / d, b = (max - o) / d;
            near = Math.Min(a, b); far = Math.Max(a, b);
            return true;
        }
    }

    public enum ForceMode { Impulse }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public Vector3 linearVelocity, angularVelocity;

        /// <summary>An impulse on a body of unit mass changes its velocity by that much.</summary>
        public void AddForce(Vector3 force, ForceMode mode) { if (!isKinematic) linearVelocity += force; }
        public void AddTorque(Vector3 torque, ForceMode mode) { if (!isKinematic) angularVelocity += torque; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class MeshRenderer : Renderer { }

    public class Light : Behaviour { }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
    }

    public class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Stand-in only: every clip played, with the time it started.</summary>
        public static readonly List<(string Clip, float Time)> Played = new List<(string, float)>();
        public AudioClip clip;
        public float volume = 1f, spatialBlend = 1f;

        public void Play()
        {
            Played.Add((clip != null ? clip.name : "", Time.unscaledTime));
        }
    }

    public class AssetBundle : Object { }

    public static class Resources
    {
        static readonly Dictionary<string, Object> table = new Dictionary<string, Object>();

        /// <summary>Stand-in only: makes the asset loadable under the path.</summary>
        public static void Register(string path, Object asset) => table[path] = asset;

        public static T Load<T>(string path) where T : Object =>
            path != null && table.TryGetValue(path, out var o) && o != null ? o as T : null;
    }

    public class Texture : Object
    {
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false); white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); }
                return white;
            }
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        /// <summary>Rows count from the bottom, as in the engine.</summary>
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height)
                throw new ArgumentException("Texture rectangle is out of bounds");
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                Array.Copy(pixels, (y + j) * width + x, block, j * blockWidth, blockWidth);
            return block;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture size");
            Array.Copy(colors, pixels, colors.Length);
        }

        /// <summary>
        /// Empty here because pixels live only in the array. Unity's Apply uploads changed pixels
        /// to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG header and sizes the texture to it.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (tex == null || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig)) return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            // Only a PNG's size is read: the pixels stay cleared rather than decoded, and JPG data
            // is refused. Unity decodes both formats into the texture.
            tex.Resize(w, h);
            return true;
        }
    }

    public struct CharacterInfo
    {
        public int advance;
    }

    public enum FontStyle { Normal }

    /// <summary>A font file; the stand-in has no rasterizer, so it gives no glyphs.</summary>
    public class Font : Object
    {
        public Font(string name) { this.name = name; }
        public void RequestCharactersInTexture(string characters, int size) { }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size)
        {
            info = default;
            return false;
        }
    }
}
