/*
 * Lifecycle states an activity passes through, numbered 1 to 6.
 */
namespace ZendaLia
{
    public enum ActivityState
    {
        Created = 1,
        Started = 2,
        Resumed = 3,
        Paused = 4,
        Stopped = 5,
        Destroyed = 6,
    }
}
