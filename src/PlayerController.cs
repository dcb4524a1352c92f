/*
 * Drives the first-person player each frame from inputs that static action methods collect.
 * OnMove, Jump, FlyUp, FlyDown and the toggle methods write into a BodyInputs struct held by the
 * single static instance. When the player is attached to a controlled mesh, the movement methods
 * queue keys on that mesh instead. One mod update callback runs UpdateInstance, which passes the
 * inputs to PlayerBody.Move, eases the depth-of-field focus and then clears the inputs. A second
 * callback eases the step and crouch offsets into the camera's local position and records its real
 * position. Only the most recently started controller is driven.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using ModLoaderInterfaces;
using ModLoader;

public class PlayerController : MonoBehaviour
{
    /// <summary>
    /// The slow speed is used when the target is farther than the current focus, and the fast one
    /// when it is nearer or equal.
    /// </summary>
    private const float AUTO_FOCUS_SPEED_SLOW = 4f;
    private const float AUTO_FOCUS_SPEED_FAST = 64f;

    [SerializeField] private PlayerBody body;
    /// <summary>
    /// Callbacks2 moves this toward zero every frame.
    /// </summary>
    public static float StepOffset;
    public static Vector3 CameraOffset;
    public static Vector3 LastRealPosition;

    /// <summary>
    /// Set in Start; each static accessor does nothing while this is null.
    /// </summary>
    private static PlayerController instance;
    private PlayerBody.BodyInputs inputs;
    private PostProcessVolume postVolume;
    private bool autoFocus = true;
    private float focusDistance = 1f;
    /// <summary>
    /// Eased toward 0 or -0.5 by Callbacks2, depending on whether crouch is held.
    /// </summary>
    private static float CrouchCurrent;
    private bool allowedToFly;

    /// <summary>
    /// Reads false when there is no instance. Setting it to false also ends any current flight.
    /// </summary>
    public static bool AllowsFlight {
        get { return instance != null && instance.allowedToFly; }
        set 
        {  
            if (instance != null)
            {
                instance.allowedToFly = value;
                if (!value)
                {
                    instance.inputs.IsFlying = false;
                }
            }
        }
    }

    private static bool CanMove {
        get { return GameSceneManager.IsFirstPersonSceneNoPopup; }
    }

    private void Start() {
        instance = this;
        postVolume = transform.parent.GetComponentInChildren<PostProcessVolume>();
    }

    private void UpdateInstance()
    {
        // Returning here also skips the Clear at the end, so input flags set by action methods are
        // kept until a world exists.
        if (GameManager.WorldContext.World == null)
        {
            return;
        }
        if (CanMove) {
            inputs.IsJumpHeld = InputBehaviour.IsJumpHeld;
            body.Move(transform, inputs);

            var d = postVolume.profile.GetSetting<DepthOfField>();
            // The override can be disabled even when the depth-of-field setting is present. In
            // that case, or with autofocus off, the focus is left as it is.
            if ((bool)d.enabled && autoFocus) {
                // Used when the ray hits no full block within 100 units.
                var distance = 100f;
                if (PlayerBody.TryRaycast(VoxelPhysics.RayCastType.FULLBLOCK_BIT, 100f, out VoxelPhysics.RayHit hit)) {
                    distance = hit.GetDistance();
                }

                float speed;
                if (distance > focusDistance) {
                    speed = AUTO_FOCUS_SPEED_SLOW;
                } else {
                    speed = AUTO_FOCUS_SPEED_FAST;
                }

                var t = Time.unscaledDeltaTime * speed;
                // t/(t+1) keeps the blend factor below 1 for any frame time. At dt 0.016 the slow
                // speed gives t 0.064 and a factor of about 0.06, while the fast speed gives t
                // 1.024 and a factor of about 0.51, so focus pulls in quickly and drifts out
                // slowly.
                focusDistance = Mathf.Lerp(focusDistance, distance, t / (t + 1f));
                d.focusDistance.Override(focusDistance);
            }
        } else {
            // With no movement allowed, the body still gets its per-frame Move, just with no
            // player intent.
            inputs.Clear();
            body.Move(transform, inputs);
        }
        // Clearing after Move means each flag from an action method applies for one update only.
        inputs.Clear();
    }

    #region Static Action Methods

    public static void ToggleAutofocus()
    {
        // Only works while advanced function keys are enabled, or in the editor or a debug build.
        if (instance != null && SavedVariables.Get.AreAdvancedFunctionKeysEnabled()) {
            instance.autoFocus = !instance.autoFocus;
        }
    }

    public static void ToggleFly() {
        if (instance != null) {
            // Turning flight off is always allowed. Turning it on needs allowedToFly, and
            // otherwise only prints a chat hint when cheats are enabled.
            if (instance.inputs.IsFlying) { 
                instance.inputs.IsFlying = false; 
            } else {
                if (instance.allowedToFly) {
                    instance.inputs.IsFlying = true;
                    return;
                }
                if (GameManager.WorldContext.HasEnabledCheats)
                {
                    ColonySurvival.Client.UI.Ingame.ChatBox.AddText("To enable flying, type /setflight true");
                }
            }
        }
    }

    public static void ToggleTorch()
    {
        if (instance != null)
            instance.inputs.HasTorchLit = !instance.inputs.HasTorchLit;
    }

    public static void FlyDown()
    {
        // While attached to a mesh, input goes to that mesh's queue at strength 1 and the player's
        // own inputs are not touched.
        if (Client.ControlledMeshes.ControlledMeshes.IsPlayerAttachedToMesh())
        {
            Client.ControlledMeshes.ControlledMeshes.QueueInput(
                Shared.EInputKey.FlyDown,
                1f);
        }
        else
        {
            if (instance != null)
                instance.inputs.ToMoveDown = true;
        }
    }

    public static void FlyUp()
    {
        if (Client.ControlledMeshes.ControlledMeshes.IsPlayerAttachedToMesh())
        {
            Client.ControlledMeshes.ControlledMeshes.QueueInput(
                Shared.EInputKey.FlyUp,
                1f);
        }
        else
        {
            if (instance != null)
                instance.inputs.ToMoveUp = true;
        }
    }
    
    public static void OnMove(Vector2 direction)
    {
        // Each axis is split into one directional key with a positive magnitude. For example
        // (-0.5, 1) queues MoveLeft 0.5 and MoveForward 1, while a zero axis queues nothing.
        if (Client.ControlledMeshes.ControlledMeshes.IsPlayerAttachedToMesh())
        {
            if(direction.x > 0)
            {
                Client.ControlledMeshes.ControlledMeshes.QueueInput(
                    Shared.EInputKey.MoveRight,
                    direction.x);
            }
            else
            if (direction.x < 0)
            {
                Client.ControlledMeshes.ControlledMeshes.QueueInput(
                    Shared.EInputKey.MoveLeft,
                    -direction.x);
            }

            if (direction.y > 0)
            {
                Client.ControlledMeshes.ControlledMeshes.QueueInput(
                    Shared.EInputKey.MoveForward,
                    direction.y);
            }
            else
            if (direction.y < 0)
            {
                Client.ControlledMeshes.ControlledMeshes.QueueInput(
                    Shared.EInputKey.MoveBack,
                    -direction.y);
            }
        }
        else
        {
            if (instance != null)
            {
                // Unattached movement stores the vector as given, and the latest call wins.
                instance.inputs.MoveDirection = direction;
            }
        }
    }

    public static void Jump()
    {
        if (Client.ControlledMeshes.ControlledMeshes.IsPlayerAttachedToMesh())
        {
            Client.ControlledMeshes.ControlledMeshes.QueueInput(
                Shared.EInputKey.Jump,
                1f); 
        }
        else
        {
            if (instance != null)
            {
                // All three flags are set together; UpdateInstance then refreshes IsJumpHeld from
                // live input.
                instance.inputs.ToMoveUp = true;
                instance.inputs.ToJump = true;
                instance.inputs.IsJumpHeld = true;
            }
        }
    }

    #endregion

    private class Callbacks : IOnUpdate, IModCallbackConsumer
    {
        /// <summary>
        /// Registered under a different name and priority value than the offset callback in
        /// Callbacks2.
        /// </summary>
        [ModCallback("controller.updatestatic", -350f)]
        public void OnUpdate()
        {
            if (instance != null)
            {
                instance.UpdateInstance();
            }
        }
    }

    private class Callbacks2 : IOnUpdate, IModCallbackConsumer
    {
        [ModCallback("controller.updateoffset", -250f)]
        public void OnUpdate()
        {
            if (instance == null)
            {
                return; // the world may have died
            }

            // Raises a negative offset by at least dt*5, or by dt*10 times its size if that is
            // larger, and caps the step at -StepOffset so it never overshoots zero. With s = -0.5
            // and dt = 0.02 the step is 0.1, giving -0.4. A positive offset drops straight to
            // zero.
            StepOffset += Welremex.Math.Min(Welremex.Math.Max(Time.unscaledDeltaTime * 10F * -StepOffset, Time.unscaledDeltaTime * 5F), -StepOffset);

            float crouchOffset;
            if (InputBehaviour.IsCrouchHeld)
            {
                crouchOffset = -0.5f;
            }
            else
            {
                crouchOffset = 0f;
            }
            // At 5 units per second the full 0.5 crouch takes 0.1 s.
            CrouchCurrent = Mathf.MoveTowards(CrouchCurrent, crouchOffset, Time.unscaledDeltaTime * 5F);

            CameraOffset = new Vector3(0f, StepOffset + CrouchCurrent, 0f);
            // The offset is local, so it is relative to the parent transform.
            instance.transform.localPosition = CameraOffset;
            // The world position is converted with FloatingOrigin.FakeToReal before it is stored.
            LastRealPosition = FloatingOrigin.FakeToReal(instance.transform.position);
        }
    }
}
