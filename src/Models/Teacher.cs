/*
 * A teacher record for the timetabling model that raises PropertyChanged so bound views can
 * update. Name and TeacherCode feed DisplayName. AssignedClasses can be replaced directly or set
 * through AssignedClassesString, which parses free text into a normalized list, and these setters
 * also announce the display properties derived from them. SubjectClassMap, AvailableSlots and
 * CurrentCreditHours are plain auto-properties that raise no notification.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TimetableApp.Models
{
    public class Teacher : INotifyPropertyChanged
    {
        public int Id { get; set; }

        private string _name = "";
        [Required]
        public string Name
        {
            get => _name;
            // DisplayName is computed from this value, so it is announced as well.
            set { _name = value; OnPropertyChanged(); OnPropertyChanged(nameof(DisplayName)); }
        }

        private string _teacherCode = "";
        [Required]
        public string TeacherCode
        {
            get => _teacherCode;
            set { _teacherCode = value; OnPropertyChanged(); OnPropertyChanged(nameof(DisplayName)); }
        }

        /// <summary>
        /// New teachers start at 30.
        /// </summary>
        private int _maxCreditHours = 30;
        public int MaxCreditHours
        {
            get => _maxCreditHours;
            set { _maxCreditHours = value; OnPropertyChanged(); }
        }

        private List<int> _subjectIds = new List<int>();
        /// <summary>
        /// Only assigning a new list notifies; adding to or removing from the existing list raises
        /// nothing.
        /// </summary>
        public List<int> SubjectIds
        {
            get => _subjectIds;
            set { _subjectIds = value; OnPropertyChanged(); }
        }

        private List<string> _assignedClasses = new List<string>();
        public List<string> AssignedClasses
        {
            get => _assignedClasses;
            // Notifies both derived strings, since each is computed from this list on every read.
            set { _assignedClasses = value; OnPropertyChanged(); OnPropertyChanged(nameof(AssignedClassesDisplay)); OnPropertyChanged(nameof(AssignedClassesString)); }
        }

        public string DisplayName => $"[{TeacherCode}] {Name}";

        /// <summary>
        /// A null or empty list shows "All Classes", while AssignedClassesString returns "" for the
        /// same state.
        /// </summary>
        public string AssignedClassesDisplay => AssignedClasses == null || !AssignedClasses.Any() ? "All Classes" : string.Join(", ", AssignedClasses);

        /// <summary>
        /// Comma-separated string of section IDs, mapped to the AssignedClasses list.
        /// </summary>
        public string AssignedClassesString
        {
            get => AssignedClasses != null ? string.Join(", ", AssignedClasses) : "";
            set
            {
                // A null value is ignored and the current list kept.
                if (value != null)
                {
                    // Splits on comma, space, the '፣' character and semicolon, then trims,
                    // upper-cases and removes duplicates. For example, "9a, 9B;9a" gives
                    // ["9A","9B"], and assigning through the AssignedClasses setter raises its own
                    // notifications.
                    AssignedClasses = value.Split(new[] { ',', ' ', '፣', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                                           .Select(s => s.Trim().ToUpperInvariant())
                                           .Distinct()
                                           .ToList();
                    OnPropertyChanged(nameof(AssignedClasses));
                    OnPropertyChanged(nameof(AssignedClassesDisplay));
                }
            }
        }

        /// <summary>
        /// Mapping of subject ID to the list of allowed section IDs.
        /// </summary>
        public Dictionary<int, List<string>> SubjectClassMap { get; set; } = new Dictionary<int, List<string>>();

        public List<TimeSlot> AvailableSlots { get; set; } = new List<TimeSlot>();
        public int CurrentCreditHours { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
        public void OnPropertyChanged([CallerMemberName] string? propName = null)
        {
            // The property name comes from CallerMemberName when omitted, which is the setter's
            // property.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
