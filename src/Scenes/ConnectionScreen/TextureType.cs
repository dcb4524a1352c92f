namespace Scenes.ConnectionScreen
{
	/// <summary>
	/// Slots of a texture quality description for the terrain texture arrays (see Shared.Networking.TextureQualitySetting).
	/// </summary>
	public static class TextureType
	{
		public const int Color = 0;
		public const int NormalMap = 1;
		public const int SingleChannel_One = 2;
		public const int Emissive = 3;
	}
}
