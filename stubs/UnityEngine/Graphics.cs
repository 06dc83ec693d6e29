// Stand-in for Unity's textures, sprites, materials and shaders (UnityEngine and UnityEngine.Rendering).
// Textures keep their pixels in memory; Apply copies them to the "uploaded" image a renderer would
// draw. LoadImage only reads the size of a PNG or JPEG, since decoding pixels is a renderer's part.
// Shaders are plain lists of named, typed properties; a Material keeps the values of its colour
// properties.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RFloat = 18, RGBAFloat = 20 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        public virtual int width { get => 0; set => throw new NotSupportedException("Setting the width of this texture is not supported."); }
        public virtual int height { get => 0; set => throw new NotSupportedException("Setting the height of this texture is not supported."); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        int w, h;
        Color[] pixels;
        /// <summary>The pixels as of the last Apply, what a renderer would show.</summary>
        internal Color[] uploaded;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must not be negative.");
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
            Allocate(width, height);
        }

        public override int width { get => w; set => throw new NotSupportedException("Use Reinitialize to change the size of a Texture2D."); }
        public override int height { get => h; set => throw new NotSupportedException("Use Reinitialize to change the size of a Texture2D."); }
        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }

        void Allocate(int width, int height)
        {
            w = width; h = height;
            // New pixels start clear; only what the code writes matters here.
            pixels = new Color[width * height];
            uploaded = null;
        }

        /// <summary>Gives the texture a new size (and format); the pixels are lost.</summary>
        public bool Reinitialize(int width, int height)
        {
            Allocate(width, height);
            return true;
        }

        internal void Reformat(TextureFormat textureFormat) => format = textureFormat;

        public void SetPixel(int x, int y, Color color)
        {
            // Unity ignores writes outside the texture.
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            pixels[y * w + x] = color;
        }

        /// <summary>Reads outside the texture follow wrapMode, as sampling does.</summary>
        public Color GetPixel(int x, int y)
        {
            if (w == 0 || h == 0) return Color.clear;
            return pixels[Wrap(y, h) * w + Wrap(x, w)];
        }

        int Wrap(int i, int size)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Clamp: return Math.Max(0, Math.Min(size - 1, i));
                case TextureWrapMode.Mirror:
                {
                    int period = size * 2, m = ((i % period) + period) % period;
                    return m < size ? m : period - 1 - m;
                }
                case TextureWrapMode.MirrorOnce: { int a = i < 0 ? -i - 1 : i; return Math.Min(size - 1, a); }
                default: return ((i % size) + size) % size;
            }
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("SetPixels needs exactly width * height colours.");
            Array.Copy(colors, pixels, colors.Length);
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public void Apply() => uploaded = (Color[])pixels.Clone();
    }

    /// <summary>Image file reading. Only the size is read: this stand-in has no renderer to decode pixels for.</summary>
    public static class ImageConversion
    {
        /// <summary>Resizes the texture to a PNG's or JPEG's size and returns true; other data leaves it unchanged.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null) return false;
            if (TryPngSize(data, out int w, out int h)) tex.Reformat(TextureFormat.RGBA32);
            else if (TryJpegSize(data, out w, out h)) tex.Reformat(TextureFormat.RGB24);
            else return false;
            tex.Reinitialize(w, h);
            tex.Apply();
            return true;
        }

        static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        static bool TryPngSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            // Signature, then the IHDR chunk first: length(4) "IHDR" width(4) height(4), big-endian.
            if (d.Length < 24 || !PngSignature.SequenceEqual(d.Take(8))) return false;
            if (d[12] != 'I' || d[13] != 'H' || d[14] != 'D' || d[15] != 'R') return false;
            w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
            h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
            return w > 0 && h > 0;
        }

        static bool TryJpegSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int i = 2;
            while (i + 3 < d.Length)
            {
                if (d[i] != 0xFF) return false;
                byte marker = d[i + 1];
                if (marker == 0xFF) { i++; continue; }                                 // fill byte
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; } // no length
                if (marker == 0xD9 || marker == 0xDA) return false;                    // end or scan data before any frame
                int length = (d[i + 2] << 8) | d[i + 3];
                // SOF0..SOF15 hold the frame size, except DHT (C4), JPG (C8) and DAC (CC).
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    if (i + 8 >= d.Length) return false;
                    h = (d[i + 5] << 8) | d[i + 6];
                    w = (d[i + 7] << 8) | d[i + 8];
                    return w > 0 && h > 0;
                }
                i += 2 + length;
            }
            return false;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>Where the sprite lies in its texture; with no packing the same as rect.</summary>
        public Rect textureRect => rect;
        /// <summary>The pivot in pixels from the rect's bottom left, as Unity gives it.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rect lies outside the texture.");
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            };
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        readonly List<(string name, ShaderPropertyType type)> properties;

        /// <summary>A shader with the given properties, found by Shader.Find from now on.</summary>
        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            this.properties = properties.ToList();
            known[name] = this;
        }

        /// <summary>A shader made earlier under that name; any other name gets a plain shader with a
        /// main colour and texture, as Unity's built-in shaders have.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (known.TryGetValue(name, out Shader s) && s != null) return s;
            return new Shader(name, ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
        }

        public int GetPropertyCount() => properties.Count;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[Index(propertyIndex)].type;
        public string GetPropertyName(int propertyIndex) => properties[Index(propertyIndex)].name;
        public int FindPropertyIndex(string propertyName) => properties.FindIndex(p => p.name == propertyName);

        int Index(int i)
        {
            if (i < 0 || i >= properties.Count) throw new ArgumentOutOfRangeException(nameof(i), "Property index is out of bounds.");
            return i;
        }
    }

    public class Material : Object
    {
        // Replaced rather than changed on SetColor, so a material copied field by field (Instantiate)
        // does not share its colours with the original.
        Dictionary<string, Color> colors;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
            colors = new Dictionary<string, Color>();
            for (int i = 0; i < shader.GetPropertyCount(); i++)
                if (shader.GetPropertyType(i) == ShaderPropertyType.Color) colors[shader.GetPropertyName(i)] = Color.white;
        }

        public Material(Material source)
        {
            shader = source.shader;
            colors = new Dictionary<string, Color>(source.colors);
            name = source.name;
        }

        public Shader shader { get; set; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string name) => shader != null && shader.FindPropertyIndex(name) >= 0;

        /// <summary>A colour never set and not in the shader reads as clear.</summary>
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : Color.clear;

        public void SetColor(string name, Color value) => colors = new Dictionary<string, Color>(colors) { [name] = value };
    }
}
