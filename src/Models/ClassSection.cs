/*
 * Holds one class section: a display name, a grade number, a section label and a student count.
 * Every property set except Id raises a change notification.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace TimetableApp.Models
{
    public class ClassSection : INotifyPropertyChanged
    {
        public int Id { get; set; }
        
        private string _name = "";
        [Required]
        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }
        
        /// <summary>
        /// New sections start as grade 1, section "A", with 35 students. Nothing here checks the
        /// grade against the 1 to 12 range that Subject.ParseGrades accepts.
        /// </summary>
        private int _grade = 1;
        public int Grade
        {
            get => _grade;
            set { _grade = value; OnPropertyChanged(nameof(Grade)); }
        }
        
        private string _section = "A";
        public string Section
        {
            get => _section;
            set { _section = value; OnPropertyChanged(nameof(Section)); }
        }
        
        private int _studentCount = 35;
        public int StudentCount
        {
            get => _studentCount;
            set { _studentCount = value; OnPropertyChanged(nameof(StudentCount)); }
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
