// Stand-in for Unity's engine, written for this project: textures with real pixels (Texture2D,
// RenderTexture), PNG encoding through the BigGustave package, Sprite and ScreenCapture.
using System;
using System.Collections.Generic;
using System.IO;
using BigGustave;

namespace UnityEngine
{
    /// <summary>Pixels are kept row by row from the bottom row up, as Unity stores them.</summary>
    public class Texture : Object
    {
        internal Color32[] pixels;

        internal Texture(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture size must be positive: " + width + "x" + height);
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void Fill(Color32 colour) { Array.Fill(pixels, colour); }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        readonly TextureFormat format;
        readonly bool mipChain, linear;
        bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : base(width, height)
        {
            format = textureFormat;
            this.mipChain = mipChain;
            this.linear = linear;
            name = "";
        }

        /// <summary>A shared 4x4 white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    white.Fill(new Color32(255, 255, 255, 255));
                }
                return white;
            }
        }

        bool HasAlpha => format != TextureFormat.RGB24;

        /// <summary>What the texture's format keeps of a colour: RGB24 has no alpha, Alpha8 only alpha.</summary>
        Color32 Stored(Color32 c)
        {
            switch (format)
            {
                case TextureFormat.RGB24: return new Color32(c.r, c.g, c.b, 255);
                case TextureFormat.Alpha8: return new Color32(255, 255, 255, c.a);
                default: return c;
            }
        }

        void RequireReadable()
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable: Apply was called with makeNoLongerReadable.");
        }

        public void SetPixels(Color[] colors)
        {
            RequireReadable();
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels needs " + pixels.Length + " colours for a " + width + "x" + height + " texture.");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Stored(colors[i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            RequireReadable();
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 needs " + pixels.Length + " colours for a " + width + "x" + height + " texture.");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Stored(colors[i]);
        }

        /// <summary>A copy of the pixels, bottom row first.</summary>
        public Color32[] GetPixels32()
        {
            RequireReadable();
            return (Color32[])pixels.Clone();
        }

        /// <summary>Nothing to upload here; makeNoLongerReadable drops CPU access as in Unity.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            RequireReadable();
            if (makeNoLongerReadable) readable = false;
        }

        /// <summary>Copies a rectangle (pixels from the bottom left) of the active RenderTexture, or of the
        /// screen, which is black because nothing draws to it, to (destX, destY). Parts outside either
        /// side are skipped.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RequireReadable();
            RenderTexture active = RenderTexture.active;
            int sourceWidth = active ? active.width : Screen.width, sourceHeight = active ? active.height : Screen.height;
            int x0 = (int)Math.Round(source.x), y0 = (int)Math.Round(source.y);
            int w = (int)Math.Round(source.width), h = (int)Math.Round(source.height);
            var black = new Color32(0, 0, 0, 255);
            for (int y = 0; y < h; y++)
            {
                int sy = y0 + y, dy = destY + y;
                if (sy < 0 || sy >= sourceHeight || dy < 0 || dy >= height) continue;
                for (int x = 0; x < w; x++)
                {
                    int sx = x0 + x, dx = destX + x;
                    if (sx < 0 || sx >= sourceWidth || dx < 0 || dx >= width) continue;
                    pixels[dy * width + dx] = Stored(active ? active.pixels[sy * sourceWidth + sx] : black);
                }
            }
        }

        /// <summary>PNG bytes, top row first as PNG stores it; RGB24 textures are written without alpha.</summary>
        public byte[] EncodeToPNG()
        {
            RequireReadable();
            return EncodePng(pixels, width, height, HasAlpha);
        }

        internal static byte[] EncodePng(Color32[] pixels, int width, int height, bool alpha)
        {
            // BigGustave's FromBgra32Pixels reads each pixel's bytes in R, G, B, A order (checked by
            // decoding its output), whatever its name says.
            var rgba = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                int from = (height - 1 - y) * width, to = y * width * 4;
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[from + x];
                    int i = to + x * 4;
                    rgba[i] = c.r; rgba[i + 1] = c.g; rgba[i + 2] = c.b; rgba[i + 3] = c.a;
                }
            }
            return PngBuilder.FromBgra32Pixels(rgba, width, height, alpha).Save();
        }
    }

    public sealed class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        readonly int depth;
        readonly RenderTextureFormat format;

        RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height)
        {
            this.depth = depth;
            this.format = format;
            name = "TempBuffer " + width + "x" + height;
        }

        /// <summary>The texture that ReadPixels reads; null reads the screen.</summary>
        public static RenderTexture active { get; set; }

        /// <summary>A released texture of the same size, depth and format when there is one, else a new one.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            pool.RemoveAll(t => !t);
            RenderTexture found = pool.Find(t => t.width == width && t.height == height && t.depth == depthBuffer && t.format == format);
            if (found != null) { pool.Remove(found); return found; }
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp && !pool.Contains(temp)) pool.Add(temp);
        }
    }

    public sealed class Sprite : Object
    {
        Rect rect;
        Vector2 pivot;
        float pixelsPerUnit;

        Sprite() { }

        public Texture2D texture { get; private set; }
        /// <summary>The sprite's rectangle in the texture, in pixels from the bottom left.</summary>
        public Rect textureRect => rect;

        /// <summary>pivot is relative to the rectangle (0..1); the sprite keeps it in pixels.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            if (rect.xMin < 0f || rect.yMin < 0f || rect.xMax > texture.width || rect.yMax > texture.height || rect.width <= 0f || rect.height <= 0f)
                throw new ArgumentException("Could not create sprite: rect " + rect + " is outside the " + texture.width + "x" + texture.height + " texture.");
            if (pixelsPerUnit <= 0f) throw new ArgumentException("pixelsPerUnit must be positive.");
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };
        }

        /// <summary>Local bounds in world units with the pivot at the origin; 0.2 deep, as Unity gives sprites.</summary>
        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size / pixelsPerUnit;
                Vector2 center = (rect.size * 0.5f - pivot) / pixelsPerUnit;
                return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0.2f));
            }
        }
    }

    public static class ScreenCapture
    {
        static readonly List<string> pending = new List<string>();

        static ScreenCapture() { Host.EndOfFrame += WritePending; }

        /// <summary>Writes a PNG of Screen.width x Screen.height at the end of the frame. Nothing draws
        /// to the screen here, so it is black. A relative path is taken from the current directory.</summary>
        public static void CaptureScreenshot(string filename)
        {
            if (string.IsNullOrEmpty(filename)) throw new ArgumentException("CaptureScreenshot needs a file name.");
            pending.Add(Path.GetFullPath(filename));
        }

        static void WritePending()
        {
            if (pending.Count == 0) return;
            string[] paths = pending.ToArray();
            pending.Clear();
            int width = Screen.width, height = Screen.height;
            var screen = new Color32[width * height];
            Array.Fill(screen, new Color32(0, 0, 0, 255));
            byte[] png = Texture2D.EncodePng(screen, width, height, false);
            foreach (string path in paths)
            {
                try
                {
                    string directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                    File.WriteAllBytes(path, png);
                }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
