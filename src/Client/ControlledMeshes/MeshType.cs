/*
 * Wraps a ushort mesh type index; equality compares only the index, and Settings looks up the
 * registered entry, which throws when none exists.
 */
using System;

namespace Client.ControlledMeshes
{
	public struct MeshType : IEquatable<MeshType>
	{
		public ushort index;

		public MeshTypeSettings Settings => MeshTypeSettings.GetSettings(this);

		public MeshType(ushort index)
		{
			this.index = index;
		}

		public bool Equals(MeshType other)
		{
			return index == other.index;
		}
	}
}
