/*
 * One cell of a class timetable grid, keeping short display text and full names side by side.
 */
namespace TimetableApp.Models
{
    public class TimetableCell
    {
        public string TeacherCode { get; set; } = "";
        public string SubjectShortName { get; set; } = "";
        public string TeacherName { get; set; } = "";
        public string SubjectFullName { get; set; } = "";
        public bool IsConflict { get; set; }

        /// <summary>
        /// Blank whenever TeacherCode is empty, even if a subject is set.
        /// </summary>
        public string FormattedCell => !string.IsNullOrEmpty(TeacherCode) 
            ? $"{SubjectShortName} {TeacherCode}" 
            : "";
    }
}
