/*
 * Selects when a trigger fires: never, on a rising edge, or on a falling edge.
 */
namespace StripchartV.Data
{
    public enum enumTrigger
    {
        None,
        Rising,
        Falling
    }
}
