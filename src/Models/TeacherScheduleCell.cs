/*
 * One slot in a teacher's week. DisplayText shows the class and subject when IsTeaching is true,
 * and otherwise a fixed preparation label, whatever names are stored.
 */
namespace TimetableApp.Models
{
    public class TeacherScheduleCell
    {
        public int Day { get; set; }
        public int Period { get; set; }
        public string TimeRange { get; set; } = "";
        public bool IsTeaching { get; set; }
        public string ClassSectionName { get; set; } = "";
        public string SubjectName { get; set; } = "";
        public string DisplayText => IsTeaching 
            ? $"{ClassSectionName} - {SubjectName}" 
            : "Preparation / ነጻ";
    }
}
