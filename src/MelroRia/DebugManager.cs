/*
 * Draws an in-game IMGUI debug overlay that shows one panel at a time (graphs, global stats or
 * Steam network stats), chosen by activeState. Awake builds three graphs and stores the instance
 * in a static field, through which other code reads two of them. LateUpdate advances all three
 * graphs each frame, and OnDestroy frees their textures. Toggle turns the component on at Graphs,
 * and later calls step the state until it wraps to Disabled, after which the next OnGUI turns the
 * component off. Every panel must pair WrapperStart with WrapperEnd, because they open and close a
 * scroll view and a vertical group.
 */
using Welremex;
using UnityEngine;
using UnityEngine.Profiling;
using ColonySurvival.Client.UI.Ingame;
using System;

namespace MelroRia
{
	public class DebugManager : MonoBehaviour
	{
		/// <summary>
		/// CycleStats steps by adding one to the int value, so the declared order is the display
		/// order, and GUARD must stay last to mark the wrap back to Disabled.
		/// </summary>
		public enum EGeneralState
		{
			Disabled = 0,

			Graphs,
			Global,
			Network,

			// Used for cycling states
			GUARD,
		}

		/// <summary>
		/// Disabled is also the starting value; while it holds, the next OnGUI call switches the
		/// component off.
		/// </summary>
		EGeneralState activeState = EGeneralState.Disabled;

		// Init in Awake
		Graph asyncWaitingGraph;
		Graph mainScriptTimeGraph;
		Graph frameTimeGraph;

		Vector2 scroll;
		GUIStyle scrollStyle;

		static DebugManager internalInstance;
		/// <summary>
		/// Both accessors return null until some DebugManager has run Awake, and they reach
		/// whichever instance ran Awake last, so callers must handle null.
		/// </summary>
		public static Graph StaticAsyncWaitingGraph => internalInstance == null ? null : internalInstance.asyncWaitingGraph;
		public static Graph StaticMainScriptTimeGraph => internalInstance == null ? null : internalInstance.mainScriptTimeGraph;

		private void Awake()
		{
			scrollStyle = new GUIStyle();
			scrollStyle.normal.background = Texture2D.whiteTexture;

			internalInstance = this;
			asyncWaitingGraph = new Graph(width: 275, height: 70);
			mainScriptTimeGraph = new Graph(width: 275, height: 70);
			frameTimeGraph = new Graph(width: 275, height: 70);
		}

		private void OnEnable()
		{
			// Each time the overlay is switched on, it opens scrolled to the top.
			scroll = Vector2.zero;
		}

		private void OnGUI()
		{
			switch(activeState)
			{
				case EGeneralState.Global:
					OnGUIGlobal();
					break;
				case EGeneralState.Graphs:
					OnGUIGraphs();
					break;
				case EGeneralState.Network:
					OnGUINetwork();
					break;
				case EGeneralState.Disabled:
					// A disabled MonoBehaviour gets no further OnGUI or LateUpdate calls, so the
					// graphs stop advancing until Toggle enables the component again.
					enabled = false;
					break;
			}
		}

		private void LateUpdate()
		{
			asyncWaitingGraph.Update(0.04);
			mainScriptTimeGraph.Update(0.04);
			// Frame time is scaled so that 40 ms reads as 1.0; a 20 ms frame adds 0.5 and a 60 ms
			// frame adds 1.5.
			frameTimeGraph.AddValue(UnityEngine.Time.unscaledDeltaTime / 0.04f);
			frameTimeGraph.Update(0.04);
		}

		private void OnDestroy()
		{
			Destroy(asyncWaitingGraph.Texture);
			Destroy(mainScriptTimeGraph.Texture);
			Destroy(frameTimeGraph.Texture);
		}

		public static void Toggle()
		{
			// Precondition: the GameManager instance's object carries a DebugManager component.
			var debug = GameManager.Instance.GetComponent<DebugManager>();

			if (debug.enabled)
			{
				// While the overlay is shown, each call advances one state: Graphs, Global,
				// Network, then Disabled.
				debug.CycleStats();
			}
			else
			{
				debug.enabled = true;
				debug.activeState = EGeneralState.Graphs;
			}
		}

		static long ToMB(long bytes) => bytes / (1024 * 1024);

		private void OnGUIGraphs()
		{
			WrapperStart();
			GUILayout.Label("Frame time");
			GUILayout.Box(frameTimeGraph.Texture);
			GUILayout.Label("Mainthread time");
			GUILayout.Box(mainScriptTimeGraph.Texture);
			GUILayout.Label("Async processing time");
			GUILayout.Box(asyncWaitingGraph.Texture);
			WrapperEnd();
		}

		private void WrapperStart()
		{
			scroll = GUILayout.BeginScrollView(scroll, GUILayout.Width(400f));
			// The translucent grey tints the background that the vertical group draws next; the
			// colour is then reset to white so the labels and graph boxes are drawn untinted.
			GUI.color = new Color(0.3f, 0.3f, 0.3f, 0.6f);
			GUILayout.Space(100f);
			GUILayout.BeginVertical(scrollStyle);
			GUI.color = Color.white;
		}

				private void WrapperEnd()
		{
			GUILayout.EndVertical();
			GUILayout.EndScrollView();
		}

		private void OnGUIGlobal()
		{
			WrapperStart();
			GUILayout.Label($"Input Control: {InputBehaviour.Control}");
			GUILayout.Label($"Input Mapping: {InputBehaviour.Mapping}");
			GUILayout.Label($"GC mem (used, total): ({ToMB(Profiler.GetMonoUsedSizeLong())}, {ToMB(Profiler.GetMonoHeapSizeLong())})");
			GUILayout.Label($"Unity mem (alloc, res): ({ToMB(Profiler.GetTotalAllocatedMemoryLong())}, {ToMB(Profiler.GetTotalReservedMemoryLong())})");
			GUILayout.Label($"PreviousFrameTimeSecs: {(float)Welremex.Time.SecondsLastFrame}");
			GUILayout.Label($"AudioPool: {AudioManager.pooledSourcesActive}/{AudioManager.pooledSourcesCapacity}");

			if (GameSceneManager.IsFirstPersonSceneLoaded)
			{
				Welremex.Vector3Int playerPos = new Welremex.Vector3Int(PlayerBody.PositionReal);
				GUILayout.Label($"Position: {PlayerBody.PositionReal.x} {PlayerBody.PositionReal.y - 1} {PlayerBody.PositionReal.z}");
				GUILayout.Label($"Time (date, sim-seconds, sim-speed): ({GameManager.WorldContext.Time.FullDate}, {ServerTime.SecondsSinceStart}, {ServerTime.ReachedSimSpeed})");
				World world = GameManager.WorldContext.World;
				if (world != null)
				{
					GUILayout.Label($"(Sun, sky) vis: {world.LightingManager.RunningLightVisibilities}");
					GUILayout.Label($"Chunk requests (pending, total): ({ChunkRequests.TotalRequestsPending}, {ChunkRequests.TotalRequests})");
					ChunkRequests.ReceivedRequestsRateTracker tracker = ChunkRequests.DebugRateTracker;
					GUILayout.Label($"Requests (rec/sec avg, max): ({tracker.GetAverageRequestsPerSecond()}, {tracker.GetMaxRequestsPerSecond()})");

					// The blocks one below and one above the player can lie in different chunks
					// near a vertical chunk boundary; both chunks are looked up, and the upper one
					// is listed only when it differs.
					UnityEngine.Vector3Int playerChunkDown = (UnityEngine.Vector3Int)playerPos.Add(0, -1, 0).ToChunk();
					UnityEngine.Vector3Int playerChunkUp = (UnityEngine.Vector3Int)playerPos.Add(0, 1, 0).ToChunk();

					ref var chunkDown = ref world.GetChunk((Welremex.Vector3Int)playerChunkDown, out bool foundDown);
					if (foundDown)
					{
						GUILayout.Label($"Player Chunk {playerChunkDown}; state {chunkDown.ChunkType}");
					}
					else
					{
						GUILayout.Label($"Player Chunk {playerChunkDown} not found");
					}

					if (playerChunkDown != playerChunkUp)
					{
						ref var chunkUp = ref world.GetChunk((Welremex.Vector3Int)playerChunkUp, out bool foundUp);
						if (foundUp)
						{
							GUILayout.Label($"Player Chunk {playerChunkUp}; state {chunkUp.ChunkType}");
						}
						else
						{
							GUILayout.Label($"Player Chunk {playerChunkUp} not found");
						}
					}
				}

				var network = ClientWrapper.Network;
				// Ping values are in seconds and are truncated to whole milliseconds, so 0.0456
				// becomes 45.
				GUILayout.Label($"Net logic ping ms (min, last): ({(int)(CongestionTracker.PingMinimum * 1000f)}, {(int)(CongestionTracker.PingLast * 1000f)})");
			}
			WrapperEnd();
		}

		private void OnGUINetwork()
		{
			WrapperStart();
			var networkSteam = ClientWrapper.Network as NetworkSteam;
			// Without a Steam connection this panel has nothing to show, so the else branch
			// advances the state; since Network is last, that lands on Disabled.
			if (networkSteam != null)
			{
				var connection = networkSteam.serverSteam;
				var status = new Steamworks.SteamNetConnectionRealTimeStatus_t();
				var laneStatus = new Steamworks.SteamNetConnectionRealTimeLaneStatus_t();
				// A default handle means there is no server connection; the status query asks for
				// zero lanes, so only the connection-wide status is filled.
				if (connection != default &&
					Steamworks.SteamNetworkingSockets.GetConnectionRealTimeStatus(connection, ref status,0, ref laneStatus) == Steamworks.EResult.k_EResultOK)
				{
					GUILayout.Label($"Connection ping (ms): ({status.m_nPing})");
					GUILayout.Label($"Quality (local, remote): ({status.m_flConnectionQualityLocal}, {status.m_flConnectionQualityRemote})");
					GUILayout.Label($"Rates KiB/s (receive, send-curr, send-max): ({(int)status.m_flInBytesPerSec/1024}, {(int)status.m_flOutBytesPerSec/1024}, {status.m_nSendRateBytesPerSecond/1024})");
					GUILayout.Label($"Buffer (pending KiB, delay ms): ({status.m_cbPendingReliable/1024}, {status.m_usecQueueTime.m_SteamNetworkingMicroseconds/1000.0})");
					GUILayout.Label($"InTransit (KiB): ({status.m_cbSentUnackedReliable/1024})");
				}
			}
			else
			{
				CycleStats();
			}
			WrapperEnd();
		}

		private void CycleStats()
		{
			scroll = Vector2.zero;
			var next = (EGeneralState)((int)activeState + 1);
			// Example: Network (3) plus one is GUARD (4), which is replaced by Disabled.
			activeState = next == EGeneralState.GUARD ? EGeneralState.Disabled : next;
		}
	}
}
