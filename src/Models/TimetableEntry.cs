/*
 * Records one scheduled lesson. It references the teacher, subject, class section and time slot by
 * id, and also keeps copies of their names, times, day and period so the entry can be shown
 * without looking those up. Nothing here keeps the copies in step with the ids.
 */
namespace TimetableApp.Models
{
    public class TimetableEntry
    {
        public int Id { get; set; }
        public int AcademicYear { get; set; } = 2019;
        public int TeacherId { get; set; }
        public string TeacherCode { get; set; } = "";
        public string TeacherName { get; set; } = "";
        public int SubjectId { get; set; }
        public string SubjectName { get; set; } = "";
        public string SubjectShortName { get; set; } = "";
        public int ClassSectionId { get; set; }
        public string ClassSectionName { get; set; } = "";
        public int TimeSlotId { get; set; }
        public string StartTime { get; set; } = "";
        public string EndTime { get; set; } = "";
        public bool IsManualOverride { get; set; }
        public int Day { get; set; } = 0;
        public int Period { get; set; } = 0;
    }
}
