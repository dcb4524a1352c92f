namespace Shared
{
	public partial class Notifications
	{
		/// <summary>
		/// The server's id of one notification.
		/// </summary>
		public struct NotificationID
		{
			public int ID;

			public NotificationID(int id)
			{
				ID = id;
			}
		}
	}
}
