// Stand-in for Unity's textures (UnityEngine.Texture, Texture2D, RenderTexture, Graphics.Blit, Sprite,
// ImageConversion): written from how the mod calls them. Textures hold real 8-bit RGBA pixels, stored
// row by row from the bottom row like Unity's; PNG goes in and out through BigGustave.
using System;
using System.Collections.Generic;
using BigGustave;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB }

    public class Texture : Object
    {
        internal int m_width, m_height;
        internal Color32[] m_pixels = new Color32[0];

        internal Texture() { }

        public int width => m_width;
        public int height => m_height;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        internal void Allocate(int w, int h)
        {
            if (w <= 0 || h <= 0) throw new ArgumentException("A texture needs a positive size, not " + w + "x" + h);
            m_width = w;
            m_height = h;
            m_pixels = new Color32[w * h];
        }

        // The index of pixel (x, y), wrapped or clamped by wrapMode like Unity's pixel access.
        internal int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = (x % m_width + m_width) % m_width;
                y = (y % m_height + m_height) % m_height;
            }
            else
            {
                x = Math.Clamp(x, 0, m_width - 1);
                y = Math.Clamp(y, 0, m_height - 1);
            }
            return y * m_width + x;
        }

        // The colour at texture coordinates (u, v) in 0..1, nearest or bilinear by filterMode.
        internal Color Sample(float u, float v)
        {
            if (filterMode == FilterMode.Point) return m_pixels[Index(Mathf.FloorToInt(u * m_width), Mathf.FloorToInt(v * m_height))];
            float fx = u * m_width - 0.5f, fy = v * m_height - 0.5f;
            int x = Mathf.FloorToInt(fx), y = Mathf.FloorToInt(fy);
            float tx = fx - x, ty = fy - y;
            Color low = Color.LerpUnclamped(m_pixels[Index(x, y)], m_pixels[Index(x + 1, y)], tx);
            Color high = Color.LerpUnclamped(m_pixels[Index(x, y + 1)], m_pixels[Index(x + 1, y + 1)], tx);
            return Color.LerpUnclamped(low, high, ty);
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_white;
        private TextureFormat m_format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        // Unity fills a new texture with a grey-ish colour; here it starts transparent black (0, 0, 0, 0).
        // Mipmaps are not kept.
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Allocate(width, height);
            m_format = textureFormat;
        }

        // A cached 4x4 white texture.
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white != null) return s_white;
                s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                Array.Fill(s_white.m_pixels, new Color32(255, 255, 255, 255));
                return s_white;
            }
        }

        private bool HasAlpha => m_format != TextureFormat.RGB24;

        private Color32 Stored(Color32 c)
        {
            if (!HasAlpha) c.a = 255;
            return c;
        }

        public Color GetPixel(int x, int y) { return m_pixels[Index(x, y)]; }
        public void SetPixel(int x, int y, Color color) { m_pixels[Index(x, y)] = Stored(color); }

        public Color[] GetPixels() { return Array.ConvertAll(m_pixels, c => (Color)c); }

        public void SetPixels(Color[] colors)
        {
            Check(colors?.Length ?? 0);
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = Stored(colors[i]);
        }

        public Color32[] GetPixels32() { return (Color32[])m_pixels.Clone(); }

        public void SetPixels32(Color32[] colors)
        {
            Check(colors?.Length ?? 0);
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = Stored(colors[i]);
        }

        private void Check(int length)
        {
            if (length < m_pixels.Length)
                throw new ArgumentException("SetPixels: " + length + " colours for a " + m_width + "x" + m_height + " texture");
        }

        // Nothing to upload and no mipmaps to build; the pixels stay readable here even when asked not to.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Copies the rect (pixels, from the bottom left) of RenderTexture.active to (destX, destY) here.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            if (from == null)
            {
                Debug.LogError("ReadPixels: no RenderTexture.active to read from (there is no screen here)");
                return;
            }
            int x0 = Mathf.RoundToInt(source.x), y0 = Mathf.RoundToInt(source.y);
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height) continue;
                    if (dx < 0 || dy < 0 || dx >= m_width || dy >= m_height) continue;
                    m_pixels[dy * m_width + dx] = Stored(from.m_pixels[sy * from.width + sx]);
                }
        }

        internal void Load(int w, int h, Color32[] pixels)
        {
            Allocate(w, h);
            m_format = TextureFormat.RGBA32;
            m_pixels = pixels;
        }

        internal bool Alpha => HasAlpha;

        internal override Object CloneAsset()
        {
            var copy = new Texture2D(m_width, m_height, m_format, false) { wrapMode = wrapMode, filterMode = filterMode, hideFlags = hideFlags };
            copy.m_pixels = (Color32[])m_pixels.Clone();
            return copy;
        }
    }

    public sealed class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_released = new List<RenderTexture>();

        private RenderTexture(int w, int h)
        {
            Allocate(w, h);
            wrapMode = TextureWrapMode.Clamp;
        }

        public static RenderTexture active { get; set; }

        // Released textures of the same size are handed out again, as Unity's pool does.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // Only width and height choose a pooled texture here, and depthBuffer, format and
            // readWrite are ignored, while Unity's pool also matches on those parameters.
            int i = s_released.FindIndex(t => t != null && t.width == width && t.height == height);
            if (i < 0) return new RenderTexture(width, height) { name = "TempBuffer " + width + "x" + height };
            RenderTexture rt = s_released[i];
            s_released.RemoveAt(i);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !s_released.Contains(temp)) s_released.Add(temp);
        }
    }

    public static class Graphics
    {
        // Copies source into dest, scaled by the source's filterMode (nearest or bilinear) when the sizes
        // differ. A null dest is the screen, which is not kept here.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null || source.m_pixels.Length == 0) return;
            if (source.width == dest.width && source.height == dest.height)
            {
                Array.Copy(source.m_pixels, dest.m_pixels, dest.m_pixels.Length);
                return;
            }
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.m_pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }

        /// <summary>
        /// The pivot argument is dropped here and no pivot is kept on the sprite, unlike Unity,
        /// which stores it as Sprite.pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pixelsPerUnit = pixelsPerUnit
            };
        }
    }

    public static class ImageConversion
    {
        // PNG only (Unity also reads JPG). PNG rows run top down, the texture's bottom up.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            Png png;
            try
            {
                png = Png.Open(data);
            }
            catch (Exception)
            {
                return false;
            }
            int w = png.Width, h = png.Height;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Pixel p = png.GetPixel(x, h - 1 - y);
                    pixels[y * w + x] = new Color32(p.R, p.G, p.B, png.HasAlphaChannel ? p.A : (byte)255);
                }
            tex.Load(w, h, pixels);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            int w = tex.width, h = tex.height;
            PngBuilder builder = PngBuilder.Create(w, h, tex.Alpha);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.m_pixels[y * w + x];
                    builder.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, h - 1 - y);
                }
            return builder.Save();
        }
    }
}
