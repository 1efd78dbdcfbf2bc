// Stand-in for Unity's rendering, asset and audio types (TextMesh, Renderer, MaterialPropertyBlock,
// Texture2D, Sprite, Font, Resources, AnimationCurve, AudioSource, AudioClip, CanvasRenderer).
// Nothing is rendered or heard; each keeps the values it is given, and a playing AudioSource stays
// playing for the length of its clip.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = string.Empty;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public float characterSize { get; set; } = 1f;
        public int fontSize { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color value) ? value : default;
    }

    public class Renderer : Component
    {
        private MaterialPropertyBlock _block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public void SetPropertyBlock(MaterialPropertyBlock block) => _block = block;
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class CanvasRenderer : Component { }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Texture2D : Object
    {
        private static Texture2D _white;
        private Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    _white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return _white;
            }
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("Wrong pixel count.");
            _pixels = (Color[])colors.Clone();
        }

        /// <summary>
        /// Does nothing in this stub; in Unity it uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public sealed class Font : Object { }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(type.IsInstanceOfType).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class AnimationCurve
    {
        private readonly Keyframe[] _keys;
        public AnimationCurve(params Keyframe[] keys) => _keys = keys.OrderBy(k => k.time).ToArray();
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        /// <summary>
        /// Interpolates linearly between neighbouring keys and clamps to the end values; Unity
        /// evaluates a Hermite curve from each key's tangents, so the two agree only on straight
        /// curves such as those built by Linear.
        /// </summary>
        public float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Length; i++)
            {
                if (time > _keys[i].time) continue;
                Keyframe a = _keys[i - 1], b = _keys[i];
                return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
            }
            return _keys[_keys.Length - 1].value;
        }
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        private AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency <= 0 ? 0f : (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float _playingUntil;
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float panStereo { get; set; }
        public int priority { get; set; } = 128;
        public bool ignoreListenerPause { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        /// <summary>
        /// The loop flag is ignored here. Playback reads as stopped once the clip length, divided
        /// by the pitch, has passed, whereas a looping Unity source keeps playing.
        /// </summary>
        public bool isPlaying => clip != null && Time.unscaledTime < _playingUntil;

        public void Play()
        {
            if (clip == null) return;
            _playingUntil = Time.unscaledTime + clip.length / Math.Max(0.01f, Math.Abs(pitch));
        }

        public void Stop() => _playingUntil = 0f;
    }
}
