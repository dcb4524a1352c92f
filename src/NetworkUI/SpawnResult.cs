/*
 * Carries the height a spawned menu item used, which sizes its container.
 */
using UnityEngine;

namespace NetworkUI
{
    public struct SpawnResult
    {
        public float Height;

        public SpawnResult(float height)
        {
            Height = height;
        }
    }
}
