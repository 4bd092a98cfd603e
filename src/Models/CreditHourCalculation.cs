/*
 * Holds a teacher's weekly teaching load and derives free preparation periods from it. Setting
 * TotalCreditHours refills PreparationPeriods as 35 minus the total, unless the manual override is
 * on. Setting Formula turns that override on, so the order in which properties are assigned
 * changes the result.
 */
using System;
using System.ComponentModel;

namespace TimetableApp.Models
{
    public class CreditHourCalculation : INotifyPropertyChanged
    {
        public int TeacherId { get; set; }
        public string TeacherName { get; set; } = "";
        public string TeacherCode { get; set; } = "";

        /// <summary>
        /// NumberOfClasses and HoursPerClass are only stored and announced; TotalCreditHours is not
        /// computed from them here.
        /// </summary>
        private int _numberOfClasses;
        public int NumberOfClasses
        {
            get => _numberOfClasses;
            set { _numberOfClasses = value; OnPropertyChanged(nameof(NumberOfClasses)); }
        }

        private int _hoursPerClass;
        public int HoursPerClass
        {
            get => _hoursPerClass;
            set { _hoursPerClass = value; OnPropertyChanged(nameof(HoursPerClass)); }
        }

        private int _totalCreditHours;
        public int TotalCreditHours
        {
            get => _totalCreditHours;
            set
            {
                _totalCreditHours = value;
                OnPropertyChanged(nameof(TotalCreditHours));
                // A total of 28 hours leaves 7 preparation periods, and 40 hours gives 0 rather
                // than -5. With the override on, PreparationPeriods keeps whatever value it held.
                if (!_isManualOverride) PreparationPeriods = Math.Max(0, 35 - value);
            }
        }

        private int _preparationPeriods;
        public int PreparationPeriods
        {
            get => _preparationPeriods;
            set { _preparationPeriods = value; OnPropertyChanged(nameof(PreparationPeriods)); }
        }

        private string _formula = "";
        public string Formula
        {
            get => _formula;
            set
            {
                _formula = value;
                // Writes the field directly, so no IsManualOverride change is raised. Any
                // TotalCreditHours set after this no longer updates PreparationPeriods.
                _isManualOverride = true;
                OnPropertyChanged(nameof(Formula));
            }
        }

        private bool _isManualOverride;
        public bool IsManualOverride
        {
            get => _isManualOverride;
            set { _isManualOverride = value; OnPropertyChanged(nameof(IsManualOverride)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
