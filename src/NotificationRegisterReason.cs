/*
 * Registration reasons: the first four are 0 to 3, then explicit 5, 7, 9.
 */
namespace ZendaLia
{
    public enum NotificationRegisterReason
    {
        NewNotificationConnection,
        ServerRestarted,
        NewTokenGenerated,
        Unknown,
        SaveConfiguration = 5,
        WakupStillAlive = 7,
        FirstStartApplication = 9,
    }
}
