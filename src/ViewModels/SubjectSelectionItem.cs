/*
 * Wraps a Subject with an IsSelected flag. A change to the flag notifies bound views through
 * PropertyChanged and then runs the optional OnChanged callback, so an owner can react to the new
 * selection.
 */
using TimetableApp.Models;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TimetableApp.ViewModels
{
    public class SubjectSelectionItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        public Subject Subject { get; set; }
        public Action OnChanged { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the current value again raises nothing, so the callback runs only on a
                // real change.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                    // The callback runs after the field is updated and the event is raised, so it
                    // sees the new value.
                    OnChanged?.Invoke();
                }
            }
        }

        public SubjectSelectionItem(Subject subject, bool isSelected, Action onChanged = null)
        {
            Subject = subject;
            // The constructor sets the field rather than the property, so the initial value
            // neither raises PropertyChanged nor calls onChanged.
            _isSelected = isSelected;
            OnChanged = onChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
}
