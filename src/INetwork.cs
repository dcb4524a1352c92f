/*
 * Network link contract: close, poll each update, dequeue received messages and send bytes.
 */
using Welremex;

public interface INetwork
{
	void Close();

	bool OnUpdate();

	bool TryGetMessage(out ByteBuilder data);

	void Send(byte[] data, int dataLength);
}
