/*
 * Light settings for a block type: radius, volume, color and native injection points. It can also
 * spawn a light at a voxel position, give an offset per voxel and dispose.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;
using Welremex.Collections.Native;

namespace Lighting
{
	public interface IBlockTypeLightSettings
	{
		int Radius { get; }

		float Volume { get; }

		Color Color { get; }

		UnsafeNativeList<InjectionPoint, UnsafePersistentAllocator> InjectionPoints { get; }

		LightInstance Spawn(Welremex.Vector3Int position);

		void Dispose();

		Vector3 GetOffset(Welremex.Vector3Int voxel);
	}
}
