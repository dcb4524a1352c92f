/*
 * Chat command contract that takes a chat string and answers with a bool.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;

namespace Chat
{
	public interface IChatCommand
	{
		bool TryIfCommand(string chatItem);
	}
}
