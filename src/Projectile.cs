/*
 * Spawns client-side projectiles as physics objects and checks each frame whether the next step
 * reaches an NPC, a networked player body or solid voxel terrain. New sets up shared rendering
 * state on first use, builds the GameObject with mesh, rigidbody and box collider, and registers
 * its transform in a static list. On a hit, Update sends the server a ProjectileHit message with a
 * target kind of 0 for NPC, 2 for player or 1 for terrain. It then plays a sound and either sticks
 * the projectile to the NPC or destroys it. OnShift moves every registered transform when the
 * origin shifts, and WeaponData parses the weapon settings from JSON.
 */
using Welremex;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Time = UnityEngine.Time;

[ModLoader.ModManager]
public class Projectile : MonoBehaviour
{
    /// <summary>
    /// Holds the transforms of projectiles still in flight. OnShift moves them and drops destroyed
    /// entries, and each hit branch removes its own transform before stopping.
    /// </summary>
    private static List<Transform> transformsToMove = new List<Transform>();

    private Projectile.WeaponData projectileData;
    private Transform _transform;
    private Rigidbody _rigidbody;
    private BoxCollider _box;
    private TrailRenderer _trail;

    /// <summary>
    /// These three are set together on the first New call, which uses a null meshMaterial as its
    /// only trigger.
    /// </summary>
    private static Transform projectileParent;
    private static Material meshMaterial;
    private static GameObject trailRendererPrefab;

    private void Update()
    {

        // Packs a unit direction into three signed bytes, scaling each axis by 127. For example,
        // (0, 0.6, 0.8) becomes 0, 76, 101 after truncation.
        void WriteDirection(ByteBuilder bytes, Vector3 direction)
        {
            direction = direction.normalized;
            bytes.Write((sbyte)(direction.x * 127));
            bytes.Write((sbyte)(direction.y * 127));
            bytes.Write((sbyte)(direction.z * 127));
        }
        // With no world loaded there is nothing to collide with, so the projectile removes itself.
        if (GameManager.WorldContext.World == null)
        {
            Destroy(this.gameObject);
            return;
        }
        // The transform lives in shifted fake space, so the position is converted to real
        // coordinates before the collision tests.
        Vector3 position = FloatingOrigin.FakeToReal(_transform.localPosition);
        Vector3 velocity = _rigidbody.velocity;
        VoxelPhysics.RayHit.NPCHit hit;
        // Only the segment travelled this frame, velocity times deltaTime, is tested against NPCs.
        if (NPC.NPCManager.TryCollision(position, position + velocity * Time.deltaTime, out hit))
        {
            // Unparenting detaches the trail so it is neither carried along with nor destroyed
            // with the projectile.
            if(_trail != null)
                _trail.transform.SetParent(null);
            transformsToMove.Remove(_transform);
            // Advances the projectile by the hit distance along its direction so it sits at the
            // contact point before being attached.
            _transform.localPosition += velocity.normalized * hit.Distance;
            using (ByteBuilder bytes = ByteBuilder.Get())
            {
                bytes.Write(Shared.Networking.ServerMessageType.ProjectileHit);
                bytes.WriteVariable(projectileData.WeaponItemType.ItemIndex);
                // Target kind 0 marks an NPC hit, and the NPC identifier follows the direction.
                bytes.WriteVariable(0);
                WriteDirection(bytes, velocity);
                bytes.WriteVariable(hit.Identifier.id);
                ClientWrapper.Send(bytes);
            }
            AudioManager.Play(FloatingOrigin.FakeToReal(_transform.localPosition), "fleshHit", 1f);
            try
            {
                // Attaches the projectile to the NPC, then removes physics and this component so
                // it stops moving and is no longer updated while its mesh stays visible.
                hit.Identifier.GetNPC().AttachChildTransform(_transform);
                Destroy(base.gameObject.GetComponent<Rigidbody>());
                Destroy(base.gameObject.GetComponent<BoxCollider>());
                Destroy(base.gameObject.GetComponent<Projectile>());
            }
            catch (System.Exception ex)
            {
                // If sticking fails, the projectile is destroyed rather than left half-attached.
                Log.WriteException("Exception in handling projectile-sticking:", ex);
                GameObject.Destroy(this.gameObject);
            }
        }
        else
        {
            Vector3 step = velocity * Time.deltaTime;
            NetworkBody hit2;
            // Player bodies are tested with a ray from the current position whose length is this
            // frame's step.
            if (NetworkBody.TryCollision(new Ray(position, step), step.magnitude, out hit2))
            {
                using (ByteBuilder bytes = ByteBuilder.Get())
                {
                    bytes.Write(Shared.Networking.ServerMessageType.ProjectileHit);
                    bytes.WriteVariable(projectileData.WeaponItemType.ItemIndex);
                    // Target kind 2 marks a player hit, identified by the short player ID.
                    bytes.WriteVariable(2);
                    WriteDirection(bytes, velocity);
                    bytes.WriteVariable(hit2.PlayerIDShort);
                    ClientWrapper.Send(bytes);
                }
                AudioManager.Play(FloatingOrigin.FakeToReal(_transform.localPosition), "fleshHit", 1f);
                if (_trail != null)
                    _trail.transform.SetParent(null);
                transformsToMove.Remove(_transform);
                Destroy(base.gameObject);
            }
            else if (!GameManager.WorldContext.World.TryIsSolid(new Welremex.Vector3Int(position), out bool isSolid) | isSolid)
            {
                using (ByteBuilder bytes = ByteBuilder.Get())
                {
                    bytes.Write(Shared.Networking.ServerMessageType.ProjectileHit);
                    bytes.WriteVariable(projectileData.WeaponItemType.ItemIndex);
                    // Target kind 1 marks a terrain hit and carries the real-space position
                    // instead of a target id.
                    bytes.WriteVariable(1);
                    WriteDirection(bytes, velocity);
                    bytes.Write(position);
                    ClientWrapper.Send(bytes);
                }
                if(_trail != null)
                    _trail.transform.SetParent(null);
                transformsToMove.Remove(_transform);
                AudioManager.Play(FloatingOrigin.FakeToReal(_transform.localPosition), "arrowImpact", 1f);
                Destroy(base.gameObject);
            }
            else
            {
                // LookRotation needs a non-zero direction, so the projectile is only turned to
                // face its velocity while it is moving.
                if (velocity != Vector3.zero)
                    _rigidbody.MoveRotation(Quaternion.LookRotation(velocity, Vector3.up));
                // The trail is created the first frame particle effects are enabled. While the
                // setting is off, the trail is neither created nor recoloured.
                if (SavedVariables.Get.ParticleEffects)
                {
                    if (_trail == null)
                    {
                        GameObject trail = GameObject.Instantiate(trailRendererPrefab, _transform);
                        _trail = trail.GetComponent<TrailRenderer>();
                    }
                    // The trail start takes the sky colour. Its alpha lerps from 0.2 toward
                    // SunAltitude × 0.02 by LerpValue and is clamped to 0.2–1, so altitude 50 with
                    // LerpValue 1 gives 1. The end colour fades to alpha 0.
                    Color startColor = TOD_Sky.Instance.SampleSkyColor();
                    startColor.a = Mathf.Clamp(Mathf.Lerp(0.2f, TOD_Sky.Instance.SunAltitude * 0.02f, TOD_Sky.Instance.LerpValue), 0.2f, 1f);
                    _trail.startColor = startColor;
                    startColor.a = 0.0f;
                    _trail.endColor = startColor;
                }

            }
        }
    }

    /// <summary>
    /// Creates a projectile at start heading along forceDir; the length of forceDir is used
    /// directly as the initial velocity.
    /// </summary>
    public static void New(Projectile.WeaponData data, Vector3 start, Vector3 forceDir)
    {
        if (meshMaterial == null)
        {
            meshMaterial = WorldRenderer.GetMeshMaterial(false, false);
            // Every projectile is parented under this one object.
            projectileParent = new GameObject("projectileparent").transform;
            trailRendererPrefab = Resources.Load<GameObject>("BulletTrailCurved");
        }
        GameObject projectileObject = new GameObject("projectile");
        Projectile projectile = projectileObject.AddComponent<Projectile>();
        projectile.projectileData = data;
        Transform projectileTransform = projectile._transform = projectileObject.transform;
        projectileTransform.SetParent(projectileParent);
        projectileTransform.position = start;
        projectileTransform.LookAt(start + forceDir);
        transformsToMove.Add(projectileTransform);
        Mesh mesh;
        // A mesh is added only when the weapon names a mesh item and a mesh is found; otherwise
        // only the trail shows the projectile.
        if (data.MeshItemType != null && Rendering.TryGetMesh(data.MeshItemType, out mesh))
        {
            projectileObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer meshRenderer = projectileObject.AddComponent<MeshRenderer>();
            meshRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            meshRenderer.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
            meshRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbesAndSkybox;
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            meshRenderer.sharedMaterial = meshMaterial;
        }
        Rigidbody rigidbody = projectile._rigidbody = projectileObject.AddComponent<Rigidbody>();
        rigidbody.angularDrag = 0.05f;
        // Continuous dynamic detection keeps fast projectiles from passing through colliders
        // between physics steps.
        rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        // Zero drag means speed is not damped by air resistance.
        rigidbody.drag = 0f;
        rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
        rigidbody.mass = 0.1f;
        rigidbody.velocity = forceDir;
        // The collider box is sized and centred from the weapon's bounds.
        BoxCollider box = projectile._box = projectileObject.AddComponent<BoxCollider>();
        box.center = data.BoundsCenter;
        box.size = data.BoundsSize;
    }

    public struct WeaponData
    {
        public ItemTypes.ItemType WeaponItemType;
        public double LastShot;
        public double Cooldown;
        public float Force;
        public InventoryItem[] AmmoItems;
        public float SpawnDistance;
        public Vector3 SpawnOffset;
        public string ShootAudio;
        public ItemTypes.ItemType MeshItemType;
        public UnityEngine.Vector3 BoundsCenter;
        public UnityEngine.Vector3 BoundsSize;
        public float Damage;

        /// <summary>
        /// Reads the first three elements; extra elements are ignored, and a shorter or null array
        /// throws.
        /// </summary>
        private static Vector3 VFromA(float[] arr)
        {
            return new Vector3(arr[0], arr[1], arr[2]);
        }

        /// <summary>
        /// Converts the JSON node to WeaponDataJSON and copies its fields. LastShot starts at 0,
        /// the mesh item is looked up only when named, and AmmoItems stays null unless the ammo
        /// list is non-empty.
        /// </summary>
        public static Projectile.WeaponData Parse(ItemTypes.ItemType item, Newtonsoft.Json.Linq.JObject node)
        {
            var json = JSONHelper.ToObject<WeaponDataJSON>(node);
            var data = new Projectile.WeaponData
            {
                ShootAudio = json.shootaudio,
                Cooldown = json.cooldown,
                Force = json.force,
                LastShot = 0.0,
                SpawnDistance = json.spawndistance,
                SpawnOffset = VFromA(json.spawnoffset),
                WeaponItemType = item,
                MeshItemType = json.meshitemtype == null ? null : ItemTypes.GetType(json.meshitemtype),
                BoundsCenter = VFromA(json.boundscenter),
                BoundsSize = VFromA(json.boundssize),
                Damage = json.damage
            };
            if (json.ammo != null && json.ammo.Length != 0)
                data.AmmoItems = json.ammo.Select(d => d.Resolve()).ToArray();
            return data;
        }

        /// <summary>
        /// The lowercase fields mirror the keys of the weapon's JSON node.
        /// </summary>
        public struct WeaponDataJSON
        {
            public double cooldown;
            public float force;
            public InventoryItemUnresolved[] ammo;
            public float spawndistance;
            public float[] spawnoffset;
            public string shootaudio;
            public string meshitemtype;
            public float[] boundscenter;
            public float[] boundssize;
            public float damage;
        }
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnOriginShift, "welremex.client.projectilesshift")]
    private static void OnShift(Welremex.Vector3Int shift)
    {
        // The shift is applied negated, so a shift of (100, 0, 0) moves each live projectile by
        // (-100, 0, 0).
        Vector3 realVector = -shift.Vector;
        int index = 0;
        // Destroyed transforms compare equal to null and are removed in place. The index advances
        // only past live entries, so no entry is skipped.
        while (index < transformsToMove.Count)
        {
            if (transformsToMove[index] == null)
            {
                transformsToMove.RemoveAt(index);
            }
            else
            {
                transformsToMove[index++].position += realVector;
            }
        }
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.resetprojectiles")]
    private static void Clear()
    {
        // Runs when the main menu loads and resets only the parent reference.
        Projectile.projectileParent = null;
    }
}
