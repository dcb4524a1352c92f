namespace Shared
{
	/// <summary>
	/// How a file from the server's file table is loaded; sent as a byte.
	/// </summary>
	public enum ECachedFileType : byte
	{
		OggRaw,
		OggStreamed,
		OggCompressed,
		BlockTextureAlbedo,
		BlockTextureNormal,
		BlockTextureSpecial1,
		BlockTextureSpecial2,
		Icon,
		Image,
		NPCTextureLinear,
		NPCTextureGamma,
		MeshPly,
		MeshObj,
		MeshGLB,
		Texture,
	}
}
