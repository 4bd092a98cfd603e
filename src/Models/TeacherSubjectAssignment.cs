/*
 * Holds one subject row in a teacher's assignment form and passes every edit upward. Changing
 * IsAssigned or AssignedClassesText raises a property change and then calls Recalculate, which
 * hands the object to OnChangedCallback. Nothing in this class computes CalculatedPeriods, so a
 * new value can only come from whoever owns that callback. AssignedClasses turns the free-text
 * class list into normalised names each time it is read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace TimetableApp.Models
{
    public class TeacherSubjectAssignment : INotifyPropertyChanged
    {
        private string _subjectName = "";
        private string _subjectShortName = "";
        private int _subjectId;
        private bool _isAssigned;
        private string _assignedClassesText = "";
        private int _calculatedPeriods;

        public int SubjectId
        {
            get => _subjectId;
            set { _subjectId = value; OnPropertyChanged(); }
        }

        public string SubjectName
        {
            get => _subjectName;
            set { _subjectName = value; OnPropertyChanged(); }
        }

        public string SubjectShortName
        {
            get => _subjectShortName;
            set { _subjectShortName = value; OnPropertyChanged(); }
        }

        public bool IsAssigned
        {
            get => _isAssigned;
            set
            {
                _isAssigned = value;
                OnPropertyChanged();
                // Runs after OnPropertyChanged, so the callback already sees the new value. It
                // fires even when the same value is written again.
                Recalculate();
            }
        }

        public string AssignedClassesText
        {
            get => _assignedClassesText;
            set
            {
                _assignedClassesText = value;
                OnPropertyChanged();
                Recalculate();
            }
        }

        /// <summary>
        /// Rebuilt on every read, so callers get a new list each time and changes made to that list
        /// are lost. It splits on comma, space, semicolon or the Ethiopic comma, trims, upper-cases
        /// with the invariant culture and drops duplicates: "7a, 7B;7a" gives ["7A", "7B"].
        /// </summary>
        public List<string> AssignedClasses
        {
            get
            {
                if (string.IsNullOrWhiteSpace(AssignedClassesText))
                    return new List<string>();
                return AssignedClassesText.Split(new[] { ',', ' ', '፣', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim().ToUpperInvariant())
                    .Distinct()
                    .ToList();
            }
        }

        public int CalculatedPeriods
        {
            get => _calculatedPeriods;
            set { _calculatedPeriods = value; OnPropertyChanged(); }
        }

        public Action<TeacherSubjectAssignment>? OnChangedCallback { get; set; }

        public void Recalculate()
        {
            // With no callback set, an edit leaves CalculatedPeriods unchanged.
            OnChangedCallback?.Invoke(this);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
