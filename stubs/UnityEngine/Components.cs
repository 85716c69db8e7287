// Stand-in for the Unity engine's built-in components and assets that the plug-in touches:
// lights, particle systems, renderers, materials, colliders and rigid bodies. They hold state
// only; nothing is drawn or simulated.
namespace UnityEngine
{
    public enum LightType
    {
        Spot,
        Point,
    }

    public enum LightShadows
    {
        None,
    }

    public enum MotionVectorGenerationMode
    {
        Object,
    }

    public enum LineAlignment
    {
        View,
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = new Color(1f, 1f, 1f);
        public float spotAngle = 30f;
        public float range = 10f;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    /// <summary>
    /// Counts the particles emitted; particles never die in the stand-in.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        [SerializeField]
        private float m_rate = 10f;

        public int particleCount { get; private set; }

        public bool isPlaying { get; private set; }

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            isPlaying = true;
            if (!withChildren)
                return;
            foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true))
                child.isPlaying = true;
        }

        public void Emit(int count)
        {
            // Emit adds the full count here with no maxParticles limit, unlike Unity, where
            // emission stops at the main module's maximum.
            particleCount += count;
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxCurve rateOverTime
            {
                get { return new MinMaxCurve(system.m_rate); }
                set { system.m_rate = value.constant; }
            }
        }

        public struct MinMaxCurve
        {
            public float constant;

            public MinMaxCurve(float constant)
            {
                this.constant = constant;
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }
    }

    public class Renderer : Behaviour
    {
        [SerializeField]
        private Material m_material;
        private bool ownsMaterial;

        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool allowOcclusionWhenDynamic;
        public MotionVectorGenerationMode motionVectorGenerationMode;
        public int rendererPriority;
        public float shadowBias;
        public Rendering.LightProbeUsage lightProbeUsage;

        public Material sharedMaterial
        {
            get { return m_material; }
            set
            {
                m_material = value;
                ownsMaterial = false;
            }
        }

        /// <summary>
        /// The first read gives this renderer its own copy of the shared material, as in the
        /// engine, so a change through it leaves the shared one alone.
        /// </summary>
        public Material material
        {
            get
            {
                if (m_material != null && !ownsMaterial)
                {
                    m_material = new Material(m_material);
                    ownsMaterial = true;
                }
                return m_material;
            }
            set { sharedMaterial = value; }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class TrailRenderer : Renderer
    {
        public bool autodestruct;
        public float time = 5f;
        public float startWidth = 1f;
        public float endWidth = 1f;
        public Color startColor = new Color(1f, 1f, 1f);
        public Color endColor = new Color(1f, 1f, 1f);
        public bool emitting = true;
        public float minVertexDistance;
        public LineAlignment alignment;

        /// <summary>
        /// Nothing moves through a frame in the stand-in, so no trail has points.
        /// </summary>
        public int positionCount
        {
            get { return 0; }
        }
    }

    public sealed class Shader : Object
    {
        public static Shader Find(string name)
        {
            // Any name gives a new shader here, unlike Unity, where Shader.Find returns null when
            // no shader of that name exists.
            return new Shader { name = name };
        }
    }

    public sealed class Material : Object
    {
        public Shader shader;
        public Color color = new Color(1f, 1f, 1f);

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            name = source.name;
        }
    }

    public class Collider : Component
    {
    }

    public sealed class BoxCollider : Collider
    {
    }

    public sealed class Rigidbody : Component
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
    }

    public enum LightProbeUsage
    {
        BlendProbes,
    }
}
