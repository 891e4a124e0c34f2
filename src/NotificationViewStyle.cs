/*
 * Notification layout styles, numbered 0 to 3, with Default as zero.
 */
namespace ZendaLia
{
    public enum NotificationViewStyle
    {
        Default,
        BigTextStyle,
        BigPictureStyle,
        InboxStyle,
    }
}
