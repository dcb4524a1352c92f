/*
 * Draws short-lived fading line trails between two points, either from network messages or from
 * direct calls, and pools their LineRenderer objects. A trigger builds an ActiveParticle, colors
 * it from the sky, takes an object from the cache or instantiates the prototype, and queues it.
 * Each update, UpdateParticles fades the queued trails and returns finished objects to the cache.
 * The queue, cache, sky and position buffer are static state shared by all methods, and mod
 * callbacks move it on origin shifts and clear it when the main menu loads.
 */
using NPC;
using Welremex;
using Welremex.Collections;
using ModLoader;
using Shared;
using UnityEngine;

[ModLoader.ModManagerAttribute]
public static class ParticleManager {
    static UnityEngine.GameObject PrototypeStraight;
    static TOD_Sky SkyCached;
    /// <summary>
    /// Pool of deactivated trail objects, created with capacity 100 only in UpdateParticles;
    /// entries may have been destroyed since, so the reuse loop skips null ones.
    /// </summary>
    static StructList<GameObject> ParticleCache;
    /// <summary>
    /// Scratch array shared by all particles for SetPositions; it is filled and consumed inside
    /// Start.
    /// </summary>
    static UnityEngine.Vector3[] StartEndBuffer = new UnityEngine.Vector3[2];
    /// <summary>
    /// Ordered by spawn time; a finished particle behind the front keeps its slot with a null
    /// object until it reaches the front.
    /// </summary>
    static Deque<ActiveParticle> ActiveParticles = new Deque<ActiveParticle>(); 

    public static void ProcessTriggerParticles(ByteReader reader) {
        // The fields after the type byte are read in argument order, left to right; an unknown
        // type reads nothing more and spawns nothing.
        switch ((EParticleType)reader.ReadU8()) {
            case EParticleType.TrailDefault:
                ParticleManager.TriggerParticleStraight(reader.ReadVector3Single(), reader.ReadVector3Single(), reader.ReadF32());
                return;
            case EParticleType.TrailToNPC:
                ParticleManager.TriggerParticleToNPC(reader.ReadVector3Single(), reader.ReadVariableInt(), reader.ReadF32());
                return;
        }
    }

    public static void TriggerParticleToNPC(UnityEngine.Vector3 start, int npcTargetID, float fadeoutSeconds) {
        NPCBase npcbase;
        if (NPCManagerInternal.TryGetNPC(new NPCID(npcTargetID), out npcbase)) {
            // The trail ends half a unit above the NPC position; an ID with no NPC spawns nothing.
            ParticleManager.TriggerParticleStraight(start, npcbase.Position + new Vector3(0f, 0.5f, 0f), fadeoutSeconds);
        }
    }

    public static void TriggerParticleStraight(Vector3 start, Vector3 end, float fadeoutSeconds) {
        if (!SavedVariables.Get.ParticleEffects) {
            return;
        }
        if ((PrototypeStraight == null)) {
            PrototypeStraight = Resources.Load<GameObject>("BulletTrailStraight");
        }
        if ((SkyCached == null)) {
            ParticleManager.SkyCached = TOD_Sky.Instance;
            // Without a sky no color can be sampled, so nothing spawns and no object is taken from
            // the pool.
            if ((SkyCached == null)) {
                return;
            }
        }
        ActiveParticle particle = new ActiveParticle();
        // start
        particle.Position1 = start;
        particle.Position2 = end;
        particle.ParticleType = EParticleType.TrailDefault;
        // Fade rate per second: 0.5 seconds gives 2, so alpha goes from full to zero in half a
        // second.
        particle.FadeoutTimeMultiplier = 1f / fadeoutSeconds;

        bool reused = false;
        // Pops from the end until a live object turns up; destroyed Unity objects compare equal to
        // null and are dropped.
        while (ParticleCache.Count > 0) {
            GameObject reusedObject = ParticleCache.RemoveLast();
            if (reusedObject != null) {
                reusedObject.SetActive(true);
                particle.AttachedObject = reusedObject.GetComponent<LineRenderer>();
                reused = true;
                break;
            }
        }
        if (!reused) {
            particle.AttachedObject = Component.Instantiate(PrototypeStraight).GetComponent<UnityEngine.LineRenderer>();
        }

        particle.Start(SkyCached);

        ActiveParticles.Enqueue(particle);
    }

    [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.resetparticlemanager")]
    static void Reset() {
        // Drops pooled and active entries when the main menu loads.
        ParticleCache.Clear();
        ActiveParticles.Clear(false);
    }

    [ModCallback(EModCallbackType.OnOriginShift, "welremex.shiftparticles")]
    static void Shift(Welremex.Vector3Int shift) {
        // Negated so each trail object moves opposite to the origin shift.
        Vector3 origin = -shift.Vector;
        int count = ActiveParticles.Count;
        for (int i = 0; i < count; i++) {
            ActiveParticles.GetAt(i).OnShift(origin);
        }
    }

    [ModCallback(EModCallbackType.OnUpdate, "welremex.updateparticles")]
    static void UpdateParticles() {
        if (ActiveParticles.Count == 0) {
            return;
        }

        if (!ParticleCache.IsAllocated) {
            ParticleCache = new StructList<GameObject>(100);
        }

        GeneralParticleData data = new GeneralParticleData();
        data.DeltaTime = UnityEngine.Time.deltaTime;

        // first do explicit checking for null object handling
        while (ActiveParticles.Count > 0) {
            ref ActiveParticle particle = ref ActiveParticles.GetAt(0);
            if (particle.AttachedObject != null) {
                if (particle.Update(ref data, ref ParticleCache)) {
                    // still active, stop dequeuing
                    break;
                }
            }

            ActiveParticles.DequeueNoReturnKnownSafe();
        }

        // okay... do it raw
        int count = ActiveParticles.Count;
        // Starts at 1 because index 0 was updated by the loop above; if that loop emptied the
        // queue, count is 0 and nothing runs.
        for (int i = 1; i < count; i++) {
            ref ActiveParticle particle = ref ActiveParticles.GetAt(i);
            if (particle.AttachedObject != null) {
                // A particle finishing here is not dequeued; its null object marks it for removal
                // once it reaches the front.
                particle.Update(ref data, ref ParticleCache);
            }
        }
    }

    struct GeneralParticleData {
        public float DeltaTime;
    }

    struct ActiveParticle {
        public UnityEngine.Vector3 Position1;
        public UnityEngine.Vector3 Position2;

        public UnityEngine.Component AttachedObject;

        public float AlphaMultiplier;
        public float FadeoutTimeMultiplier;
        public EParticleType ParticleType;
        public byte StartAlpha;
        public void Start(TOD_Sky sky) {
            switch (ParticleType) {
                default:
                    LineRenderer lineRenderer = AttachedObject as LineRenderer;
                    UnityEngine.Color color = GetStartColorDefault(sky);
                    lineRenderer.startColor = color;
                    lineRenderer.endColor = color;
                    // Positions are kept in real coordinates and converted to floating-origin ones
                    // only when written to the renderer.
                    StartEndBuffer[0] = FloatingOrigin.RealToFake(Position1);
                    StartEndBuffer[1] = FloatingOrigin.RealToFake(Position2);
                    lineRenderer.SetPositions(StartEndBuffer);
                    // Alpha is kept as a byte: 0.6 becomes 153.
                    StartAlpha = (byte)(color.a * 255f);
                    AlphaMultiplier = 1f;
                    break;
            }
        }

        public bool Update(ref GeneralParticleData data, ref StructList<GameObject> objectCache) {
            bool continues = false;
            switch (ParticleType) {
                default:
                    // With rate 2 and a 0.016 s frame the multiplier drops by 0.032 per frame,
                    // reaching zero after about 32 frames.
                    AlphaMultiplier -= data.DeltaTime * FadeoutTimeMultiplier;
                    if (AlphaMultiplier <= 0f) {
                        // inactive!
                        AttachedObject.gameObject.SetActive(false);
                        // Hands the object to the pool and clears the reference, so the caller
                        // dequeues or skips this particle; the method returns false.
                        objectCache.Add(AttachedObject.gameObject);
                        AttachedObject = null;
                        break; // stop update here okay
                    }

                    LineRenderer lineRenderer = AttachedObject as LineRenderer;
                    var color = lineRenderer.startColor;
                    // Fades from the start alpha: 153 with multiplier 0.5 gives 153/255*0.5 = 0.3.
                    color.a = StartAlpha * (0.003921569f /* 1 / 255 */) * AlphaMultiplier;
                    lineRenderer.startColor = color;
                    lineRenderer.endColor = color;

                    continues = true;
                    break;
            }

            return continues;
        }

        static UnityEngine.Color GetStartColorDefault(TOD_Sky sky) {
            UnityEngine.Color color = sky.SampleSkyColor();
            // Mathf.Lerp clamps its factor to 0..1. SunAltitude 30 gives 0.6, and with LerpValue
            // 0.5 the alpha is 0.4; low or negative altitudes clamp to 0.2.
            color.a = Mathf.Clamp(Mathf.Lerp(0.2f, sky.SunAltitude * 0.02f, sky.LerpValue), 0.2f, 1f);
            return color;
        }

        public void OnShift(Vector3 shift) {
            if (AttachedObject != null) {
                AttachedObject.transform.position += shift;
            }
        }
    }
}
