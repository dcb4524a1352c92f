/*
 * Keeps a static list of chat commands and offers each chat line to them in registration order,
 * stopping at the first that claims it; false means no command matched.
 */
using System.Collections.Generic;

namespace Chat
{
	public static class Chat
	{
		static List<IChatCommand> registeredCommands = new List<IChatCommand>();
		public static void RegisterCommand(IChatCommand command)
		{
			registeredCommands.Add(command);
		}
		
		public static void Initialize()
		{
			
		}
		public static bool TryIfCommand(string chatItem)
		{
			foreach (IChatCommand command in registeredCommands)
			{
				if (command.TryIfCommand(chatItem))
				{
					return true;
				}
			}
			return false;
		}
	}
}
