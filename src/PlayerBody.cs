/*
 * Drives the local player's body as a Unity component: a static singleton set in Start backs
 * static accessors for position, health, look direction and raycasts, and returns defaults when no
 * body exists. Move takes the camera transform and a BodyInputs snapshot. It updates the carried
 * light, then either follows an attached mesh, moves freely while flying or clipping, or runs
 * walking physics with water, jumping, gravity and collisions. Separately, the update callback
 * runs UpdateInstance, which throttles position messages to the server and samples water at head
 * and feet; Move then reads those water flags. Fall damage and death are reported to the server as
 * messages.
 */
using Client.ControlledMeshes;
using Lighting;
using ModLoader;
using ModLoader.Helpers;
using ModLoader.IO;
using Welremex;
using Welremex.Collections.Native;
using Welremex.Threading;
using Shared;
using Shared.Networking;
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;
using BoundsInt = Welremex.BoundsInt;
using Math = Welremex.Math;
using Time = Welremex.Time;
using Vector3Int = Welremex.Vector3Int;

[ModManager]
public class PlayerBody : MonoBehaviour
{
	/// <summary>
	/// Registered through the ModCallback attribute with -300 as its ordering value; it forwards
	/// each update to the singleton only when one exists.
	/// </summary>
	private class Callbacks : ModLoaderInterfaces.IOnUpdate, ModLoaderInterfaces.IModCallbackConsumer
	{
		[ModCallback("playerbody.updatestatic", -300f)]
		public void OnUpdate()
		{
			if (instance != null)
			{
				instance.UpdateInstance();
			}
		}
	}

	/// <summary>
	/// Light settings for a light that moves instead of sitting on a block. It owns a native list
	/// of injection points, so Dispose must be called, which OnDestroy does through the light
	/// instance. Spawn is not supported.
	/// </summary>
	public class BlockTypeLightSettingMovable : Lighting.IBlockTypeLightSettings
	{
		private UnsafeNativeList<Lighting.InjectionPoint, Welremex.Collections.Native.UnsafePersistentAllocator> injectionPoints;

		private NetworkBody body;

		public int Radius => 16;

		public float Volume => 0f;

		public Color Color { get; }

		public UnsafeNativeList<Lighting.InjectionPoint, Welremex.Collections.Native.UnsafePersistentAllocator> InjectionPoints => injectionPoints;

		public BlockTypeLightSettingMovable(NetworkBody body, Color color, float intensity, Lighting.InjectionPoint[] injections)
		{
			this.body = body;
			// Stored in linear space and pre-multiplied by intensity, so white with intensity 10
			// becomes (10, 10, 10).
			Color = (color.linear * intensity);
			injectionPoints = new UnsafeNativeList<Lighting.InjectionPoint, Welremex.Collections.Native.UnsafePersistentAllocator>(injections.Length);
			for (int i = 0; i < injections.Length; i++)
			{
				injectionPoints.Add(injections[i]);
			}
		}

		public void Dispose()
		{
			injectionPoints.Dispose();
		}

		public Lighting.LightInstance Spawn(Vector3Int position)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Returns the vector from the given voxel to the light source. With no body it uses the
		/// cached camera position, which comes from lastPosition as written by Move rather than
		/// from the live transform. With a body it uses the body's position raised by 1.3.
		/// </summary>
		public Vector3 GetOffset(Vector3Int voxel)
		{
			Vector3 b;
			if (body == null)
			{
				b = PositionRealCameraCached;
			}
			else
			{
				b = FloatingOrigin.FakeToReal(body.GetFakePositionCached());
				b.y += 1.3f;
			}
			return b - voxel.Vector;
		}
	}

	/// <summary>
	/// A per-frame input snapshot passed into Move by value; Move overwrites Forward with the
	/// camera's forward before storing it as lastInputs.
	/// </summary>
	public struct BodyInputs
	{
		public bool IsFlying;

		public bool HasTorchLit;

		public bool ToJump;

		public bool IsJumpHeld;

		public Vector2 MoveDirection;

		public bool ToMoveUp;

		public bool ToMoveDown;

		public Vector3 Forward;

		/// <summary>
		/// True only when walking, not flying, and the move direction is non-zero.
		/// </summary>
		public bool ToMoveAny
		{
			get
			{
				if (!IsFlying)
				{
					return MoveDirection != default(Vector2);
				}
				return false;
			}
		}

		/// <summary>
		/// Resets only the per-frame intents; IsFlying, HasTorchLit and Forward keep their values.
		/// </summary>
		public void Clear()
		{
			ToJump = false;
			MoveDirection = default(Vector2);
			IsJumpHeld = false;
			ToMoveUp = false;
			ToMoveDown = false;
		}
	}

	/// <summary>
	/// Assigned in Start. The static getters fall back to defaults when it is null, but SetHealth,
	/// AddForce and SetPosition need a body to exist.
	/// </summary>
	private static PlayerBody instance;

	private const float LIGHT_INTENSITY = 10f;

	private static Color torchColor = new Color(0.7647059f, 0.5294118f, 0.18039216f, 1f).linear;

	/// <summary>
	/// Shared result buffer for the non-allocating capsule cast in the crouch-edge logic; each used
	/// entry is reset after reading.
	/// </summary>
	private static RaycastHit[] ColliderHits = new RaycastHit[32];

	public Transform CameraObject;

	public OpenCharacterController CharController;

	public CapsuleCollider CharCollider;

	/// <summary>
	/// Units per second, integrated only in the walking branch of Move; it is zeroed while flying,
	/// clipping, attached or not loaded.
	/// </summary>
	private Vector3 velocity;

	/// <summary>
	/// Fake-space position at the end of the last Move; it feeds PositionRealCameraCached.
	/// </summary>
	private Vector3 lastPosition;

	private BodyInputs lastInputs;

	private double lastJump;

	/// <summary>
	/// Set whenever the feet water state flips; for 0.3 seconds afterwards, swimming upward is
	/// weaker.
	/// </summary>
	private double lastFeetWaterEnter;

	/// <summary>
	/// Starts at construction time, so the throttled send in UpdateInstance first fires more than
	/// 0.16 seconds later, unless SetPosition sends earlier.
	/// </summary>
	private double lastSendUpdate = Time.SecondsSinceStartDoubleThisFrame;

	/// <summary>
	/// Both water flags are written by CheckWaterSplashing and read by Move to scale movement,
	/// gravity and jumping.
	/// </summary>
	private bool hasFeetUnderWater;

	private bool hasHeadUnderWater;

	/// <summary>
	/// Milliseconds; fall damage is applied at most once per 250 ms.
	/// </summary>
	private long lastFallDamage;

	private float health;

	private float healthMax;

	/// <summary>
	/// The light state chosen in Move, also sent to the server by SendUpdate.
	/// </summary>
	private bool lastLightOn;

	private Color lastLightColor;

	private LightInstance lightInstance;

	/// <summary>
	/// The light is registered with the lighting manager once, on the first Move call, not in
	/// Start.
	/// </summary>
	private bool lightRegistered;

	/// <summary>
	/// Real position of the last footstep sound; walking plays the next one only after moving
	/// farther than FootStepCooldown.
	/// </summary>
	private Vector3 lastFootStepWalking;

	public static PlayerBody Instance => instance;

	/// <summary>
	/// Fake positions are in the shifted frame used by transforms; FloatingOrigin.FakeToReal
	/// converts them to world coordinates.
	/// </summary>
	public static Vector3 PositionFakeCamera
	{
		get
		{
			if (!(instance == null))
			{
				return instance.transform.position + PlayerController.CameraOffset;
			}
			return Vector3.zero;
		}
	}

	public static Vector3 PositionRealCamera => FloatingOrigin.FakeToReal(PositionFakeCamera);

	public static Vector3 PositionRealCameraCached => FloatingOrigin.FakeToReal(instance.lastPosition + PlayerController.CameraOffset);

	public static Vector3 PositionFake
	{
		get
		{
			if (!(instance == null))
			{
				return instance.transform.position;
			}
			return Vector3.zero;
		}
	}

	public static Vector3 PositionReal => FloatingOrigin.FakeToReal(PositionFake);

	public static Vector3 Forward
	{
		get
		{
			if (!(instance == null))
			{
				return instance.lastInputs.Forward;
			}
			return Vector3.zero;
		}
	}

	public static bool Exists => instance != null;

	/// <summary>
	/// Checks the chunks of the voxels one below and one above the player. When both fall in the
	/// same chunk, one check suffices; near a chunk border both chunks must be ready.
	/// </summary>
	public static bool IsLoaded
	{
		get
		{
			Vector3Int voxel = new Vector3Int(PositionReal);
			Vector3Int chunkBelow = voxel.Add(0, -1, 0).ToChunk();
			Vector3Int chunkAbove = voxel.Add(0, 1, 0).ToChunk();
			if (Exists && GameManager.WorldContext.World != null && GameManager.WorldContext.World.IsChunkLoadedAndReady(chunkBelow) && (chunkBelow == chunkAbove || GameManager.WorldContext.World.IsChunkLoadedAndReady(chunkAbove)))
			{
				return true;
			}
			return false;
		}
	}

	public static float Health
	{
		get
		{
			if (!(instance == null))
			{
				return instance.health;
			}
			return 100f;
		}
	}

	public static float HealthMax
	{
		get
		{
			if (!(instance == null))
			{
				return instance.healthMax;
			}
			return 100f;
		}
	}

	public static void SetHealth(float health, float healthMax)
	{
		instance.SetHealthInstance(health, healthMax);
	}

	public static void AddForce(Vector3 v)
	{
		instance.velocity += v;
	}

	/// <summary>
	/// Raises y by 1.23 before placing the body, and SendUpdate reports y minus 1. So a received y
	/// of 10 puts the body at real 11.23, which is reported back as 10.23. Velocity is cleared and
	/// an update is sent at once.
	/// </summary>
	public static void SetPosition(Vector3 realPosition, Vector3? eulerRotation)
	{
		Log.Write($"Received player position: {realPosition}, rot {eulerRotation}");
		realPosition.y += 1.23f;
		instance.velocity = Vector3.zero;
		instance.transform.position = FloatingOrigin.RealToFake(realPosition);
		if (eulerRotation.HasValue)
		{
			SmoothMouseLook.SetRotation(Quaternion.Euler(eulerRotation.Value));
		}
		instance.SendUpdate();
		// The callback receives the raised position, since realPosition was changed above.
		ModLoader.Callbacks.OnPlayerPositionReceived.Invoke(realPosition);
	}

	public static void TakeDamage(float dmg)
	{
		if (instance != null)
		{
			instance.InstanceTakeDamage(dmg);
		}
	}

	/// <summary>
	/// Subtracts the origin shift from the transform so the real position stays the same.
	/// </summary>
	[ModCallback(EModCallbackType.OnOriginShift, "welremex.client.playeroriginshift")]
	private static void OnShift(Vector3Int shift)
	{
		if (instance != null)
		{
			instance.transform.position -= shift.Vector;
		}
	}

	/// <summary>
	/// Casts from the real camera position along the forward vector stored by the last Move.
	/// </summary>
	public static bool TryRaycast(VoxelPhysics.RayCastType rayType, float range, out VoxelPhysics.RayHit hit)
	{
		return VoxelPhysics.RayCast(PositionRealCamera, Forward, range, rayType, out hit);
	}

	public static bool TryRaycast(VoxelPhysics.RayCastType rayType, out VoxelPhysics.RayHit hit)
	{
		return TryRaycast(rayType, ServerProvidedSettings.Instance.BuildDistance, out hit);
	}

	public static bool StandsIn(Vector3Int voxel)
	{
		if (instance != null)
		{
			return instance.StandsInInstance(voxel);
		}
		return false;
	}

	public static bool StandsIn(Bounds bounds)
	{
		if (instance != null)
		{
			return instance.StandsInInstance(bounds);
		}
		return false;
	}

	public bool StandsInInstance(Vector3Int voxel)
	{
		return StandsInInstance(new Bounds(voxel.Vector, Vector3.one));
	}

	/// <summary>
	/// Builds the player box from 1.7 below to 0.1 above the real position, 0.5 wide. For position
	/// (0, 10, 0) that is min (-0.25, 8.3, -0.25), size (0.5, 1.8, 0.5) and center (0, 9.2, 0). The
	/// voxel overload tests a unit box centered on the voxel coordinate.
	/// </summary>
	public bool StandsInInstance(Bounds bounds)
	{
		Vector3 position = PositionReal;
		Vector3 min = position + new Vector3(-0.25f, -1.7f, -0.25f);
		Vector3 size = position + new Vector3(0.25f, 0.1f, 0.25f) - min;
		Bounds playerBounds = new Bounds(min + size * 0.5f, size);
		return playerBounds.Intersects(bounds);
	}

	/// <summary>
	/// The capsule end points are sphere centers, so each lies height/2 - radius from the center;
	/// the mask 2048 selects layer 11 only.
	/// </summary>
	public bool ClipsIntoWorld()
	{
		Vector3 center = CharCollider.transform.TransformPoint(CharCollider.center);
		float height = CharCollider.height;
		float radius = CharCollider.radius;
		Vector3 halfAxis = Vector3.up * (height * 0.5f - radius);
		Vector3 top = center + halfAxis;
		Vector3 bottom = center - halfAxis;
		return Physics.CheckCapsule(top, bottom, radius, 2048);
	}

	/// <summary>
	/// Pushes values to the HUD; at zero or below it sends PlayerDied and shows the death popup.
	/// </summary>
	public void SetHealthInstance(float health, float healthMax)
	{
		this.health = health;
		this.healthMax = healthMax;
		ColonySurvival.Client.UI.Ingame.HealthBar.Health = health;
		ColonySurvival.Client.UI.Ingame.HealthBar.HealthMax = healthMax;
		if (health <= 0f)
		{
			using (ByteBuilder byteBuilder = ByteBuilder.Get())
			{
				byteBuilder.Write(ServerMessageType.PlayerDied);
				ClientWrapper.Send(byteBuilder);
			}
			LoadToPopup();
		}
	}

	/// <summary>
	/// Closes the settings scene first, then the escape menu, before opening the "Death" popup. The
	/// delegate passed with the settings unload re-runs this method to handle the escape menu. When
	/// TryUnloadSceneHelper returns false, a retry is scheduled with a 0.1 delay.
	/// </summary>
	private void LoadToPopup()
	{
		if (GameSceneManager.IsLoaded(GameSceneManager.EScene.MainMenuSettings))
		{
			if (!GameSceneManager.TryUnloadSceneHelper(GameSceneManager.EScene.MainMenuSettings, delegate
			{
				ThreadManager.InvokeOnMainThread(LoadToPopup, 0.1);
			}, true))
			{
				ThreadManager.InvokeOnMainThread(LoadToPopup, 0.1);
			}
		}
		else if (GameSceneManager.IsLoaded(GameSceneManager.EScene.EscapeMenu))
		{
			if (!GameSceneManager.TryUnloadSceneHelper(GameSceneManager.EScene.EscapeMenu, delegate
			{
				ColonySurvival.Client.Scenes.Ingame.FirstPerson.ManagementObject.ActivatePopup("Death");
			}, true))
			{
				ThreadManager.InvokeOnMainThread(LoadToPopup, 0.1);
			}
		}
		else
		{
			ColonySurvival.Client.Scenes.Ingame.FirstPerson.ManagementObject.ActivatePopup("Death");
		}
	}

	/// <summary>
	/// Order of steps: update the light, store the inputs, hold the body in place if chunks are not
	/// ready, and otherwise move it. Only the loaded path records lastPosition and raises
	/// OnPlayerMoved with real old and new positions.
	/// </summary>
	public void Move(Transform cameraTransform, BodyInputs inputs)
	{
		Vector3 previousPosition = lastPosition;
		inputs.Forward = cameraTransform.forward;
		if (!lightRegistered)
		{
			GameManager.WorldContext.World.LightingManager.RegisterMovable(lightInstance);
			lightRegistered = true;
		}
		// The light is on if the torch flag is set, a torch is selected, or a "lantern" item is
		// selected; a lantern also supplies the color.
		lastLightOn = inputs.HasTorchLit;
		lastLightColor = torchColor;
		ushort selectedType = Inventory.GetSelectedType();
		if (selectedType == BlockTypes.BuiltinBlocks.Indices.torch)
		{
			lastLightOn = true;
		}
		else
		{
			ItemTypes.ItemType itemType = ItemTypes.GetType(selectedType);
			if (itemType != null && itemType.HasCategory("lantern"))
			{
				lastLightColor = itemType.Color;
				lastLightOn = true;
			}
		}
		lightInstance.SetEnabled(lastLightOn);
		if (lastLightOn)
		{
			// Scaled by 10, the same value as LIGHT_INTENSITY, and moved to the voxel of the real
			// camera on the lighting process thread.
			lightInstance.prop_LightColor = (lastLightColor * 10f);
			lightInstance.QueueMoveLight(GameManager.WorldContext.World.LightingManager.ProcessThread, new Vector3Int(PositionRealCamera));
		}
		lastInputs = inputs;
		// While chunks are not ready, the body is kept at real y of at least 1 and velocity is
		// zeroed.
		if (!IsLoaded)
		{
			Vector3 positionReal = PositionReal;
			if (positionReal.y < 1f)
			{
				base.transform.position = FloatingOrigin.RealToFake(new Vector3(positionReal.x, 1f, positionReal.z));
			}
			velocity = Vector3.zero;
		}
		else
		{
			SmoothMouseLook.MoveForward(inputs.MoveDirection.y);
			ControlledMeshes.VehicleDescription description;
			switch (ControlledMeshes.TryGetPlayerAttachedMesh(out description))
			{
			case ControlledMeshes.EPlayerAttachResult.AttachedUnloaded:
				velocity = Vector3.zero;
				// Returns early, so lastPosition is not updated and OnPlayerMoved is not raised.
				return;
			case ControlledMeshes.EPlayerAttachResult.Attached:
				velocity = Vector3.zero;
				// Follows the attached mesh exactly and keeps lastPosition in step.
				base.transform.position = (lastPosition = description.GetFakePosition());
				if (description.ForceCrouch)
				{
					InputBehaviour.ForceCrouchFrame();
				}
				break;
			default:
			{
				// Flying or clipping moves the transform directly along the camera axes, bypassing
				// collisions. Clipping while not flying uses a fixed factor of 0.2.
				bool clipsIntoWorld = ClipsIntoWorld();
				// Clamped so a 0.5 s hitch is treated as 0.2 s, limiting the size of one step.
				float deltaTime = Mathf.Clamp(UnityEngine.Time.unscaledDeltaTime, 0f, 0.2f);
				Vector3 direction;
				if (inputs.IsFlying | clipsIntoWorld)
				{
					Vector3 forward = cameraTransform.forward;
					Vector3 right = cameraTransform.right;
					direction = forward * inputs.MoveDirection.y + right * inputs.MoveDirection.x;
					velocity = Vector3.zero;
					if (inputs.ToMoveUp)
					{
						direction += Vector3.up;
					}
					if (inputs.ToMoveDown)
					{
						direction -= Vector3.up;
					}
					float speedFactor = 1f;
					if (inputs.IsFlying)
					{
						if (InputBehaviour.IsSprintHeld)
						{
							speedFactor *= ServerProvidedSettings.Instance.FlySpeedBoost;
						}
						if (InputBehaviour.IsCrouchHeld)
						{
							speedFactor *= ServerProvidedSettings.Instance.FlySpeedSlower;
						}
					}
					else
					{
						speedFactor = 0.2f;
					}
					base.transform.position += direction * ServerProvidedSettings.Instance.FlySpeedBase * deltaTime * speedFactor;
				}
				else
				{
					// Forward and right are flattened and normalized, so looking up or down does
					// not change walking speed, and direction.y stays 0.
					Vector3 right;
					Vector3 forward = cameraTransform.forward;
					forward.y = 0f;
					forward = forward.normalized;
					right = cameraTransform.right;
					right.y = 0f;
					right = right.normalized;
					direction = forward * inputs.MoveDirection.y + right * inputs.MoveDirection.x;
					bool isGrounded = CharController.isGrounded;
					bool isCrouchHeld = InputBehaviour.IsCrouchHeld;
					bool isSprinting = !InputBehaviour.IsInMenu && InputBehaviour.IsSprintHeld;
					// Crouch overrides sprint, and sprint is ignored in menus. Water then scales
					// power by 0.5 with the head under and by 0.7 with only the feet under.
					float movePower;
					if (isCrouchHeld)
					{
						movePower = ServerProvidedSettings.Instance.MovePowerCrouch;
					}
					else if (isSprinting)
					{
						movePower = ServerProvidedSettings.Instance.MovePowerSprint;
					}
					else
					{
						movePower = ServerProvidedSettings.Instance.MovePower;
					}
					if (hasHeadUnderWater)
					{
						movePower *= 0.5f;
					}
					else if (hasFeetUnderWater)
					{
						movePower *= 0.7f;
					}
					direction *= movePower;
					// Uses a frame-rate independent blend of 1 - base^(rate*dt). Grounded and dry
					// at dt 0.1 gives 1 - 0.25^0.7 ≈ 0.62; airborne and dry gives 1 - 0.5^0.3 ≈
					// 0.19.
					float lerpFactor;
					if (isGrounded)
					{
						if (hasHeadUnderWater)
						{
							lerpFactor = 1f - Mathf.Pow(0.25f, 3.5f * deltaTime);
						}
						else if (hasFeetUnderWater)
						{
							lerpFactor = 1f - Mathf.Pow(0.25f, 5f * deltaTime);
						}
						else
						{
							lerpFactor = 1f - Mathf.Pow(0.25f, 7f * deltaTime);
						}
					}
					else if (hasHeadUnderWater)
					{
						lerpFactor = 1f - Mathf.Pow(0.5f, 7f * deltaTime);
					}
					else if (hasFeetUnderWater)
					{
						lerpFactor = 1f - Mathf.Pow(0.5f, 5f * deltaTime);
					}
					else
					{
						lerpFactor = 1f - Mathf.Pow(0.5f, 3f * deltaTime);
					}
					if (isGrounded)
					{
						velocity.x = Mathf.Lerp(velocity.x, direction.x, lerpFactor);
						// direction.y is 0 here, so standing on ground resets vertical velocity
						// every frame.
						velocity.y = direction.y;
						velocity.z = Mathf.Lerp(velocity.z, direction.z, lerpFactor);
						if (hasHeadUnderWater)
						{
							// lastJump is refreshed on every held frame, so the half-power burst
							// needs a gap longer than JumpCooldown; the per-frame push applies
							// while jump is held.
							if (inputs.IsJumpHeld && !isCrouchHeld)
							{
								if (Time.SecondsSinceStartDouble - lastJump > (double)ServerProvidedSettings.Instance.JumpCooldown)
								{
									velocity.y += ServerProvidedSettings.Instance.JumpPower * 0.5f;
								}
								lastJump = Time.SecondsSinceStartDouble;
								velocity.y += ServerProvidedSettings.Instance.JumpPower * deltaTime;
							}
							else
							{
								CheckFootStepWalking();
							}
						}
						else if (inputs.IsJumpHeld && !isCrouchHeld && Math.Abs(velocity.y) < 0.01f && Time.SecondsSinceStartDouble - lastJump > (double)ServerProvidedSettings.Instance.JumpCooldown)
						{
							// A normal jump needs near-zero vertical velocity and an expired
							// cooldown; with feet in water it is half power and plays no footstep.
							lastJump = Time.SecondsSinceStartDouble;
							if (hasFeetUnderWater)
							{
								velocity.y += ServerProvidedSettings.Instance.JumpPower * 0.5f;
							}
							else
							{
								velocity.y += ServerProvidedSettings.Instance.JumpPower;
								PlayFootStep(PositionReal);
							}
						}
						else
						{
							CheckFootStepWalking();
						}
					}
					else
					{
						velocity.x = Mathf.Lerp(velocity.x, direction.x, lerpFactor);
						velocity.z = Mathf.Lerp(velocity.z, direction.z, lerpFactor);
						// Gravity is scaled by 0.1 with the head under and by 0.5 with only the
						// feet under.
						float gravity = ServerProvidedSettings.Instance.Gravity * deltaTime;
						if (hasHeadUnderWater)
						{
							gravity *= 0.1f;
						}
						else if (hasFeetUnderWater)
						{
							gravity *= 0.5f;
						}
						velocity.y -= gravity;
						// sqrt(v²·k) equals |v|·sqrt(k), so sinking speed shrinks each frame. At v
						// -10, dt 0.1 and rate 3: 0.25^0.3 ≈ 0.66, sqrt ≈ 0.81, giving -8.1.
						if (velocity.y < 0f && hasFeetUnderWater)
						{
							float dampingRate = 3f;
							if (hasHeadUnderWater)
							{
								dampingRate = 7f;
							}
							velocity.y = 0f - Mathf.Sqrt(velocity.y * velocity.y * Mathf.Pow(0.25f, dampingRate * deltaTime));
						}
						// Adds gravity times a swim factor: 0.5 within 0.3 s of a feet water
						// change, otherwise 2.8 while sinking and 1.4 while rising. Sinking with
						// factor 2.8 nets +1.8 times gravity for the frame.
						if ((hasHeadUnderWater || hasFeetUnderWater) && inputs.IsJumpHeld && !isCrouchHeld)
						{
							lastJump = Time.SecondsSinceStartDouble;
							float swimFactor;
							if (Time.SecondsSinceStartDoubleThisFrame - lastFeetWaterEnter > 0.3)
							{
								if (velocity.y < 0f)
								{
									swimFactor = 2.8f;
								}
								else
								{
									swimFactor = 1.4f;
								}
							}
							else
							{
								swimFactor = 0.5f;
							}
							velocity.y += gravity * swimFactor;
						}
					}
					Vector3 startPosition = base.transform.position;
					Vector3 step = velocity * deltaTime;
					Vector3 targetPosition = startPosition + step;
					// The swept box from start to target is padded by 1 horizontally and 2.5
					// vertically and converted to real voxels, so colliders are spawned before the
					// controller moves.
					Vector3Int minVoxel = new Vector3Int(FloatingOrigin.FakeToReal(Vector3.Min(startPosition, targetPosition) - new Vector3(1f, 2.5f, 1f)));
					Vector3Int maxVoxel = new Vector3Int(FloatingOrigin.FakeToReal(Vector3.Max(startPosition, targetPosition) + new Vector3(1f, 2.5f, 1f)));
					BoundsInt bounds = new BoundsInt(minVoxel, maxVoxel);
					ColonySurvival.Client.Physics.ColliderGeneration.SpawnAround(GameManager.WorldContext.World, bounds, ColonySurvival.Client.Physics.ColliderGeneration.EBlockSpawnReason.Player);
					Vector3 moved;
					// Crouching on ground: a downward cast with doubled radius, up to 0.3 on layer
					// 11, finds supports. The feet target is clamped to the nearest point on their
					// top faces, widened by 0.7 radius per side.
					if (isCrouchHeld & isGrounded)
					{
						Vector3 capsuleCenter = CharCollider.transform.TransformPoint(CharCollider.center);
						float height = CharCollider.height;
						float radius = CharCollider.radius;
						Vector3 halfAxis = Vector3.up * (height * 0.5f - radius);
						Vector3 top = capsuleCenter + halfAxis;
						Vector3 bottom = capsuleCenter - halfAxis;
						// Points from the transform to just below the capsule bottom, offset by
						// twice the skin width.
						Vector3 feetOffset = CharCollider.center - (height * 0.5f + CharController.GetSkinWidth() * 2f) * Vector3.up;
						Vector3 feetTarget = targetPosition + feetOffset;
						int hitCount = Physics.CapsuleCastNonAlloc(top, bottom, radius * 2f, Vector3.down, ColliderHits, 0.3f, 2048, QueryTriggerInteraction.Ignore);
						if (hitCount > 0)
						{
							Vector3 closest = Vector3.zero;
							float closestDistance = float.MaxValue;
							for (int i = 0; i < hitCount; i++)
							{
								RaycastHit hit = ColliderHits[i];
								Bounds topBounds = hit.collider.bounds;
								Vector3 center = topBounds.center;
								Vector3 extents = topBounds.extents;
								topBounds = new Bounds(new Vector3(center.x, center.y + extents.y, center.z), new Vector3((extents.x * 2f + 1.4f * radius), 0f, (extents.z * 2f + 1.4f * radius)));
								Vector3 point = topBounds.ClosestPoint(feetTarget);
								float distance = (feetTarget - point).sqrMagnitude;
								if (distance < closestDistance)
								{
									closest = point;
									closestDistance = distance;
								}
								ColliderHits[i] = default(RaycastHit);
							}
							feetTarget = closest;
						}
						else
						{
							// Nothing below within range: the controller is marked not grounded
							// and the feet target stays unclamped.
							CharController.isGrounded = false;
						}
						Vector3 position = startPosition;
						// Applied as separate steps on each axis, vertical then x then z, with
						// MoveMajorStep advancing position by reference.
						Vector3 delta = feetTarget - feetOffset - position;
						Vector3 stepMove = new Vector3(0f, delta.y, 0f);
						CharController.MoveMajorStep(ref stepMove, false, false, ref position);
						stepMove = new Vector3(delta.x, 0f, 0f);
						CharController.MoveMajorStep(ref stepMove, false, false, ref position);
						stepMove = new Vector3(0f, 0f, delta.z);
						CharController.MoveMajorStep(ref stepMove, false, false, ref position);
						moved = position - startPosition;
						base.transform.position = position;
					}
					else
					{
						CollisionFlags collisionFlags = CharController.Move(step);
						// On a ceiling or floor hit, vertical velocity is zeroed, but a floor hit
						// first reports -velocity.y as the fall speed.
						if ((collisionFlags & (CollisionFlags.Above | CollisionFlags.Below)) != 0)
						{
							if ((collisionFlags & CollisionFlags.Below) != 0)
							{
								OnHittingGround(0f - velocity.y);
							}
							velocity.y = 0f;
						}
						moved = base.transform.position - startPosition;
					}
					// When the body rose more than asked, as on a step up, StepOffset drops by the
					// excess: step.y -0.01 and moved.y 0.49 subtract 0.5.
					if (moved.y >= step.y)
					{
						PlayerController.StepOffset -= moved.y - step.y;
					}
					// An axis that moved less than 20% of the intended step loses its velocity;
					// step.x 0.1 with moved.x 0.01 gives 0.02 - 0.01 > 0, so velocity.x becomes 0.
					if (Math.Abs(step.x * 0.2f) - Math.Abs(moved.x) > 0f)
					{
						velocity.x = 0f;
					}
					if (Math.Abs(step.z * 0.2f) - Math.Abs(moved.z) > 0f)
					{
						velocity.z = 0f;
					}
				}
				break;
			}
			}
			lastPosition = base.transform.position;
			ModLoader.Callbacks.OnPlayerMoved.Invoke(FloatingOrigin.FakeToReal(previousPosition), FloatingOrigin.FakeToReal(lastPosition));
		}
	}

	/// <summary>
	/// Creates the player light with no body, so its offset follows the cached camera. It has one
	/// injection point at offset zero with start value 18, and its initial color is the gamma torch
	/// color times 10.
	/// </summary>
	private void Start()
	{
		instance = this;
		lastLightColor = torchColor;
		BlockTypeLightSettingMovable lightSetting = new BlockTypeLightSettingMovable(null, Color.white, 10f, new Lighting.InjectionPoint[1]
		{
			new Lighting.InjectionPoint
			{
				InjectEvenIfOpaque = false,
				OffsetX = 0,
				OffsetY = 0,
				OffsetZ = 0,
				StartValue = 18f
			}
		});
		lightInstance = new LightInstance(new Vector3Int(0, 0, 0), lightSetting, true);
		lightInstance.prop_LightColor = (lastLightColor.gamma * 10f);
		ModLoader.Callbacks.OnPlayerActivated.Invoke();
	}

	/// <summary>
	/// Frees the native injection point list owned by the light settings.
	/// </summary>
	private void OnDestroy()
	{
		lightInstance.LightSettings.Dispose();
	}

	private void PlayFootStep(Vector3 posReal)
	{
		AudioManager.Play(posReal + new Vector3(0f, 0.5f, 0f), "footStep", 1f);
		lastFootStepWalking = posReal;
	}

	/// <summary>
	/// Distance-based, not time-based: a footstep plays once the body is more than FootStepCooldown
	/// units from the last one.
	/// </summary>
	private void CheckFootStepWalking()
	{
		if ((PositionReal - lastFootStepWalking).magnitude > (double)ServerProvidedSettings.Instance.FootStepCooldown)
		{
			PlayFootStep(PositionReal);
		}
	}

	/// <summary>
	/// Runs from the update callback. When not loaded it only zeroes velocity; otherwise it sends
	/// an update more than 0.16 s after the last one while connected, and samples water when a
	/// world exists.
	/// </summary>
	private void UpdateInstance()
	{
		if (!IsLoaded)
		{
			velocity = Vector3.zero;
		}
		else
		{
			Vector3 realPosition = FloatingOrigin.FakeToReal(base.transform.position);
			if (ClientWrapper.IsAlive && Time.SecondsSinceStartDoubleThisFrame - lastSendUpdate > 0.16)
			{
				SendUpdate();
			}
			if (GameManager.WorldContext.World != null)
			{
				CheckWaterSplashing(realPosition);
			}
		}
	}

	/// <summary>
	/// Only sends the damage to the server; local health changes only through SetHealth.
	/// </summary>
	private void InstanceTakeDamage(float dmg)
	{
		using (ByteBuilder byteBuilder = ByteBuilder.Get())
		{
			byteBuilder.Write(ServerMessageType.PlayerTakeDamage);
			byteBuilder.Write(dmg);
			ClientWrapper.Send(byteBuilder);
		}
	}

	private void OnHittingGround(float fallSpeed)
	{
		// Damage = base + (speed - safe) * perUnit. With safe 10, base 5, perUnit 2 and speed 14,
		// that is 5 + 4 * 2 = 13.
		if (!(fallSpeed < ServerProvidedSettings.Instance.FallDamageSafeSpeed) && Time.MillisecondsSinceStartThisFrame - lastFallDamage >= 250)
		{
			lastFallDamage = Time.MillisecondsSinceStartThisFrame;
			fallSpeed -= ServerProvidedSettings.Instance.FallDamageSafeSpeed;
			float dmg = ServerProvidedSettings.Instance.FallDamageBaseDamage + fallSpeed * ServerProvidedSettings.Instance.FallDamagePerUnit;
			InstanceTakeDamage(dmg);
			AudioManager.Play(PositionReal, "bodyFall", 1f);
		}
	}

	/// <summary>
	/// Message layout: type, real position with y - 1, then the three camera Euler angles as
	/// truncated unsigned integers, the light flag, and RGB bytes only when the light is on (r 0.5
	/// becomes 127).
	/// </summary>
	private void SendUpdate()
	{
		lastSendUpdate = Time.SecondsSinceStartDoubleThisFrame;
		using (ByteBuilder byteBuilder = ByteBuilder.Get())
		{
			byteBuilder.Write(ServerMessageType.PlayerUpdate);
			Vector3 positionReal = PositionReal;
			positionReal.y--;
			byteBuilder.Write(positionReal);
			Vector3 eulerAngles = CameraObject.transform.rotation.eulerAngles;
			byteBuilder.WriteVariable((uint)eulerAngles.x);
			byteBuilder.WriteVariable((uint)eulerAngles.y);
			byteBuilder.WriteVariable((uint)eulerAngles.z);
			byteBuilder.Write(lastLightOn);
			if (lastLightOn)
			{
				byteBuilder.Write((byte)(lastLightColor.r * 255f));
				byteBuilder.Write((byte)(lastLightColor.g * 255f));
				byteBuilder.Write((byte)(lastLightColor.b * 255f));
			}
			ClientWrapper.Send(byteBuilder);
		}
	}

	/// <summary>
	/// Samples the head at the real position and the feet 1.4 below. If either lookup fails the
	/// method returns, leaving that flag and any later ones unchanged.
	/// </summary>
	private void CheckWaterSplashing(Vector3 originalPos)
	{
		bool wasUnderWater = hasHeadUnderWater;
		if (!GameManager.WorldContext.World.TryGetTypeAt(new Vector3Int(originalPos), out var typeIndex))
		{
			return;
		}
		hasHeadUnderWater = (typeIndex == BlockTypes.BuiltinBlocks.Indices.water);
		if (wasUnderWater != hasHeadUnderWater)
		{
			if (hasHeadUnderWater)
			{
				// Entering or leaving water with the head switches the underwater audio weight
				// between 0.85 and 0 and plays the matching sound.
				AudioManager.SetUnderWaterWeight(0.85f);
				AudioManager.Play(originalPos, "waterSubmergeHead", 1f);
			}
			else
			{
				AudioManager.SetUnderWaterWeight(0f);
				AudioManager.Play(originalPos, "waterEmergeHead", 1f);
			}
		}
		wasUnderWater = hasFeetUnderWater;
		if (!GameManager.WorldContext.World.TryGetTypeAt(new Vector3Int(originalPos - Vector3.up * 1.4f), out typeIndex))
		{
			return;
		}
		hasFeetUnderWater = (typeIndex == BlockTypes.BuiltinBlocks.Indices.water);
		if (wasUnderWater != hasFeetUnderWater)
		{
			AudioManager.Play(originalPos, "waterSplashFeet", 1f);
			lastFeetWaterEnter = Time.SecondsSinceStartDoubleThisFrame;
			// Leaving water at the feet while rising and holding jump adds 2 units per second of
			// upward velocity.
			if (wasUnderWater && velocity.y > 0f && InputBehaviour.IsJumpHeld)
			{
				velocity += Vector3.up * 2f;
			}
		}
	}
}
