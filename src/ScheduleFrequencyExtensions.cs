/*
 * Gives ScheduleFrequency values display texts: EveryHour, Every2Hours and EveryDay map to
 * StringsBtb texts, and any other value gets an empty string.
 */
using System;

namespace RalnoVel.BakTracker.Business
{
    public static class ScheduleFrequencyExtensions
    {
        /// <summary>
        /// The receiver value is not used; the list labels values through GetFriendlyName.
        /// </summary>
        public static Softbiz.Business.DisplayValueItems GetList(this ScheduleFrequency value)
        {
            return Softbiz.Business.DisplayValueItems.GetList<ScheduleFrequency>(GetFriendlyName);
        }

        public static string GetFriendlyName(this ScheduleFrequency value)
        {
            switch (value)
            {
                case ScheduleFrequency.EveryHour: return StringsBtb.EveryHour;
                case ScheduleFrequency.Every2Hours: return StringsBtb.Every2Hours;
                case ScheduleFrequency.EveryDay: return StringsBtb.EveryDay;
            }
            return String.Empty;
        }
    }
}
