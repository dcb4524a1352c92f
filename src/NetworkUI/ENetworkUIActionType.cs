/*
 * Byte tag for network UI callbacks from a button, an input field or an int slider.
 */
namespace NetworkUI
{
	public enum ENetworkUIActionType : byte
	{
		ButtonCallback,
		InputFieldCallback,
		SliderIntCallback
	}
}
