/*
 * Holds the seven period windows every school day shares, kept as plain text times and never
 * parsed or compared.
 */
using System.Collections.Generic;

namespace TimetableApp.Models
{
    // Defines a single period window (Start - End)
    public record DailySlotInfo(string Start, string End);

    /// <summary>
    /// List order is chronological, so an entry's index gives its period order; spans between
    /// entries, like 4:45 to 5:15, belong to no slot.
    /// </summary>
    public static class SchoolTimeSlots
    {
        // The 7 DEFINED SLOTS for every day
        public static readonly List<DailySlotInfo> DailySlots = new List<DailySlotInfo>
        {
            // Morning/Early Session
            new DailySlotInfo("2:30", "3:15"),
            new DailySlotInfo("3:15", "4:00"),
            new DailySlotInfo("4:00", "4:45"),
            
            // Mid-Session (after Daily break)
            new DailySlotInfo("5:15", "6:00"),
            new DailySlotInfo("6:00", "6:45"),

            // Afternoon Session
            new DailySlotInfo("7:50", "8:35"),
            new DailySlotInfo("8:35", "9:20"),
        };
    }
}
