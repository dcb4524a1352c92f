/*
 * Holds one process-wide world origin as integers plus a float copy, and converts between world
 * positions and origin-relative positions by adding or subtracting it. SetOriginTo jumps the
 * origin to a position, while ShiftOrigin moves it by an offset and also notifies mods and the
 * world's mesh tracker.
 */
using Welremex;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

/// <summary>
/// Provides functions to modify a virtual "floating origin" in the game world. This origin is the point where all meshes in the world are placed at. World vectors originate at this point, but due to mesh placement they may actually be offset by this virtual position.
/// Whenever the origin is shifted, listeners are notified so that meshes can be moved relative to the new origin.
/// </summary>
public static class FloatingOrigin
{
    static Vector3Int origin = Vector3Int.zero;
    /// <summary>
    /// Float copy of origin, refreshed whenever origin changes, so the Vector3 overloads need no
    /// conversion.
    /// </summary>
    static Vector3 originFloats = Vector3.zero;

    public static Vector3Int Origin => origin;
    public static Vector3 OriginFloats => originFloats;

    /// <summary>
    /// Translate a fake (floating origin coordinates) to real (coordinates outside the origin)
    /// </summary>
    /// <param name="floatingPoint">Fake point relative to the origin</param>
    public static Vector3Int FakeToReal(Vector3Int floatingPoint)
    {
        // Example: with origin (16, 0, -32), fake (1, 2, 3) becomes real (17, 2, -29); RealToFake
        // reverses it.
        floatingPoint.x += origin.x;
        floatingPoint.y += origin.y;
        floatingPoint.z += origin.z;
        return floatingPoint;
    }
    /// <summary>
    /// Translate a fake (floating origin coordinates) to real (coordinates outside the origin)
    /// </summary>
    /// <param name="floatingPoint">Fake point relative to the origin</param>
    public static Vector3 FakeToReal(Vector3 floatingPoint)
    {
        floatingPoint.x += originFloats.x;
        floatingPoint.y += originFloats.y;
        floatingPoint.z += originFloats.z;
        return floatingPoint;
    }
    /// <summary>
    /// Translate a real point to a fake (floating origin) point
    /// </summary>
    /// <param name="worldPoint">Point in world space</param>
    public static Vector3Int RealToFake(Vector3Int worldPoint)
    {
        worldPoint.x -= origin.x;
        worldPoint.y -= origin.y;
        worldPoint.z -= origin.z;
        return worldPoint;
    }
    /// <summary>
    /// Translate a real point to a fake (floating origin) point
    /// </summary>
    /// <param name="floatingPoint">Point in world space</param>
    public static Vector3 RealToFake(Vector3 floatingPoint)
    {
        floatingPoint.x -= originFloats.x;
        floatingPoint.y -= originFloats.y;
        floatingPoint.z -= originFloats.z;
        return floatingPoint;
    }
    /// <summary>
    /// Unlike ShiftOrigin, this sends no origin-shift callback and does not call the mesh tracker;
    /// only the float copy and the sky values are updated.
    /// </summary>
    public static void SetOriginTo(Vector3 position)
    {
        // Floors each component, then applies the & -16 mask to the floored vector before it
        // becomes the origin.
        origin = (new Vector3Int(Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.y), Mathf.FloorToInt(position.z)))
            & -16;
        originFloats = origin.Vector;
        TOD_Scattering.FLOATING_ORIGIN_Y = originFloats.y;
        TOD_Animation.LastOrigin = originFloats;
        Log.Write("[Floating Origin] Set origin to {0}", origin);
    }
    public static void ShiftOrigin(Vector3Int shift)
    {
        // The float copy is refreshed before the mod callback runs, so listeners read the new
        // origin. The mesh tracker is called last, and only when a world and tracker exist.
        origin += shift;
        originFloats = origin.Vector;
        TOD_Animation.LastOrigin = originFloats;
        ModLoader.Callbacks.OnOriginShift.Invoke(shift);
        TOD_Scattering.FLOATING_ORIGIN_Y = originFloats.y;
        GameManager.WorldContext.World?.MeshTracker?.OnNewOrigin();
    }
}
