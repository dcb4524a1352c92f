/*
 * Base command that claims any chat line starting with its Header and hands the line to
 * ProcessCommand; the default null Header never matches.
 */
namespace Chat
{
	public class ChatCommand : IChatCommand
	{
		public virtual string Header => default;

		public virtual bool TryIfCommand(string chatItem)
		{
			string h = Header;
			if(h != null)
			if (chatItem.StartsWith(h))
			{
				ProcessCommand(chatItem);
				return true;
			}
			return false;
		}

		public virtual void ProcessCommand(string chatItem)
		{
			return;
		}
	}
}
