// Stand-in for the engine's textures, cameras, lights and physics parts: the engine itself can't be
// had here, and no renderer is rebuilt. A camera's Render fills its target with its background
// colour; textures hold real pixels and read and write real PNG files through BigGustave.
using System;
using System.IO;
using BigGustave;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        /// <summary>Row 0 is the bottom row, as in the engine.</summary>
        internal Color32[] Pixels = Array.Empty<Color32>();

        protected Texture() => Engine.Textures.Add(this);

        internal void Resize(int w, int h) { width = w; height = h; Pixels = new Color32[w * h]; }
    }

    public class Texture2D : Texture
    {
        bool _readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// Format and mipChain are ignored in this stub, and every texture stores 32-bit RGBA
        /// pixels, whereas Unity allocates the requested format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }

        void Readable() { if (!_readable) throw new InvalidOperationException($"Texture '{name}' is not readable."); }

        public void SetPixel(int x, int y, Color color) { Readable(); Pixels[y * width + x] = color; }

        public void SetPixels(Color[] colors)
        {
            Readable();
            for (var i = 0; i < Pixels.Length && i < colors.Length; i++) Pixels[i] = colors[i];
        }

        public void Apply() => Apply(true, false);
        /// <summary>
        /// Unity uploads the pixels to the GPU here; this stub only marks the texture unreadable
        /// when asked, because SetPixel and SetPixels already wrote straight into Pixels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) _readable = false; }

        /// <summary>Copies from <see cref="RenderTexture.active"/>.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    // With no active render texture nothing is copied, whereas Unity reads from
                    // the screen.
                    if (src != null && sx < src.width && sy < src.height && dx < width && dy < height)
                        Pixels[dy * width + dx] = src.Pixels[sy * src.width + sx];
                }
        }

        public byte[] EncodeToPNG()
        {
            var png = PngBuilder.Create(width, height, true);
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    var p = Pixels[(height - 1 - y) * width + x];
                    png.SetPixel(new Pixel(p.r, p.g, p.b, p.a, false), x, y);
                }
            using var ms = new MemoryStream();
            png.Save(ms);
            return ms.ToArray();
        }

        /// <summary>False for data that is not a PNG.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            Png png;
            try { png = Png.Open(data); }
            catch (Exception) { return false; }
            Resize(png.Width, png.Height);
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    var p = png.GetPixel(x, y);
                    Pixels[(height - 1 - y) * width + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            _readable = !markNonReadable;
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Depth, format, read-write and anti-aliasing are ignored, and every call makes a new
        /// texture, whereas Unity hands out textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            var rt = new RenderTexture();
            rt.Resize(width, height);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        /// <summary>Scales the source into the destination, nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.Pixels[y * dest.width + x] = source.Pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public class Camera : Behaviour
    {
        public Rect rect = new Rect(0, 0, 1, 1);
        public bool orthographic, allowMSAA = true, allowDynamicResolution;
        public float fieldOfView = 60f, aspect = 1f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public int cullingMask = -1;
        public RenderTexture targetTexture;

        public void ResetWorldToCameraMatrix() { }
        public void ResetProjectionMatrix() { }

        /// <summary>No renderer: the target is filled with the background colour.</summary>
        public void Render()
        {
            if (targetTexture == null) return;
            Color32 bg = backgroundColor;
            for (var i = 0; i < targetTexture.Pixels.Length; i++) targetTexture.Pixels[i] = bg;
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f, intensity = 1f;
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
    }
}
