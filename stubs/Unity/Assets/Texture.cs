// Stand-in for Unity's texture and sprite assets: sizes, the texture a sprite cuts from, and a texture's texels
// (rows from the bottom, as Unity keeps them). Images are decoded and encoded for real (PNG/JPEG) through
// StbImageSharp and StbImageWriteSharp.
using System;
using System.IO;

namespace UnityEngine
{
    public class Texture : Object
    {
        Color[] m_Texels;

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        // The texels, sized to the texture; a change of size starts them clear.
        internal Color[] Texels
        {
            get
            {
                int count = Math.Max(0, width) * Math.Max(0, height);
                if (m_Texels == null || m_Texels.Length != count) m_Texels = new Color[count];
                return m_Texels;
            }
            set => m_Texels = value;
        }

        // The texel at (x, y) of another texture's or the screen's source, clear outside it.
        internal Color TexelOrClear(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? Texels[y * width + x] : Color.clear;
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }

    public class Texture2D : Texture
    {
        public Texture2D() : this(2, 2) { }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }

        public TextureFormat format { get; private set; }

        // Texels are always kept on this host.
        public bool isReadable => true;

        int Wrap(int value, int size) => wrapMode == TextureWrapMode.Repeat ? ((value % size) + size) % size : Mathf.Clamp(value, 0, size - 1);

        public Color GetPixel(int x, int y) => width <= 0 || height <= 0 ? Color.clear : Texels[Wrap(y, height) * width + Wrap(x, width)];

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) Texels[y * width + x] = color;
        }

        public Color[] GetPixels() => (Color[])Texels.Clone();

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != Texels.Length)
                throw new ArgumentException($"SetPixels needs {Texels.Length} colours, was given {colors?.Length ?? 0}.");
            Array.Copy(colors, Texels, colors.Length);
        }

        public Color32[] GetPixels32() => Array.ConvertAll(Texels, c => (Color32)c);
        public void SetPixels32(Color32[] colors) => SetPixels(Array.ConvertAll(colors, c => (Color)c));

        // The texels are the GPU's copy here: nothing to upload.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Copies the active render texture's texels (or the screen's, never drawn, so clear) into this texture.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Texture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    Color c = from != null ? from.TexelOrClear((int)source.x + x, (int)source.y + y) : Color.clear;
                    SetPixel(destX + x, destY + y, c);
                }
        }

        // Decodes a PNG or JPEG file's bytes into this texture, which takes the image's size.
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null) return false;
            width = image.Width;
            height = image.Height;
            var texels = Texels;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    texels[y * width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            return true;
        }

        byte[] TopDownRgba()
        {
            var bytes = new byte[width * height * 4];
            var texels = Texels;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = texels[y * width + x];
                    int i = ((height - 1 - y) * width + x) * 4;
                    bytes[i] = c.r; bytes[i + 1] = c.g; bytes[i + 2] = c.b; bytes[i + 3] = c.a;
                }
            return bytes;
        }

        public byte[] EncodeToPNG()
        {
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(TopDownRgba(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        public byte[] EncodeToJPG(int quality = 75)
        {
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(TopDownRgba(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
            return stream.ToArray();
        }

        internal override Object CloneAsset()
        {
            var copy = new Texture2D(width, height, format, true) { name = name, filterMode = filterMode, wrapMode = wrapMode };
            copy.Texels = GetPixels();
            return copy;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }
}
