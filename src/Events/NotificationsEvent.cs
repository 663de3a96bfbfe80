using System.Collections.Generic;

namespace Server.Events
{
    /// <summary> The notifications the robot holds </summary>
    public class NotificationsEvent
    {
        public List<long> Notifications;

        public NotificationsEvent(List<long> notifications)
        {
            Notifications = notifications;
        }
    }
}
