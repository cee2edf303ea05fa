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
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_White;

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

        /// <summary>A 4x4 opaque white texture.</summary>
        public static Texture2D whiteTexture => s_White != null ? s_White : (s_White = Solid("UnityWhite", Color.white));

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

        /// <summary>
        /// Only counts calls in this stub: pixels are read straight from memory, so mip levels are
        /// never rebuilt and makeNoLongerReadable is ignored, unlike Unity, which uploads to the
        /// GPU and can drop the readable copy.
        /// </summary>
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
            // Every format is written as 8-bit RGBA here, so an RGB24 texture still gets an alpha
            // channel, unlike Unity, which writes RGB24 textures without alpha.
            byte[] rgba = tex.ToRgbaTopDown();
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WritePng(rgba, tex.width, tex.height, ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }
}
