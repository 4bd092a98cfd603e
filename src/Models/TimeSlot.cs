/*
 * Names one teaching period by day index and period number, with its start and end times kept as
 * plain text that is never parsed.
 */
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
}
