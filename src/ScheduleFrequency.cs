/*
 * Schedule intervals whose underlying values match the hour counts their names give.
 */
namespace RalnoVel.BakTracker.Business
{
    public enum ScheduleFrequency : int
    {
        EveryHour   = 1,
        Every2Hours = 2,
        EveryDay    = 24
    }
}
