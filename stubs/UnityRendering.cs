// Stand-in for Unity's rendering, audio and text components (UnityEngine):
// Texture2D holds real pixels, PNG encode and decode are handed on to StbImageWriteSharp and
// StbImageSharp, materials answer HasProperty from their shader; lights, text and audio are holders.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_EmissionColor" },
            ["Legacy Shaders/Diffuse"] = new[] { "_Color", "_MainTex" },
        };

        internal readonly HashSet<string> properties = new HashSet<string>();

        /// <summary>Only the built-in shaders exist here; render-pipeline shaders are not found.</summary>
        public static Shader Find(string name)
        {
            if (!Known.TryGetValue(name, out string[] props))
            {
                return null;
            }

            var shader = new Shader { name = name };
            shader.properties.UnionWith(props);
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<string, object> pair in source.values)
            {
                values[pair.Key] = pair.Value;
            }
        }

        public Shader shader { get; set; }
        public bool HasProperty(string propertyName) => shader != null && shader.properties.Contains(propertyName);

        public void SetColor(string propertyName, Color value) => values[propertyName] = value;
        public Color GetColor(string propertyName) => values.TryGetValue(propertyName, out object v) ? (Color)v : Color.white;
        public void SetTexture(string propertyName, Texture value) => values[propertyName] = value;
        public Texture GetTexture(string propertyName) => values.TryGetValue(propertyName, out object v) ? (Texture)v : null;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }

    public class Renderer : Component
    {
        private Material instanced;
        public Material sharedMaterial { get; set; }
        public bool enabled { get; set; } = true;

        /// <summary>As in Unity, reading material makes this renderer's own copy once.</summary>
        public Material material
        {
            get
            {
                if (instanced == null && sharedMaterial != null)
                {
                    instanced = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                    sharedMaterial = instanced;
                }

                return instanced;
            }
            set => sharedMaterial = instanced = value;
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    /// <summary>Pixels are stored bottom row first, as in Unity.</summary>
    public sealed class Texture2D : Texture
    {
        internal Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        /// <summary>
        /// textureFormat and mipChain are ignored: every texture here holds full Color32 pixels
        /// with no mip levels. Unity keeps the requested format, so an RGB24 texture there loses
        /// the alpha this one keeps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color32[newWidth * newHeight];
        }

        public void SetPixels(Color[] colors)
        {
            CheckSize(colors.Length);
            for (int i = 0; i < colors.Length; i++)
            {
                pixels[i] = colors[i];
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckSize(colors.Length);
            Array.Copy(colors, pixels, colors.Length);
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        /// <summary>
        /// Coordinates are always clamped to the edge here, whatever wrapMode holds; Unity clamps
        /// or repeats them by the texture's wrap mode, which defaults to Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        /// <summary>u and v run 0..1 over the texture; samples are blended between pixel centers, clamped.</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            Color bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            Color top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(bottom, top, ty);
        }

        /// <summary>
        /// Does nothing, since reads use the pixel array directly; Unity uploads the pixels to the
        /// GPU here and, when makeNoLongerReadable is true, drops the CPU copy so later pixel reads
        /// fail.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        private void CheckSize(int length)
        {
            if (length != pixels.Length)
            {
                throw new ArgumentException($"Array size {length} does not match texture size {width}x{height}.");
            }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Encodes the texture as PNG, top row first, through StbImageWriteSharp.</summary>
        public static byte[] EncodeToPNG(this Texture2D texture)
        {
            byte[] data = new byte[texture.width * texture.height * 4];
            for (int y = 0; y < texture.height; y++)
            {
                int sourceRow = (texture.height - 1 - y) * texture.width;
                for (int x = 0; x < texture.width; x++)
                {
                    Color32 c = texture.pixels[sourceRow + x];
                    int o = (y * texture.width + x) * 4;
                    data[o] = c.r;
                    data[o + 1] = c.g;
                    data[o + 2] = c.b;
                    data[o + 3] = c.a;
                }
            }

            using var stream = new MemoryStream();
            new ImageWriter().WritePng(data, texture.width, texture.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        /// <summary>Decodes PNG or JPG data into the texture, resizing it; false when the data is not an image.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }

            if (image == null || image.Width <= 0 || image.Height <= 0)
            {
                return false;
            }

            texture.Resize(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
            {
                int targetRow = (image.Height - 1 - y) * image.Width;
                for (int x = 0; x < image.Width; x++)
                {
                    int o = (y * image.Width + x) * 4;
                    texture.pixels[targetRow + x] = new Color32(image.Data[o], image.Data[o + 1], image.Data[o + 2], image.Data[o + 3]);
                }
            }

            return true;
        }

        public static bool LoadImage(this Texture2D texture, byte[] data) => LoadImage(texture, data, false);
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public sealed class Font : Object { }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public bool richText { get; set; } = true;
    }

    public sealed class AudioClip : Object
    {
        private float[] data = Array.Empty<float>();
        public int samples => channels == 0 ? 0 : data.Length / channels;
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels], channels = channels, frequency = frequency };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public int priority { get; set; } = 128;

        /// <summary>Every clip played, with its volume scale, in order; nothing is heard.</summary>
        public List<(AudioClip clip, float volumeScale)> Played { get; } = new List<(AudioClip, float)>();

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => Played.Add((clip, volumeScale));
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }
}
