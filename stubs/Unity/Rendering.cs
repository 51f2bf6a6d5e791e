// Stand-in for the engine's meshes, renderers, materials, effects and audio. Nothing is drawn or
// heard: state is kept so that it can be read.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        /// <summary>
        /// vertices is a plain field here, so writing to an element of the array it gives changes
        /// the mesh itself; Unity's vertices property returns a copy, and writes to that copy do
        /// not reach the mesh until it is assigned back.
        /// </summary>
        public Vector3[] vertices = Array.Empty<Vector3>();
        public int[] triangles = Array.Empty<int>();
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();
        public bool enabled = true, receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }
    public sealed class ParticleSystem : Component { }
    public sealed class Animator : Behaviour { }
    public sealed class Animation : Behaviour { }
    public sealed class Light : Behaviour { }

    public sealed class Shader : Object
    {
        internal readonly string[] properties;

        /// <summary>
        /// Unity gives Shader no public constructor and finds shaders by name; this one takes its
        /// property list as arguments, and Material.HasProperty answers only from that list.
        /// </summary>
        public Shader(string name, params string[] properties) { this.name = name; this.properties = properties; }
    }

    /// <summary>Holds values only for the properties that its shader has.</summary>
    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values = new();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { name = source.name; shader = source.shader; values = new(source.values); }

        public bool HasProperty(string property) => shader.properties.Contains(property);
        public Color GetColor(string property) => values.TryGetValue(property, out var value) ? (Color)value : default;
        public void SetColor(string property, Color color) { if (HasProperty(property)) values[property] = color; }
        public void SetFloat(string property, float value) { if (HasProperty(property)) values[property] = value; }
    }

    public sealed class AudioClip : Object
    {
        public float[] samples;
        public int channels, frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples * channels, data.Length);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend;
        public bool loop, playOnAwake = true;

        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }
}
