/*
 * Connection screen states, from an accepted connection through loading, file table and password
 * to done, reload or timeout.
 */
namespace Scenes.ConnectionScreen
{
	public enum EConnectionState
	{
		None,
		ConnectionAccepted,
		RequestedLoadingData,
		FillingFileTable,
		WaitingForPasswordInput,
		SentPassword,
		FinalFrame,
		Done,
		TriggerReload,
		TriggerTimeOut,
		WaitingOnReloadToMenu
	}
}
