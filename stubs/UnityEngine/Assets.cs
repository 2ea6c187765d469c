// Stand-in for UnityEngine (plain engine stand-in; Unity cannot be had here): Texture, Texture2D (keeps its pixels), Sprite, Font, Material, Shader, AudioClip (keeps samples), AudioSource (records what it plays).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get { return m_width; } set { m_width = value; } }
        public virtual int height { get { return m_height; } set { m_height = value; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public Vector2 texelSize { get { return new Vector2(1f / Mathf.Max(1, width), 1f / Mathf.Max(1, height)); } }
    }

    public sealed class Texture2D : Texture
    {
        internal Color[] m_pixels;
        public TextureFormat format { get; }
        public bool isReadable { get { return true; } }
        /// <summary>
        /// Always one level, even for a texture built with a mip chain; Unity would report every
        /// level of the chain.
        /// </summary>
        public int mipmapCount { get { return 1; } }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The linear flag is ignored here, unlike Unity, where it chooses the texture's colour
        /// space.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = Math.Max(1, width); m_height = Math.Max(1, height); format = textureFormat;
            m_pixels = new Color[m_width * m_height];
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = new Color(1f, 1f, 1f, 1f);
        }

        static Texture2D s_white, s_black, s_gray;
        static Texture2D Solid(ref Texture2D t, Color c, string n)
        {
            if (t == null || t.m_destroyed) { t = new Texture2D(4, 4) { name = n }; for (int i = 0; i < t.m_pixels.Length; i++) t.m_pixels[i] = c; }
            return t;
        }
        public static Texture2D whiteTexture { get { return Solid(ref s_white, Color.white, "UnityWhite"); } }
        public static Texture2D blackTexture { get { return Solid(ref s_black, Color.black, "UnityBlack"); } }
        public static Texture2D grayTexture { get { return Solid(ref s_gray, new Color(0.5f, 0.5f, 0.5f, 0.5f), "UnityGrey"); } }
        internal static void ResetDefaults() { s_white = s_black = s_gray = null; }

        public Color GetPixel(int x, int y)
        {
            x = wrapMode == TextureWrapMode.Repeat ? ((x % m_width) + m_width) % m_width : Mathf.Clamp(x, 0, m_width - 1);
            y = wrapMode == TextureWrapMode.Repeat ? ((y % m_height) + m_height) % m_height : Mathf.Clamp(y, 0, m_height - 1);
            return m_pixels[y * m_width + x];
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = color; }
        public Color[] GetPixels() { return (Color[])m_pixels.Clone(); }
        /// <summary>
        /// The mip level is ignored and the full-size pixels come back, unlike Unity, which returns
        /// the smaller level asked for.
        /// </summary>
        public Color[] GetPixels(int miplevel) { return GetPixels(); }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Color[] r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = m_pixels[(y + j) * m_width + x + i];
            return r;
        }
        public void SetPixels(Color[] colors) { SetPixels(0, 0, m_width, m_height, colors); }
        /// <summary>
        /// The mip level is ignored, so the full-size level is always written.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel) { SetPixels(colors); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) m_pixels[(y + j) * m_width + x + i] = colors[j * blockWidth + i];
        }
        /// <summary>
        /// Apply does nothing in this stub: pixel writes are seen at once, and makeNoLongerReadable
        /// has no effect. Unity uploads to the GPU on Apply and drops the CPU copy when asked to
        /// make the texture unreadable.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        internal override Object CloneAsset() { Texture2D t = (Texture2D)base.CloneAsset(); t.m_pixels = (Color[])m_pixels.Clone(); return t; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect { get { return rect; } }
        public Vector2 textureRectOffset { get { return Vector2.zero; } }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds { get { return new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f)); } }
        public bool packed { get { return false; } }

        Sprite() { }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name };
        }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader == null ? "" : shader.name; }
        public Material(Material source) { shader = source.shader; color = source.color; mainTexture = source.mainTexture; name = source.name; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();
        Shader() { }
        /// <summary>
        /// Any name gives a shader, made on first use and reused after. Unity instead returns null
        /// for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) { if (!s_found.TryGetValue(name, out Shader s) || s == null) s_found[name] = s = new Shader { name = name }; return s; }
        public static int PropertyToID(string name) { return name.GetHashCode(); }
    }

    public sealed class Font : Object
    {
        public int fontSize { get; private set; }
        public string[] fontNames { get; set; } = new string[0];
        public Material material { get; set; }
        public bool dynamic { get { return true; } }
        /// <summary>
        /// Worked out from the size alone (20 gives ceil(23) = 23), unlike Unity, which takes it
        /// from the font's metrics.
        /// </summary>
        public int lineHeight { get { return Mathf.CeilToInt(fontSize * 1.15f); } }
        public Font() { }
        public Font(string name) { this.name = name; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) { return new Font(fontname) { fontSize = size, fontNames = new[] { fontname } }; }
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) { return new Font(fontnames.Length > 0 ? fontnames[0] : "") { fontSize = size, fontNames = fontnames }; }
    }

    public sealed class AudioClip : Object
    {
        float[] m_data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }
        public AudioClipLoadType loadType { get { return AudioClipLoadType.DecompressOnLoad; } }
        AudioClip() { }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[Math.Max(0, lengthSamples * channels)] };
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            for (int i = 0; i < data.Length && offsetSamples * channels + i < m_data.Length; i++) m_data[offsetSamples * channels + i] = data[i];
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length && offsetSamples * channels + i < m_data.Length; i++) data[i] = m_data[offsetSamples * channels + i];
            return true;
        }
        internal override Object CloneAsset() { AudioClip c = (AudioClip)base.CloneAsset(); c.m_data = (float[])m_data.Clone(); return c; }
    }

    public sealed class AudioSource : Behaviour
    {
        public struct PlayedSound { public int Frame; public string Clip; public float Volume; }
        // Stand-in only: every sound played, in order (frame, clip name, volume); cleared by Engine.Reset.
        public static readonly List<PlayedSound> Played = new List<PlayedSound>();

        internal static int s_taken;
        // Stand-in only: the clip names played since the previous call, in order (Sight lists them).
        internal static List<string> TakePlayed() { List<string> r = new List<string>(); for (; s_taken < Played.Count; s_taken++) r.Add(Played[s_taken].Clip); return r; }

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float time { get; set; }
        public int priority { get; set; } = 128;
        public bool isPlaying { get { return m_until > Time.time || (loop && m_playing); } }
        bool m_playing; float m_until;

        void Record(AudioClip c, float scale)
        {
            if (c == null || !isActiveAndEnabled) return;
            Played.Add(new PlayedSound { Frame = Time.frameCount, Clip = c.name, Volume = mute ? 0f : volume * scale });
        }
        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }
        public void PlayOneShot(AudioClip clip, float volumeScale) { Record(clip, volumeScale); }
        public void Play() { if (clip == null || !isActiveAndEnabled) return; Record(clip, 1f); m_playing = true; m_until = Time.time + clip.length; }
        /// <summary>
        /// This and PlayDelayed ignore the delay and start at once, unlike Unity, which waits the
        /// given time first.
        /// </summary>
        public void Play(ulong delay) { Play(); }
        public void PlayDelayed(float delay) { Play(); }
        public void Stop() { m_playing = false; m_until = 0f; }
        public void Pause() { Stop(); }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { PlayClipAtPoint(clip, position, 1f); }
        /// <summary>
        /// Only records the play, unlike Unity, which makes a temporary object with an AudioSource
        /// at the position.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { if (clip != null) Played.Add(new PlayedSound { Frame = Time.frameCount, Clip = clip.name, Volume = volume }); }
    }
}
