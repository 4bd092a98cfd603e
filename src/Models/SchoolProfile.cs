/*
 * Keeps the school's editable profile in memory and raises PropertyChanged whenever a field is
 * set, so bound views refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TimetableApp.Models;

public class SchoolProfile : INotifyPropertyChanged
{
    private string _schoolName    = "Primary & Middle School";
    private string _academicYear  = "2019 ዓ.ም";
    private string _motto         = "Automated Timetable Management System";
    private string _websiteUrl    = "https://timetable.example/class-time-management-system";
    private string _contactPhone  = "";

    /// <summary>
    /// Each setter stores the value and raises the event every time, even when it equals the old
    /// value, with no validation.
    /// </summary>
    public string SchoolName   { get => _schoolName;   set { _schoolName   = value; OnPropertyChanged(); } }
    public string AcademicYear { get => _academicYear; set { _academicYear = value; OnPropertyChanged(); } }
    public string Motto        { get => _motto;        set { _motto        = value; OnPropertyChanged(); } }
    public string WebsiteUrl   { get => _websiteUrl;   set { _websiteUrl   = value; OnPropertyChanged(); } }
    public string ContactPhone { get => _contactPhone; set { _contactPhone = value; OnPropertyChanged(); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter reports itself without
    /// a string literal.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
}
