/*
 * Log severity levels and the logging contract: plain and timestamped lines, messages and
 * notifications, with DEBUG as the default level.
 */
namespace ZendaLia
{
    public enum LogType
    {
        ERROR = 1,
        DEBUG = 2,
    }

    public interface ILoggerPortable
    {
        void WriteLine(string message, LogType lType = LogType.DEBUG);
        void WriteLineTime(string message, LogType lType = LogType.DEBUG, params object[] args);
        void WriteMessageTime(string message, LogType lType = LogType.DEBUG, params object[] args);
        void WriteNotificationTime(string text, params object[] args);
    }
}
