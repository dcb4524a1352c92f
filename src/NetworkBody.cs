/*
 * Keeps one drawn, lit body per remote player and moves it from network packets. UpdateBytes
 * parses each packet and either feeds an existing body through ReceiveUpdate or creates a new one;
 * both paths push the pose into the body's BodyInterpolator. Once per frame, AllInterpolate calls
 * UpdateInstance on every body. UpdateInstance places the transform (following a vehicle when
 * attached), drives the animator, draws the mesh, moves the light and reports whether the body is
 * kept. Bodies live in a shared static list that the collision queries scan, and names from a
 * static dictionary are attached on a later update.
 */
using ColonySurvival.Client;
using System;
using System.Collections.Generic;
using Client.NPCs;
using ModLoader;
using Welremex;
using UnityEngine;
using UnityEngine.Rendering;

[ModManager]
public class NetworkBody {
  private readonly GameObject usedBody;
  private readonly Transform usedBodyTransform;
  private readonly int usedPlayerIDShort;

  private AnimationManager.Animator animator;
  private Client.ControlledMeshes.ControlledMeshes.VehicleDescription vehicle;
  private bool hasName;

  private Vector3 lastPosition;

  private bool lastLightOn;
  private Color lastLightColor;
  private Lighting.LightInstance lightInstance;
  private bool lightRegistered;

  private MaterialPropertyBlock propBlock;

  private bool isVertex;
  private Mesh npcMesh;
  private Material npcMaterial;

  private const float LIGHT_INTENSITY = 10f;

  /// <summary>
  /// Stays 0 when the mesh has no bone named Head, or when the texture-animated fallback mesh is
  /// used.
  /// </summary>
  private float headBoneIndex;

  public GameObject Body {
    get {
      return usedBody;
    }
  }

  public int PlayerIDShort {
    get {
      return this.usedPlayerIDShort;
    }
  }

  private NetworkBody(NPCType npcType, Vector3 position, int id, Quaternion rotation, Quaternion headRotation, Client.ControlledMeshes.ControlledMeshes.VehicleDescription vehicle, Color32? col) {
    npcMaterial = NPCMaterial.GetMaterialPlayer(NPCMaterial.GetID(npcType));
    propBlock = new MaterialPropertyBlock();

    this.vehicle = vehicle;
    NPC.NPCBase.Statics.Check();
    usedBody = NPC.NPCBase.Statics.GetNewBody();
    var meshID = new AnimationManager.MeshID(-1);
    // Normal NPC types without an animation mesh get their two mask colors in the property block.
    // Monster types supply a mesh ID directly, and any other settings type leaves -1.
    if (npcType.GetRawSettings() is NPCTypeNormalSettings normalSettings) {
      if (!normalSettings.TryGetAnimationMeshID(out meshID)) {
	meshID = new AnimationManager.MeshID(-1);
	propBlock.SetVector(AnimationManager.PropMask0Color, ((Color)normalSettings.maskColor0).linear);
	propBlock.SetVector(AnimationManager.PropMask1Color, ((Color)normalSettings.maskColor1).linear);
      }
    } else if (npcType.GetRawSettings() is NPCTypeMonsterSettings monsterSettings) {
      meshID = monsterSettings.GetAnimationMeshID();
    }

    // A negative ID selects the static mesh of BririvanID with texture-based animation. Otherwise
    // the vertex-animated mesh is used and its head bone is located.
    if (meshID.Value < 0) {
      this.isVertex = false;
      this.npcMesh = AnimationManager.GetMeshData(AnimationManager.BririvanID).StaticMesh;
      meshID = AnimationManager.BririvanID;
    } else {
      this.isVertex = true;
      ref var meshdata = ref AnimationManager.GetMeshData(meshID);
      for (int boneIndex = 0; boneIndex < meshdata.Bones.Length; boneIndex++) {
	if (meshdata.Bones[boneIndex] == "Head") {
	  // Maps the bone to the centre of its slot in a 0–1 range where each bone takes two slots:
	  // bone 3 of 10 gives (6 + 0.5) / 20 = 0.325.
	  this.headBoneIndex = (boneIndex * 2 + 0.5f) / (meshdata.Bones.Length * 2);
	  break;
	}
      }

      this.npcMesh = meshdata.StaticMesh;
    }

    usedPlayerIDShort = id;
    usedBodyTransform = usedBody.transform;
    this.usedBodyTransform.SetLocalPositionAndRotation(FloatingOrigin.RealToFake(position), rotation);
    this.animator.IsZombie = false;
    this.animator.Setup(meshID);
    // Seeds the interpolator so the first UpdateInstance already has a goal.
    this.interpolator.AddUpdate(position, rotation, headRotation);

    this.lastLightOn = col != null;
    if (this.lastLightOn) {
      this.lastLightColor = col.Value;
    }
    var lightSettings = new PlayerBody.BlockTypeLightSettingMovable(this, Color.white, LIGHT_INTENSITY, new Lighting.InjectionPoint[] {
 		new Lighting.InjectionPoint() {
	InjectEvenIfOpaque = false,
	OffsetX = 0,
	OffsetY = 0,
	OffsetZ = 0,
	StartValue = 18.0f
      }
    });
    // The light is created here, but it is registered with the lighting manager only on the first
    // UpdateInstance that keeps the body.
    this.lightInstance = new Lighting.LightInstance(new Welremex.Vector3Int(0, 0, 0), lightSettings, true);
    this.lightInstance.prop_LightColor = lastLightColor.gamma * LIGHT_INTENSITY;
    lastPosition = usedBodyTransform.position;
  }

  /// <summary>
  /// Returns the first body in list order whose 0.35 × 1.85 × 0.35 box, centred on its real
  /// position, is hit within maxDistance. That body is not necessarily the nearest one.
  /// </summary>
  public static bool TryCollision(Ray ray, float maxDistance, out NetworkBody hit) {
    for (int bodyIndex = 0; bodyIndex < NetworkBody.BodyCollection.Count; bodyIndex++) {
      NetworkBody body = NetworkBody.BodyCollection[bodyIndex];
      Vector3 goalPosition = FloatingOrigin.FakeToReal(
		body.usedBodyTransform.position);
      if (new Bounds(
				goalPosition,
				new Vector3(0.35f, 1.85f, 0.35f)).IntersectRay(ray, out float distance)
			) {
	if (distance <= maxDistance) {
	  hit = body;
	  return true;
	}
      }
    }

    hit = null;
    return false;
  }

  public static bool OverlapsWithAny(Bounds bounds, out NetworkBody hit) {
    for (int bodyIndex = 0; bodyIndex < NetworkBody.BodyCollection.Count; bodyIndex++) {
      NetworkBody body = NetworkBody.BodyCollection[bodyIndex];
      if (body.StandsInInstance(bounds)) {
	hit = body;
	return true;
      }
    }

    hit = null;
    return false;
  }

  public Vector3 GetFakePositionCached() {
    return this.lastPosition;
  }

  public static List<NetworkBody> ActiveBodies {
    get {
      return NetworkBody.BodyCollection;
    }
  }

  public static Dictionary<int, string> ActiveNames {
    get {
      return NetworkBody.Names;
    }
  }

  public static void ProcessNames(ByteReader b) {
    while (!b.AtEnd) {
      AddName(b.ReadVariableInt(), b.ReadString());
    }
  }

  public static void AddName(int id, string name) {
    NetworkBody.Names[id] = name;
  }

  public static void Clear() {
    // Destroys every body and disposes its light settings before emptying the list; the names
    // dictionary is kept.
    foreach (var body in NetworkBody.BodyCollection) {
      body.OnDestroy();
    }

    NetworkBody.BodyCollection.Clear();
  }

  [ModCallback(EModCallbackType.OnUpdate, "update_networkbody", 100f)]
  private static void AllInterpolate() {
    if (NetworkBody.BodyCollection.Count == 0) {
      return;
    }
    // UpdateInstance dereferences the lighting manager, so with none available every body is
    // destroyed instead.
    if (GameManager.WorldContext.World?.LightingManager == null) {
      for (int i = 0; i < NetworkBody.BodyCollection.Count; i++) {
	NetworkBody.BodyCollection[i].OnDestroy();
      }
      NetworkBody.BodyCollection.Clear();
      return;
    }

    // Iterates backwards so RemoveAt does not shift bodies that are still to be visited.
    for (int bodyIndex = BodyCollection.Count - 1; bodyIndex >= 0; bodyIndex--) {
      NetworkBody body = BodyCollection[bodyIndex];
      if (!body.UpdateInstance()) {
	body.OnDestroy();
	NetworkBody.BodyCollection.RemoveAt(bodyIndex);
      }
    }
  }

  private bool StandsInInstance(Bounds bounds) {
    Vector3 goalPosition = FloatingOrigin.FakeToReal(usedBodyTransform.position);
    Bounds bounds2 = new Bounds(goalPosition, new Vector3(0.35f, 1.85f, 0.35f));
    return bounds.Intersects(bounds2);
  }

  private Bounds GetWorldBounds() {
    Vector3 goalPosition = FloatingOrigin.FakeToReal(usedBodyTransform.position);
    Bounds bounds = new Bounds(goalPosition, new Vector3(0.35f, 1.85f, 0.35f));
    return bounds;
  }

  private void OnDestroy() {
    UnityEngine.Object.Destroy(usedBody);
    lightInstance.LightSettings.Dispose();
  }

  private bool UpdateInstance() {
    if (usedBody == null) {
      return false;
    }

    float secondsSinceUpdate;
    var vehicleAttachResult = this.vehicle.TryResolve();
    // On a vehicle, only the yaw of the interpolated rotation is kept: its forward vector is
    // projected onto the plane normal to the vehicle's up. The body is placed at the vehicle's
    // fake position for a 0.78 downward offset.
    if (vehicleAttachResult == Client.ControlledMeshes.ControlledMeshes.EPlayerAttachResult.Attached) {
      secondsSinceUpdate = this.interpolator.GetVehicleLerp(Welremex.Time.SecondsSinceStartDoubleThisFrame, out Quaternion rotation);
      Vector3 up = this.vehicle.GetRotation() * Vector3.up;
      Vector3 forward = rotation * Vector3.forward;
      forward = Vector3.ProjectOnPlane(forward, up);
      this.usedBodyTransform.SetLocalPositionAndRotation(this.vehicle.GetFakePosition(new Vector3(0f, -0.78f, 0f)), Quaternion.LookRotation(forward, up));
    } else {
      secondsSinceUpdate = this.interpolator.ApplyInterpolation(Welremex.Time.SecondsSinceStartDoubleThisFrame, usedBodyTransform);
    }

    animator.Update(UnityEngine.Time.unscaledDeltaTime);
    var anim = animator.GetAnimationIndex();
    if (this.isVertex) {
      this.propBlock.SetFloat(AnimationManager.PropPipAnimUVertex, anim);
      this.propBlock.SetFloat("pip_Player_HeadBoneIndex", this.headBoneIndex);
      var headRot = this.interpolator.GetHeadRotation(Welremex.Time.SecondsSinceStartDoubleThisFrame);
      var bodyrot = this.usedBodyTransform.localRotation;
      // Head rotation is made relative to the body and only its pitch is kept: x = 350° gives 10
      // and x = 20° gives -20. That angle is then applied around y after a fixed -90/90 base
      // rotation sent to the shader.
      headRot = Quaternion.Inverse(bodyrot) * headRot;
      Vector3 angles = headRot.eulerAngles;
      float angle = angles.x > 180 ? 360 - angles.x : -angles.x;
      headRot = Quaternion.Euler(-90, 90, 0) * Quaternion.Euler(0, angle, 0);
      this.propBlock.SetVector("pip_Player_HeadQuaternion", new Vector4(headRot.x, headRot.y, headRot.z, headRot.w));
    } else {
      this.propBlock.SetFloat(AnimationManager.PropPipAnimUTexture, anim);
    }

    UnityEngine.Graphics.DrawMesh(
		npcMesh,
		usedBodyTransform.localPosition,
		usedBodyTransform.localRotation,
		npcMaterial,
		0,
		null,
		0,
		propBlock,
		ShadowCastingMode.On,
		true,
		null,
		false);

    // The value is the unclamped fraction of the 0.2 s update time, so 25 means 5 s without an
    // update. The body is then destroyed, its light is removed if it was registered, and the
    // caller drops it from the list.
    if (secondsSinceUpdate > 25f) {
      UnityEngine.Object.Destroy(this.usedBody);
      if (this.lightRegistered) {
	GameManager.WorldContext.World.LightingManager.RemoveMovable(this.lightInstance);
      }
      return false;
    }
    if (!this.lightRegistered) {
      GameManager.WorldContext.World.LightingManager.RegisterMovable(this.lightInstance);
      this.lightRegistered = true;
    }
    // The light follows the body only while it is on, at the body's real position truncated to an
    // integer block.
    if (this.lastLightOn) {
      this.lightInstance.QueueMoveLight(
GameManager.WorldContext.World.LightingManager.ProcessThread,
new Welremex.Vector3Int(FloatingOrigin.FakeToReal(this.usedBodyTransform.position))
	);
    }
    // Cached in fake (floating-origin) coordinates for GetFakePositionCached.
    lastPosition = usedBodyTransform.position;

    return true;
  }

  private void ReceiveUpdate(Vector3 position, Quaternion rotation, Quaternion headRotation,
    Client.ControlledMeshes.ControlledMeshes.VehicleDescription vehicle, Color32? lightCol) {
    this.lastLightOn = lightCol != null;
    if (this.lastLightOn) {
      this.lastLightColor = lightCol.Value;
    }
    this.lightInstance.SetEnabled(this.lastLightOn);
    this.lightInstance.prop_LightColor = lastLightColor * LIGHT_INTENSITY;
    this.vehicle = vehicle;
    var vehicleAttachResult = this.vehicle.TryResolve();
    var isAttached = vehicleAttachResult == Client.ControlledMeshes.ControlledMeshes.EPlayerAttachResult.Attached;
    // While attached, the goal position comes from the vehicle rather than from the packet.
    if (isAttached) {
      this.interpolator.AddUpdate(this.vehicle.GetRealPosition(), rotation, headRotation);
    } else {
      this.interpolator.AddUpdate(position, rotation, headRotation);
    }
    // A name may arrive after the body is created, so each update checks until one is attached,
    // and attaches it only once.
    if (!this.hasName && NetworkBody.Names.ContainsKey(usedPlayerIDShort)) {
      this.hasName = true;
      NetworkBodyName.AttachTo(this.usedBody, NetworkBody.Names[this.usedPlayerIDShort]);
    }
    // Walks only when the next blend moves more than 0.01 and the body is not riding a vehicle.
    if (this.interpolator.LastDifferenceMagnitude > 0.01f && !isAttached) {
      this.animator.DesiredState = AnimationManager.Animator.AnimationState.Walking;
      return;
    }
    this.animator.DesiredState = AnimationManager.Animator.AnimationState.Idle;
  }

  public static void UpdateBytes(ByteReader data) {
    // Packet order: variable-int ID, 16-bit NPC type, position, three variable-uint Euler angles,
    // an optional vehicle, then an optional RGB light color.
    int playerIDShort = data.ReadVariableInt();
    NPCType type = new NPCType(data.ReadU16());
    Vector3 position = data.ReadVector3Single();
    position.y += 0.2f;
    Vector3 eulerAngles = new Vector3((float)data.ReadVariableUInt(), (float)data.ReadVariableUInt(), (float)data.ReadVariableUInt());
    Quaternion headRotation = Quaternion.Euler(eulerAngles);
    // The head gets the full rotation while the body keeps only the yaw.
    Quaternion rotation = Quaternion.Euler(0f, eulerAngles.y, 0f);
    Client.ControlledMeshes.ControlledMeshes.VehicleDescription vehicle = default(Client.ControlledMeshes.ControlledMeshes.VehicleDescription);
    if (data.ReadBool()) {
      vehicle = Client.ControlledMeshes.ControlledMeshes.VehicleDescription.Parse(data);
    }
    var lightOn = data.ReadBool();
    Color32? col = null;
    if (lightOn) {
      col = new Color32(data.ReadU8(), data.ReadU8(), data.ReadU8(), 255);
    }

    // Linear search by ID; the first packet for an unknown ID creates the body with that packet's
    // pose.
    for (int bodyIndex = 0; bodyIndex < NetworkBody.BodyCollection.Count; bodyIndex++) {
      NetworkBody body = NetworkBody.BodyCollection[bodyIndex];
      if (body.usedPlayerIDShort.Equals(playerIDShort)) {
	body.ReceiveUpdate(position, rotation, headRotation, vehicle, col);
	return;
      }
    }

    var nbody = new NetworkBody(type, position, playerIDShort, rotation, headRotation, vehicle, col);
    NetworkBody.BodyCollection.Add(nbody);
  }

  /// <summary>
  /// Update interval of 0.2 s: each blend finishes 0.2 s after its packet, and the staleness check
  /// counts in units of this interval.
  /// </summary>
  private BodyInterpolator interpolator = new BodyInterpolator(0.2f);

  private static List<NetworkBody> BodyCollection = new List<NetworkBody>();

  private static Dictionary<int, string> Names = new Dictionary<int, string>();
}
