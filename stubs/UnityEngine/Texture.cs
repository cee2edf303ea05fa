// Stand-in for Unity's Texture and Texture2D (pixels kept in memory, row 0 at the bottom as in
// Unity; 8-bit formats store their colours quantised to bytes), the texture enums, Sprite (stored
// values) and ImageConversion.EncodeToPNG, which writes a real PNG through StbImageWriteSharp.
using System;
using System.IO;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        R8 = 63,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public class Texture : Object
    {
        [SerializeField] private TextureWrapMode m_WrapMode = TextureWrapMode.Repeat;
        [SerializeField] private FilterMode m_FilterMode = FilterMode.Bilinear;
        [SerializeField] private int m_AnisoLevel = 1;

        public virtual int width { get; set; }
        public virtual int height { get; set; }

        public TextureWrapMode wrapMode
        {
            get { return m_WrapMode; }
            set { m_WrapMode = value; }
        }

        public FilterMode filterMode
        {
            get { return m_FilterMode; }
            set { m_FilterMode = value; }
        }

        public int anisoLevel
        {
            get { return m_AnisoLevel; }
            set { m_AnisoLevel = value; }
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_White, s_Black;

        private readonly int m_Width, m_Height;
        private readonly TextureFormat m_Format;
        private readonly bool m_MipChain;
        private Color[] m_Pixels;
        private int m_ApplyCount;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentException("Texture2D size must be positive: " + width + "x" + height);
            m_Width = width;
            m_Height = height;
            m_Format = textureFormat;
            m_MipChain = mipChain;
            m_Pixels = new Color[width * height];
            // Unity fills a new texture with an undefined colour; a plain opaque grey is used here.
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = Store(new Color(0.8f, 0.8f, 0.8f, 1f));
            name = "";
        }

        public override int width { get { return m_Width; } set { throw new NotSupportedException("Texture2D width is fixed"); } }
        public override int height { get { return m_Height; } set { throw new NotSupportedException("Texture2D height is fixed"); } }

        public TextureFormat format => m_Format;
        public int mipmapCount => m_MipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(m_Width, m_Height), 2)) : 1;
        public bool isReadable => true;

        /// <summary>How many times Apply was called (the pixels were "uploaded").</summary>
        internal int ApplyCount => m_ApplyCount;

        /// <summary>A 4x4 opaque white texture.</summary>
        public static Texture2D whiteTexture => s_White != null ? s_White : (s_White = Solid("UnityWhite", Color.white));

        /// <summary>A 4x4 opaque black texture.</summary>
        public static Texture2D blackTexture => s_Black != null ? s_Black : (s_Black = Solid("UnityBlack", Color.black));

        private static Texture2D Solid(string texName, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = texName };
            for (int i = 0; i < t.m_Pixels.Length; i++) t.m_Pixels[i] = c;
            t.Apply();
            return t;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;   // outside: ignored, as in Unity
            m_Pixels[y * m_Width + x] = Store(color);
        }

        /// <summary>The pixel at (x, y); coordinates outside follow the wrap mode.</summary>
        public Color GetPixel(int x, int y)
        {
            return m_Pixels[Wrap(y, m_Height) * m_Width + Wrap(x, m_Width)];
        }

        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * m_Width - 0.5f, fy = v * m_Height - 0.5f;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }

        public Color[] GetPixels()
        {
            return (Color[])m_Pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != m_Pixels.Length)
                throw new ArgumentException("SetPixels needs " + m_Pixels.Length + " colours, got " + colors.Length);
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = Store(colors[i]);
        }

        public Color32[] GetPixels32()
        {
            var result = new Color32[m_Pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = m_Pixels[i];
            return result;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != m_Pixels.Length)
                throw new ArgumentException("SetPixels32 needs " + m_Pixels.Length + " colours, got " + colors.Length);
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = Store(colors[i]);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            m_ApplyCount++;
        }

        /// <summary>RGBA bytes, top row first (image order), as PNG wants them.</summary>
        internal byte[] ToRgbaTopDown()
        {
            var data = new byte[m_Width * m_Height * 4];
            int k = 0;
            for (int y = m_Height - 1; y >= 0; y--)
            {
                for (int x = 0; x < m_Width; x++)
                {
                    Color c = m_Pixels[y * m_Width + x];
                    data[k++] = ToByte(c.r);
                    data[k++] = ToByte(c.g);
                    data[k++] = ToByte(c.b);
                    data[k++] = ToByte(c.a);
                }
            }
            return data;
        }

        private static byte ToByte(float v)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
        }

        private Color Store(Color c)
        {
            switch (m_Format)
            {
                case TextureFormat.RGBA32:
                case TextureFormat.ARGB32:
                case TextureFormat.BGRA32:
                    return new Color(ToByte(c.r) / 255f, ToByte(c.g) / 255f, ToByte(c.b) / 255f, ToByte(c.a) / 255f);
                case TextureFormat.RGB24:
                    return new Color(ToByte(c.r) / 255f, ToByte(c.g) / 255f, ToByte(c.b) / 255f, 1f);
                case TextureFormat.Alpha8:
                    return new Color(1f, 1f, 1f, ToByte(c.a) / 255f);
                case TextureFormat.R8:
                    return new Color(ToByte(c.r) / 255f, 0f, 0f, 1f);
                default:
                    return c;
            }
        }

        private int Wrap(int v, int size)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Clamp:
                    return Mathf.Clamp(v, 0, size - 1);
                case TextureWrapMode.Mirror:
                {
                    int period = 2 * size;
                    int m = ((v % period) + period) % period;
                    return m < size ? m : period - 1 - m;
                }
                case TextureWrapMode.MirrorOnce:
                {
                    int m = v < 0 ? -v - 1 : v;
                    return Mathf.Clamp(m, 0, size - 1);
                }
                default:
                    return ((v % size) + size) % size;
            }
        }
    }

    /// <summary>A rectangle of a texture with a pivot (used for icons); stored values only.</summary>
    public sealed class Sprite : Object
    {
        private Texture2D m_Texture;
        private Rect m_Rect;
        private Vector2 m_Pivot;

        private Sprite()
        {
        }

        public Texture2D texture => m_Texture;
        public Rect rect => m_Rect;
        public Vector2 pivot => m_Pivot;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (texture == null) return null;
            return new Sprite { m_Texture = texture, m_Rect = rect, m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture.name };
        }
    }

    public static class ImageConversion
    {
        /// <summary>The texture as PNG file bytes (8-bit RGBA).</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            byte[] rgba = tex.ToRgbaTopDown();
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WritePng(rgba, tex.width, tex.height, ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }
}
