// Stand-in for Steamworks.NET's matchmaking response objects: they keep the caller's delegates; with no Steam client no query ever answers them.
namespace Steamworks
{
	public class ISteamMatchmakingServerListResponse
	{
		public delegate void ServerResponded(HServerListRequest hRequest, int iServer);
		public delegate void ServerFailedToRespond(HServerListRequest hRequest, int iServer);
		public delegate void RefreshComplete(HServerListRequest hRequest, EMatchMakingServerResponse response);

		private readonly ServerResponded m_ServerResponded;
		private readonly ServerFailedToRespond m_ServerFailedToRespond;
		private readonly RefreshComplete m_RefreshComplete;

		/// <summary>
		/// Here, as in the other three response classes, the delegates are only kept in private
		/// fields that nothing reads, so none is ever invoked; Steamworks.NET's constructor also
		/// builds the native callback table that Steam calls them through.
		/// </summary>
		public ISteamMatchmakingServerListResponse(ServerResponded onServerResponded, ServerFailedToRespond onServerFailedToRespond, RefreshComplete onRefreshComplete)
		{
			m_ServerResponded = onServerResponded;
			m_ServerFailedToRespond = onServerFailedToRespond;
			m_RefreshComplete = onRefreshComplete;
		}
	}

	public class ISteamMatchmakingPingResponse
	{
		public delegate void ServerResponded(gameserveritem_t server);
		public delegate void ServerFailedToRespond();

		private readonly ServerResponded m_ServerResponded;
		private readonly ServerFailedToRespond m_ServerFailedToRespond;

		public ISteamMatchmakingPingResponse(ServerResponded onServerResponded, ServerFailedToRespond onServerFailedToRespond)
		{
			m_ServerResponded = onServerResponded;
			m_ServerFailedToRespond = onServerFailedToRespond;
		}
	}

	public class ISteamMatchmakingPlayersResponse
	{
		public delegate void AddPlayerToList(string pchName, int nScore, float flTimePlayed);
		public delegate void PlayersFailedToRespond();
		public delegate void PlayersRefreshComplete();

		private readonly AddPlayerToList m_AddPlayerToList;
		private readonly PlayersFailedToRespond m_PlayersFailedToRespond;
		private readonly PlayersRefreshComplete m_PlayersRefreshComplete;

		public ISteamMatchmakingPlayersResponse(AddPlayerToList onAddPlayerToList, PlayersFailedToRespond onPlayersFailedToRespond, PlayersRefreshComplete onPlayersRefreshComplete)
		{
			m_AddPlayerToList = onAddPlayerToList;
			m_PlayersFailedToRespond = onPlayersFailedToRespond;
			m_PlayersRefreshComplete = onPlayersRefreshComplete;
		}
	}

	public class ISteamMatchmakingRulesResponse
	{
		public delegate void RulesResponded(string pchRule, string pchValue);
		public delegate void RulesFailedToRespond();
		public delegate void RulesRefreshComplete();

		private readonly RulesResponded m_RulesResponded;
		private readonly RulesFailedToRespond m_RulesFailedToRespond;
		private readonly RulesRefreshComplete m_RulesRefreshComplete;

		public ISteamMatchmakingRulesResponse(RulesResponded onRulesResponded, RulesFailedToRespond onRulesFailedToRespond, RulesRefreshComplete onRulesRefreshComplete)
		{
			m_RulesResponded = onRulesResponded;
			m_RulesFailedToRespond = onRulesFailedToRespond;
			m_RulesRefreshComplete = onRulesRefreshComplete;
		}
	}
}
