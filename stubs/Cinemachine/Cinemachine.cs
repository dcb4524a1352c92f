// Stand-in for Cinemachine's brain, virtual camera and lens: components that keep their target and lens; nothing moves a camera.
using UnityEngine;

namespace Cinemachine
{
	public class CinemachineBrain : MonoBehaviour
	{
	}

	public abstract class CinemachineVirtualCameraBase : MonoBehaviour
	{
		public abstract Transform LookAt { get; set; }
	}

	public class CinemachineVirtualCamera : CinemachineVirtualCameraBase
	{
		public LensSettings m_Lens = LensSettings.Default;

		public Transform m_LookAt;

		public override Transform LookAt
		{
			// Returns the field alone; Cinemachine falls back to a parent camera's target when it
			// is null.
			get => m_LookAt;
			set => m_LookAt = value;
		}
	}

	public struct LensSettings
	{
		public static LensSettings Default => new LensSettings(40f, 10f, 0.1f, 5000f, 0f);

		public float FieldOfView;
		public float OrthographicSize;
		public float NearClipPlane;
		public float FarClipPlane;
		public float Dutch;

		public LensSettings(float verticalFOV, float orthographicSize, float nearClip, float farClip, float dutch)
		{
			FieldOfView = verticalFOV;
			OrthographicSize = orthographicSize;
			NearClipPlane = nearClip;
			FarClipPlane = farClip;
			Dutch = dutch;
		}
	}
}
