// Stand-in for Unity's textures, materials, renderers and image conversion; pixels live in memory, nothing is rendered.
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        // Row 0 is the bottom row, as in Unity.
        internal Color[] pixels;

        public int width { get; private set; }
        public int height { get; private set; }

        internal Texture(int width, int height) { Resize(width, height); }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }
    }

    public class Texture2D : Texture
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public Texture2D(int width, int height) : base(width, height) { }

        /// <summary>
        /// format and mipChain are ignored here; Unity creates the texture in the given format and
        /// with mipmaps when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        // The pixels are already where a CPU-only stand-in keeps them; there is no GPU copy to upload.
        public void Apply() { }

        // Copies a rectangle of the active RenderTexture to (destX, destY) of this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Texture src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = src.pixels[((int)source.y + y) * src.width + (int)source.x + x];
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        private RenderTexture(int width, int height) : base(width, height) { }

        /// <summary>
        /// depthBuffer, format and readWrite are ignored, and every call makes a new texture; Unity
        /// may hand back a pooled one from earlier releases.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public static class Graphics
    {
        // Copies source into dest, scaled with nearest sampling.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // The source's filterMode is ignored and sampling is always nearest; Unity's Blit
            // samples bilinearly when the source uses bilinear filtering.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class ImageConversion
    {
        // Reads a PNG or JPG into tex, resizing it to the image.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Resize(image.Width, image.Height);
            for (int i = 0; i < tex.pixels.Length; i++)
            {
                int s = ((tex.height - 1 - i / tex.width) * tex.width + i % tex.width) * 4;
                tex.pixels[i] = new Color(image.Data[s] / 255f, image.Data[s + 1] / 255f, image.Data[s + 2] / 255f, image.Data[s + 3] / 255f);
            }
            return true;
        }

        public static byte[] EncodeToPNG(Texture2D tex)
        {
            byte[] data = new byte[tex.pixels.Length * 4];
            for (int i = 0; i < tex.pixels.Length; i++)
            {
                Color c = tex.pixels[(tex.height - 1 - i / tex.width) * tex.width + i % tex.width];
                int d = i * 4;
                data[d] = Byte(c.r); data[d + 1] = Byte(c.g); data[d + 2] = Byte(c.b); data[d + 3] = Byte(c.a);
            }
            MemoryStream png = new MemoryStream();
            new ImageWriter().WritePng(data, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
            return png.ToArray();
        }

        private static byte Byte(float v) => (byte)Mathf.RoundToInt(Math.Max(0f, Math.Min(1f, v)) * 255f);
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader here; Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        // The material's properties: those its maker set, by name.
        internal Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        internal Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Shader shader { get; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }

        public Material(Shader shader) { this.shader = shader; }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;

        public void SetTexture(string name, Texture value) => textures[name] = value;

        public void SetColor(string name, Color value) => colors[name] = value;

        /// <summary>
        /// True only for properties set on this material in this stub; Unity answers from the
        /// shader's property list, whether or not a value was set.
        /// </summary>
        public bool HasProperty(string name) => textures.ContainsKey(name) || colors.ContainsKey(name);

        public string[] GetTexturePropertyNames() => textures.Keys.ToArray();

        internal override Object Copy()
        {
            Material m = (Material)base.Copy();
            m.textures = new Dictionary<string, Texture>(textures);
            m.colors = new Dictionary<string, Color>(colors);
            return m;
        }
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private bool ownCopies;

        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = (Material[])value.Clone(); }

        // The renderer's own copies of its materials, made on first read; the shared ones stay as they are.
        public Material[] materials
        {
            get
            {
                if (!ownCopies)
                {
                    shared = shared.Select(m => m == null ? null : Instance(m)).ToArray();
                    ownCopies = true;
                }
                return sharedMaterials;
            }
            set => sharedMaterials = value;
        }

        private static Material Instance(Material m)
        {
            Material copy = Object.Instantiate(m);
            copy.name = m.name + " (Instance)";
            return copy;
        }

        internal override Object Copy()
        {
            Renderer r = (Renderer)base.Copy();
            r.ownCopies = false;
            return r;
        }
    }
}
