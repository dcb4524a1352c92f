/*
 * Round-trips every ByteBuilder encoding through ByteReader and the native reader, frames packets
 * over a loopback TCP socket, and drives ClientWrapper and the NetworkSteam login against a
 * TcpListener acting as the server. On the wire each frame is a 4-byte length from BitConverter
 * followed by the payload, and ReadFrame and SendFrame use the same framing on the server side.
 * Every wait is bounded at 3 seconds at most, so a missing reply fails the test instead of hanging
 * it. Static state, such as ClientWrapper's network and the queued server address, is released in
 * each finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Scenes.ConnectionScreen;
using Shared.Networking;
using Unity.Collections;
using UnityEngine;
using Welremex;
using Welremex.Collections.Native;
using Xunit;
using Application = UnityEngine.Application;
using Vector3Int = Welremex.Vector3Int;

public class NetworkingTests
{
	[Fact]
	public void ByteBuilderAndReadersRoundTripEveryEncoding()
	{
		using ByteBuilder b = ByteBuilder.Get();
		b.Write(true);
		b.Write((byte)200);
		b.Write((ushort)65000);
		b.Write(-123456);
		b.Write(4000000000u);
		b.Write(ulong.MaxValue - 5);
		b.Write(1.5f);
		b.Write(-2.25);
		b.Write("hé");
		// A null string reads back as empty; only the optional form keeps null and "" apart.
		b.Write((string)null);
		b.WriteOptionalString(null);
		b.WriteOptionalString("");
		b.Write(new Vector3(1f, -2f, 3.5f));
		b.Write(new Vector3Int(-7, 8, int.MaxValue));
		b.WriteVariable(-1);
		b.WriteVariable(300u);
		b.WriteVariable(long.MinValue + 1);
		b.WriteVariable(65535u);
		using (ByteBuilder data = ByteBuilder.Get())
		using (ByteBuilder empty = ByteBuilder.Get())
		{
			// 1000 ints cycling through 0 to 6 make 4000 bytes of repeats, yet after compression
			// the whole buffer so far stays under 1000.
			for (int i = 0; i < 1000; i++)
			{
				data.Write(i % 7);
			}
			b.WriteCompressed(data);
			Assert.True(b.Length < 1000);
			// An empty payload still round-trips, giving a reader that is already at its end.
			b.WriteCompressed(empty);
		}
		b.WriteChunkPosition(new Vector3Int(-32, 0, 4096));

		using ByteReader r = ByteReader.Get(b.Array, 0, b.Length);
		Assert.True(r.ReadBool());
		Assert.Equal(200, r.ReadU8());
		Assert.Equal(65000, r.ReadU16());
		Assert.Equal(-123456, r.ReadS32());
		Assert.Equal(4000000000u, r.ReadU32());
		Assert.Equal(ulong.MaxValue - 5, r.ReadU64());
		Assert.Equal(1.5f, r.ReadF32());
		Assert.Equal(-2.25, r.ReadF64());
		Assert.Equal("hé", r.ReadString());
		Assert.Equal("", r.ReadString());
		Assert.Null(r.ReadOptionalString());
		Assert.Equal("", r.ReadOptionalString());
		Assert.Equal(new Vector3(1f, -2f, 3.5f), r.ReadVector3Single());
		Assert.Equal(new Vector3Int(-7, 8, int.MaxValue), r.ReadVector3Int());
		// Marks where the variable ints start, for the native reader below.
		int nativeStart = r.Position;
		Assert.Equal(-1, r.ReadVariableInt());
		Assert.Equal(300u, r.ReadVariableUInt());
		Assert.Equal(long.MinValue + 1, r.ReadVariableLong());
		Assert.Equal(65535, r.ReadVariableUShort());
		using (ByteReader inflated = r.ReadCompressed())
		{
			// 4000 is 1000 ints of 4 bytes each.
			Assert.Equal(4000, inflated.Length);
			for (int i = 0; i < 1000; i++)
			{
				Assert.Equal(i % 7, inflated.ReadS32());
			}
		}
		using (ByteReader inflated = r.ReadCompressed())
		{
			Assert.True(inflated.AtEnd);
		}
		int chunkStart = r.Position;
		Assert.Equal(new Vector3Int(-32, 0, 4096), r.ReadChunkPosition());
		Assert.True(r.AtEnd);
		// Reading past the end throws here, whereas the native reader returns 0.
		Assert.Throws<EndOfStreamException>(() => r.ReadU8());

		// The native reader reads the same variable ints and chunk positions, and 0 past the end.
		var native = new UnsafeNativeArray<byte, UnsafePersistentAllocator>(b.Length, NativeArrayOptions.ClearMemory);
		for (int i = 0; i < b.Length; i++)
		{
			native.GetRef(i) = b.Array[i];
		}
		// The 7-byte window holds just the first two variable ints, so the third read falls past
		// it and gives 0.
		ByteReaderNative n = ByteReaderNative.New(native, nativeStart, 7);
		Assert.Equal(-1, n.ReadVariableInt());
		Assert.Equal(300u, n.ReadVariableUInt());
		Assert.Equal(0u, n.ReadVariableUInt());
		// This window runs from the chunk position to the end, so the read after the position
		// gives 0.
		n = ByteReaderNative.New(native, chunkStart, b.Length - chunkStart);
		Assert.Equal(new Vector3Int(-32, 0, 4096), n.ReadChunkPosition());
		Assert.Equal(0, n.ReadVariableUShort());
		native.Dispose();
	}

	[Fact]
	public void TcpWrapperFramesOverLoopback()
	{
		// Port 0 lets the system pick a free port.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		var tcp = new TCPWrapper();
		Assert.True(tcp.Connect("127.0.0.1", port));
		using (Socket peer = listener.AcceptSocket())
		{
			// One connection is enough; stopping the listener keeps anything else from connecting.
			listener.Stop();
			// Only the first 3 of the 4 bytes go out: a length of 3 in 4 little-endian bytes, then
			// 1, 2, 3.
			tcp.TrySendPacket(new byte[] { 1, 2, 3, 99 }, 3);
			Assert.Equal(new byte[] { 3, 0, 0, 0, 1, 2, 3 }, Receive(peer, 7));

			// A frame arriving in parts is handed out once, whole.
			peer.Send(new byte[] { 2, 0, 0, 0, 9 });
			Assert.Equal(TCPWrapper.ESocketReadResult.NoResult, Poll(tcp, out _, 200));
			// The 8 completes that frame, and the four zeros after it form a frame of length 0.
			peer.Send(new byte[] { 8, 0, 0, 0, 0 });
			Assert.Equal(TCPWrapper.ESocketReadResult.Success, Poll(tcp, out ByteBuilder data));
			Assert.Equal(new byte[] { 9, 8 }, data.ToArray());
			data.Dispose();
			// A zero-length frame still counts as a packet.
			Assert.Equal(TCPWrapper.ESocketReadResult.Success, Poll(tcp, out data));
			Assert.Equal(0, data.Length);
			data.Dispose();
			// A frame larger than the receive buffer grows it.
			byte[] large = new byte[200_004];
			BitConverter.GetBytes(200_000).CopyTo(large, 0);
			large[^1] = 7;
			peer.Send(large);
			Assert.Equal(TCPWrapper.ESocketReadResult.Success, Poll(tcp, out data));
			Assert.Equal((200_000, 7), (data.Length, data.Array[199_999]));
			data.Dispose();
			// Shutting down the peer makes the next poll report Disconnected.
			peer.Shutdown(SocketShutdown.Both);
		}
		Assert.Equal(TCPWrapper.ESocketReadResult.Disconnected, Poll(tcp, out _));
		// After the disconnect, Update returns false.
		Assert.False(tcp.Update());
		tcp.Close();
		// The listener has stopped, so a new connect fails and returns false.
		Assert.False(tcp.Connect("127.0.0.1", port));
	}

	[Fact]
	public void ClientWrapperHandsMessagesToTheirHandlers()
	{
		int errors = 0;
		// Counts every error or exception logged while messages are processed.
		Application.LogCallback count = (text, trace, type) => errors += type == LogType.Exception || type == LogType.Error ? 1 : 0;
		Application.logMessageReceived += count;
		try
		{
			Process(b =>
			{
				b.Write(ClientMessageType.PlayerPosition);
				b.Write(new Vector3(1f, 2f, 3f));
				b.Write(true);
				b.Write(new Vector3(0f, 90f, 0f));
			});
			Assert.Equal(new Vector3(1f, 2f, 3f), ClientWrapper.ReceivedPosition);
			Assert.Equal(new Vector3(0f, 90f, 0f), ClientWrapper.ReceivedRotation);
			Assert.Equal(0, errors);

			// A message cut short fails alone: logged, nothing stored, nothing thrown.
			ClientWrapper.Release();
			Process(b =>
			{
				b.Write(ClientMessageType.PlayerPosition);
				// A lone float in place of the full message.
				b.Write(1f);
			});
			Assert.Null(ClientWrapper.ReceivedPosition);
			Assert.True(errors > 0);
		}
		finally
		{
			Application.logMessageReceived -= count;
			ClientWrapper.Release();
		}
	}

	[Fact]
	public void NetworkSteamLogsInOverTcpToLocalServerAndRefusesAnOlderVersion()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var go = new GameObject("GameManager");
		GameManager.Instance = go.AddComponent<GameManager>();
		// Direct local connections are allowed, so LocalHost can reach the listener.
		GameManager.Instance.ClientSettings = new GameManager.ClientSettingsData
		{
			NetworkSettings = new GameManager.ClientSettingsData.NetworkSettingsData { AllowDirectConnectionLocal = true }
		};
		try
		{
			// First the client's own version, then one minor lower, so the second pass is refused.
			VersionTracker.Version own = VersionTrackerClient.CurrentVersion;
			foreach (int minor in new[] { own[1], own[1] - 1 })
			{
				// Each connection takes the queued address.
				GameManager.QueuedServerIP = (IPEndPoint)listener.LocalEndpoint;
				ConnectionScreenManager.SetConnection(EConnectionType.LocalHost);
				Assert.Null(GameManager.QueuedServerIP);
				var steam = Assert.IsType<NetworkSteam>(ClientWrapper.Network);
				// The client is now waiting for the server's answer to its login.
				Assert.Equal(NetworkSteam.ConnectionState.Authorizing, steam.GameServerConnection);
				using Socket server = listener.AcceptSocket();
				using (ByteReader login = ReadFrame(server))
				{
					Assert.Equal(20, login.ReadU8());
					Assert.Equal(new[] { own.Major, own.Minor, own.Build }, new[] { login.ReadU8(), login.ReadU8(), login.ReadU8() });
					Assert.Equal(0ul, login.ReadU64());
					Assert.Equal("", login.ReadString());
					Assert.True(login.AtEnd);
				}
				SendFrame(server, b =>
				{
					b.Write(ClientMessageType.ConnectionHandshake);
					b.Write(own[0]);
					b.Write(minor);
					b.Write(own[2]);
					b.Write(false);
				});
				// TryGetMessage returns false until the reply arrives; the stopwatch bounds the
				// wait at 3 seconds.
				var watch = Stopwatch.StartNew();
				ByteBuilder data;
				while (!steam.TryGetMessage(out data))
				{
					Assert.True(watch.ElapsedMilliseconds < 3000);
				}
				using (data)
				using (ByteReader reader = ByteReader.Get(data.Array, 0, data.Length))
				{
					ClientWrapper.ProcessMessage(reader);
				}
				if (minor == own[1])
				{
					// On acceptance the client follows up with a frame of type 21 carrying -1.
					Assert.Equal(EConnectionState.ConnectionAccepted, ConnectionScreenManager.connectionState);
					using ByteReader ticket = ReadFrame(server);
					Assert.Equal(21, ticket.ReadU8());
					Assert.Equal(-1, ticket.ReadS32());
				}
				else
				{
					// A lower server minor triggers a reload instead, and no type 21 frame is
					// sent.
					Assert.Equal(EConnectionState.TriggerReload, ConnectionScreenManager.connectionState);
				}
				// Leaving tells the server; after a refusal that is the next message (no ticket went out).
				ClientWrapper.Release();
				using ByteReader leave = ReadFrame(server);
				// Type 8 is the frame that Release sends on leaving.
				Assert.Equal(8, leave.ReadU8());
			}
			// A local address whose direct connection fails is not tried again as an online one.
			GameManager.QueuedServerIP = (IPEndPoint)listener.LocalEndpoint;
			// With the listener stopped, the direct connection fails.
			listener.Stop();
			// Allowing online direct connections would permit a second attempt, which the state
			// check below shows is not made.
			GameManager.Instance.ClientSettings.NetworkSettings.AllowDirectConnectionOnline = true;
			ConnectionScreenManager.SetConnection(EConnectionType.LocalHost);
			Assert.Equal(NetworkSteam.ConnectionState.None, Assert.IsType<NetworkSteam>(ClientWrapper.Network).GameServerConnection);
		}
		finally
		{
			// Releases the network, resets the connection screen's static state through its
			// main-menu callback, and clears the queued address and the game manager.
			ClientWrapper.Release();
			((ModLoaderInterfaces.IOnMainMenuLoaded)Activator.CreateInstance(typeof(ConnectionScreenManager).GetNestedType("Callbacks", BindingFlags.NonPublic), true)).OnMainMenuLoaded();
			GameManager.QueuedServerIP = null;
			GameManager.Instance = null;
			UnityEngine.Object.DestroyImmediate(go);
			listener.Stop();
		}
	}

	/// <summary>
	/// Processes whatever the caller wrote, including the message type.
	/// </summary>
	static void Process(Action<ByteBuilder> write)
	{
		using ByteBuilder b = ByteBuilder.Get();
		write(b);
		using ByteReader reader = ByteReader.Get(b.Array, 0, b.Length);
		ClientWrapper.ProcessMessage(reader);
	}

	/// <summary>
	/// Polls every 5 ms until a result other than NoResult arrives or the time runs out; on timeout
	/// it returns NoResult with data as the last attempt left it.
	/// </summary>
	static TCPWrapper.ESocketReadResult Poll(TCPWrapper tcp, out ByteBuilder data, int milliseconds = 3000)
	{
		var watch = Stopwatch.StartNew();
		TCPWrapper.ESocketReadResult result;
		while ((result = tcp.TryReadPacket(out data)) == TCPWrapper.ESocketReadResult.NoResult && watch.ElapsedMilliseconds < milliseconds)
		{
			System.Threading.Thread.Sleep(5);
		}
		return result;
	}

	static byte[] Receive(Socket socket, int count)
	{
		// Each blocking receive waits at most 3 seconds.
		socket.ReceiveTimeout = 3000;
		byte[] bytes = new byte[count];
		for (int read = 0; read < count;)
		{
			// Receive may return fewer bytes than asked, hence the loop; 0 means the peer closed,
			// which fails the test.
			int got = socket.Receive(bytes, read, count - read, SocketFlags.None);
			Assert.True(got > 0);
			read += got;
		}
		return bytes;
	}

	static ByteReader ReadFrame(Socket socket)
	{
		// The first 4 bytes give the payload length, read in the machine's byte order by
		// BitConverter.
		byte[] payload = Receive(socket, BitConverter.ToInt32(Receive(socket, 4), 0));
		return ByteReader.Get(payload, 0, payload.Length);
	}

	static void SendFrame(Socket socket, Action<ByteBuilder> write)
	{
		using ByteBuilder b = ByteBuilder.Get();
		write(b);
		// The length goes first in BitConverter's byte order, then only the first Length bytes of
		// Array.
		socket.Send(BitConverter.GetBytes(b.Length));
		socket.Send(b.Array, b.Length, SocketFlags.None);
	}
}
