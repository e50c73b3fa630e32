/*
 * Run states: stopped, starting, paused or running.
 */
namespace StripchartV
{
    public enum enumStatus
    {
        Stopped,
        Starting,
        Paused,
        Running
    }
}
