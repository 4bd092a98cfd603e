/*
 * One day-and-period row of a timetable grid with one cell per class section. A section with no
 * key in SectionCells has no cell in that row.
 */
using System.Collections.Generic;

namespace TimetableApp.Models
{
    public class TimetableGridRow
    {
        public int Day { get; set; }
        public int Period { get; set; }
        public string DayName { get; set; } = "";
        public string TimeRange { get; set; } = "";
        // Key: Section (ClassSection Name), Value: Assigned cell
        public Dictionary<string, TimetableCell> SectionCells { get; set; } = new Dictionary<string, TimetableCell>();
    }
}
