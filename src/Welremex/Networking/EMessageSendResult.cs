/*
 * Send outcomes: success, two uncertain successes, no connection, or another failure.
 */
using Welremex;
using Newtonsoft.Json;

namespace Welremex.Networking
{
	public enum EMessageSendResult
	{
		Success,
		MaybeSuccessNoQueue,
		MaybeSuccessQueuedExternally,
		NoConnection,
		MiscFail
	}
}
