/*
 * Names one teaching period by day index and period number, with its start and end times kept as
 * plain text that is never parsed.
 * Holds the seven period windows every school day shares, kept as plain text times and never
 * parsed or compared.
 */
using System.Collections.Generic;

namespace TimetableApp.Models
{
    public class TimeSlot
    {
        public int Id { get; set; }
        public int Day { get; set; } = 0; // Monday to Friday (0-4)
        public int Period { get; set; } = 0;
        public string StartTime { get; set; } = "";
        public string EndTime { get; set; } = "";
        
        /// <summary>
        /// Day 2 from 08:00 to 08:40 reads "Wednesday 08:00-08:40". Days outside 0 to 4 read
        /// "Unknown".
        /// </summary>
        public string DisplayTime => $"{GetDayName(Day)} {StartTime}-{EndTime}";
        
        public static string GetDayName(int day) => day switch
        {
            0 => "Monday",
            1 => "Tuesday",
            2 => "Wednesday",
            3 => "Thursday",
            4 => "Friday",
            _ => "Unknown"
        };

        /// <summary>
        /// Pairs each Amharic day name with its English name in parentheses.
        /// </summary>
        public static string GetAmharicDayName(int day) => day switch
        {
            0 => "ሰኞ (Monday)",
            1 => "ማክሰኞ (Tuesday)",
            2 => "ረቡዕ (Wednesday)",
            3 => "ሐሙስ (Thursday)",
            4 => "አርብ (Friday)",
            _ => "Unknown"
        };
    }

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
