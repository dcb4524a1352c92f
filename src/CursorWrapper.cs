/*
 * Holds a desired cursor lock mode and reapplies it, together with cursor visibility, whenever
 * CheckState runs, including from the Callbacks OnUpdate hook. Mouse look reports usable only
 * after the lock start frame is at least two frames old.
 */
using ModLoaderInterfaces;
using UnityEngine;

public static class CursorWrapper
{
	private class Callbacks : IOnUpdate, IModCallbackConsumer
	{
		public void OnUpdate()
		{
			CheckState();
		}
	}

	private static CursorLockMode desiredState;

	private static int frameStartLock;

	private const int FRAME_DELAY_TO_INPUT = 2;

	public static bool IsLocked => desiredState != CursorLockMode.None;

	public static bool IsMouseLookUsable
	{
		get
		{
			if (desiredState != CursorLockMode.None)
			{
				// Example: frameStartLock 100 gives false on frames 100 and 101, and true from
				// 102.
				return Time.frameCount - frameStartLock >= FRAME_DELAY_TO_INPUT;
			}
			return false;
		}
	}

	public static void SetLock(bool state)
	{
		CursorLockMode cursorLockMode = (state ? CursorLockMode.Locked : CursorLockMode.None);
		Cursor.lockState = cursorLockMode;
		desiredState = cursorLockMode;
		CheckState();
	}

	public static void Lock()
	{
		SetLock(state: true);
	}

	public static void Unlock()
	{
		SetLock(state: false);
	}

	public static void CheckState()
	{
		// Gamepad control hides the cursor even when it is unlocked.
		bool showCursor = desiredState == CursorLockMode.None && InputBehaviour.Control != InputBehaviour.EActiveControl.Gamepad;
		if (Cursor.visible != showCursor)
		{
			Cursor.visible = showCursor;
		}
		if (Cursor.lockState != desiredState)
		{
			Cursor.lockState = desiredState;
			if (IsLocked)
			{
				frameStartLock = Time.frameCount;
			}
		}
	}
}
