/*
 * Acts as the single binding source for the main window. Construction wires the license events and
 * commands, then starts an unawaited load: license refresh, database setup, school profile, the
 * teacher, subject and section lists, and the saved timetable for year 2019. Generation reads
 * fresh rows from the database and runs the solver on a worker thread. It saves the result into
 * TimetableEntries and TeacherCreditHours, then rebuilds the three grade-group DataViews and the
 * per-teacher and per-class views from that shared state. Edit commands persist through the
 * database service first and then patch the observable collections in place. Teacher editing runs
 * from the EditingTeacher setter through the assignment rebuild and load recalculation, and ends
 * in a save that also takes the saved classes away from other teachers who teach the same subject.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TimetableApp.Data;
using TimetableApp.Models;
using TimetableApp.Services;
using TimetableApp.Services.Licensing;

namespace TimetableApp.ViewModels
{
    /// <summary>
    /// Derived properties such as the counts, header and footer texts, and load summary have no
    /// setters of their own, so the code that changes their inputs must raise PropertyChanged for
    /// them by name.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Created by this view model in its constructor and used for every read and write.
        /// InitializeAsync runs on it before any query, inside LoadInitialData.
        /// </summary>
        private readonly PDFCompliantDatabaseService _databaseService;
        private readonly PDFCompliantTimetableGenerator _generator;
        /// <summary>
        /// Holds the shared entitlement singleton. Its LicenseStateChanged event is the only
        /// trigger for re-announcing the four license-derived properties below.
        /// </summary>
        private readonly IEntitlementService _entitlementService;

        /// <summary>
        /// Evaluated on every read, so a binding shows a new value only after the
        /// LicenseStateChanged handler raises the notification.
        /// </summary>
        public bool IsProLicensed => _entitlementService.IsPro;

        /// <summary>
        /// Shows "FREE" or "★ PRO" depending on IsPro.
        /// </summary>
        public string LicenseEditionBadge
        {
            get
            {
                if (!_entitlementService.IsPro)
                    return "FREE";
                return "★ PRO";
            }
        }

        public string LicenseCustomerDisplay => _entitlementService.LicensedCustomerName;

        /// <summary>
        /// The Pro text includes the licensed customer name. Both texts are re-raised together with
        /// the badge whenever the license state changes.
        /// </summary>
        public string LicenseTooltip
        {
            get
            {
                if (!_entitlementService.IsPro)
                    return "Running Free Commercial Edition (Click to upgrade / import Pro license)";
                return $"Pro Edition activated for {_entitlementService.LicensedCustomerName} (Click to view details)";
            }
        }

        /// <summary>
        /// These collections are always cleared and refilled, never replaced, so bound list
        /// controls keep the same instance. The public setters are not used by this class.
        /// </summary>
        public ObservableCollection<Teacher> Teachers { get; set; } = new();
        public ObservableCollection<Subject> Subjects { get; set; } = new();
        public ObservableCollection<ClassSection> ClassSections { get; set; } = new();
        /// <summary>
        /// Holds the in-memory copy of the last generated or loaded timetable. The grade grids, the
        /// teacher and class schedule views, the load-formula reset and both exports all read from
        /// it rather than from the database.
        /// </summary>
        public ObservableCollection<TimetableEntry> TimetableEntries { get; set; } = new();
        /// <summary>
        /// Filled only by a generation that produces entries, not by the startup load. Until the
        /// first generation it stays empty, and ResetTeacherLoadFormulas then only reports that
        /// nothing is there.
        /// </summary>
        public ObservableCollection<CreditHourCalculation> TeacherCreditHours { get; set; } = new();

        // Editing properties
        private Teacher _editingTeacher;
        /// <summary>
        /// Every assignment, including null, rebuilds the subject selection and assignment lists
        /// and recomputes the assigned load. Setting it to null clears both lists and zeroes the
        /// total.
        /// </summary>
        public Teacher EditingTeacher
        {
            get => _editingTeacher;
            set { _editingTeacher = value; OnPropertyChanged(); UpdateSubjectSelectionsForEditingTeacher(); }
        }

        /// <summary>
        /// The first list holds simple per-subject checkboxes built with a no-op callback. The
        /// second holds the assignment rows whose edits trigger load recalculation.
        /// </summary>
        public ObservableCollection<SubjectSelectionItem> AvailableSubjectSelections { get; set; } = new();
        public ObservableCollection<TeacherSubjectAssignment> CurrentTeacherSubjectAssignments { get; set; } = new();

        private int _totalTeacherAssignedHours;
        /// <summary>
        /// The setter also raises TeacherLoadSummary, because the summary text is built from this
        /// value.
        /// </summary>
        public int TotalTeacherAssignedHours
        {
            get => _totalTeacherAssignedHours;
            set { _totalTeacherAssignedHours = value; OnPropertyChanged(); OnPropertyChanged(nameof(TeacherLoadSummary)); }
        }

        /// <summary>
        /// Falls back to 30 as the maximum when no teacher is being edited. For example, 24
        /// assigned periods with a maximum of 30 reads "24 / 30 periods".
        /// </summary>
        public string TeacherLoadSummary => $"{TotalTeacherAssignedHours} / {EditingTeacher?.MaxCreditHours ?? 30} periods";

        private Teacher _selectedTeacher;
        /// <summary>
        /// Changing the selection immediately rebuilds the 35-cell weekly grid for that teacher
        /// from TimetableEntries.
        /// </summary>
        public Teacher SelectedTeacher
        {
            get => _selectedTeacher;
            set { _selectedTeacher = value; OnPropertyChanged(); UpdateTeacherScheduleView(); }
        }

        public ObservableCollection<TeacherScheduleCell> SelectedTeacherSchedule { get; set; } = new();

        private ClassSection _selectedClassSection;
        /// <summary>
        /// Changing the selection rebuilds SelectedClassSchedule from the in-memory entries of that
        /// section only.
        /// </summary>
        public ClassSection SelectedClassSection
        {
            get => _selectedClassSection;
            set { _selectedClassSection = value; OnPropertyChanged(); UpdateClassScheduleView(); }
        }
        public ObservableCollection<TimetableEntry> SelectedClassSchedule { get; set; } = new();

        // Form properties
        private int _newClassGrade = 1;
        /// <summary>
        /// Default values for the add-section form. AddClassSectionAsync normalises the letter and
        /// replaces a non-positive student count with 35.
        /// </summary>
        public int NewClassGrade { get => _newClassGrade; set { _newClassGrade = value; OnPropertyChanged(); } }

        private string _newClassSectionLetter = "C";
        public string NewClassSectionLetter { get => _newClassSectionLetter; set { _newClassSectionLetter = value; OnPropertyChanged(); } }

        private int _newClassStudentCount = 35;
        public int NewClassStudentCount { get => _newClassStudentCount; set { _newClassStudentCount = value; OnPropertyChanged(); } }

        // Manageable Editing properties
        private ClassSection _editingClassSection;
        /// <summary>
        /// Has no side effects. The save and delete section commands act on whatever object this
        /// holds, which is usually an item of ClassSections edited in place through bindings.
        /// </summary>
        public ClassSection EditingClassSection
        {
            get => _editingClassSection;
            set { _editingClassSection = value; OnPropertyChanged(); }
        }

        private Subject _editingSubject;
        public Subject EditingSubject
        {
            get => _editingSubject;
            set { _editingSubject = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Default values for the add-subject form. After a subject is added successfully they are
        /// reset to an empty name and short name, 2 periods and "1-8".
        /// </summary>
        private string _newSubjectName = "";
        public string NewSubjectName { get => _newSubjectName; set { _newSubjectName = value; OnPropertyChanged(); } }

        private string _newSubjectShortName = "";
        public string NewSubjectShortName { get => _newSubjectShortName; set { _newSubjectShortName = value; OnPropertyChanged(); } }

        private int _newSubjectPeriods = 2;
        public int NewSubjectPeriods { get => _newSubjectPeriods; set { _newSubjectPeriods = value; OnPropertyChanged(); } }

        private string _newSubjectGrades = "1-8";
        public string NewSubjectGrades { get => _newSubjectGrades; set { _newSubjectGrades = value; OnPropertyChanged(); } }

        // View Mode DataViews
        private DataView _grade1to3DataView;
        /// <summary>
        /// Each DataView wraps a table built by CreateTimetableDataTable. A view is replaced only
        /// when its grade group has at least one section, so an empty group keeps its previous
        /// view.
        /// </summary>
        public DataView Grade1to3DataView { get => _grade1to3DataView; set { _grade1to3DataView = value; OnPropertyChanged(); } }

        private DataView _grade4to8DataView;
        public DataView Grade4to8DataView { get => _grade4to8DataView; set { _grade4to8DataView = value; OnPropertyChanged(); } }

        private DataView _masterDataView;
        public DataView MasterDataView { get => _masterDataView; set { _masterDataView = value; OnPropertyChanged(); } }

        /// <summary>
        /// Set to true for the whole of seeding and of generation, and set back to false in their
        /// finally blocks. During seeding, the inner generation clears it before the seed finishes.
        /// </summary>
        private bool _isGenerating;
        public bool IsGenerating { get => _isGenerating; set { _isGenerating = value; OnPropertyChanged(); } }

        private int _totalScheduled;
        public int TotalScheduled { get => _totalScheduled; set { _totalScheduled = value; OnPropertyChanged(); } }

        private int _totalConflicts;
        public int TotalConflicts { get => _totalConflicts; set { _totalConflicts = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasZeroConflicts)); } }

        private string _statusMessage = "Ready. Click 'Generate Timetable' or 'Seed 2019 E.C. Data'.";
        public string StatusMessage { get => _statusMessage; set { _statusMessage = value; OnPropertyChanged(); } }

        /// <summary>
        /// The expected values are "Grade1to3" and "Grade4to8". Any other value is treated as all
        /// grades when the PDF export picks its label.
        /// </summary>
        private string _activeViewMode = "Grade1to3";
        public string ActiveViewMode { get => _activeViewMode; set { _activeViewMode = value; OnPropertyChanged(); } }

        private SchoolProfile _currentSchoolProfile = new SchoolProfile();
        /// <summary>
        /// Replacing the profile also raises the header and footer texts. Edits made through
        /// bindings change the existing object and do not run this setter, which is why the load
        /// and save methods raise those names by hand.
        /// </summary>
        public SchoolProfile CurrentSchoolProfile
        {
            get => _currentSchoolProfile;
            set { _currentSchoolProfile = value; OnPropertyChanged(); OnPropertyChanged(nameof(SystemFooterText)); OnPropertyChanged(nameof(SystemHeaderText)); }
        }

        /// <summary>
        /// Both texts tolerate a null profile or null fields by substituting fixed default strings.
        /// </summary>
        public string SystemHeaderText => CurrentSchoolProfile?.SchoolName ?? "Primary & Middle School";
        public string SystemFooterText => (CurrentSchoolProfile?.SchoolName ?? "School") + " (" + (CurrentSchoolProfile?.AcademicYear ?? "2019 ዓ.ም") + ") • Timetable Management System v1.0 • Developed by Jordan Sample";

        private int _selectedTabIndex;
        /// <summary>
        /// Raises the notification only on a real change, so repeated navigation to the tab that is
        /// already open causes no update.
        /// </summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                if (_selectedTabIndex != value)
                {
                    _selectedTabIndex = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// These values are computed on read and are announced whenever their collection changes.
        /// </summary>
        public int TotalTeachersCount => Teachers.Count;
        public int TotalClassSectionsCount => ClassSections.Count;
        public int TotalSubjectsCount => Subjects.Count;
        /// <summary>
        /// Re-announced whenever TotalConflicts is set.
        /// </summary>
        public bool HasZeroConflicts => TotalConflicts == 0;

        public ICommand NavigateToTabCommand { get; }
        public ICommand GenerateTimetableCommand { get; }
        public ICommand SeedPhotoDataCommand { get; }
        public ICommand ExportExcelCommand { get; }
        public ICommand AddTeacherCommand { get; }
        public ICommand AddClassCommand { get; }
        public ICommand SaveClassSectionCommand { get; }
        public ICommand DeleteClassSectionCommand { get; }
        public ICommand SaveAllClassSectionsCommand { get; }
        public ICommand AddSubjectCommand { get; }
        public ICommand SaveSubjectCommand { get; }
        public ICommand DeleteSubjectCommand { get; }
        public ICommand SaveAllSubjectsCommand { get; }
        public ICommand SwitchViewModeCommand { get; }
        public ICommand SaveTeacherCommand { get; }
        public ICommand DeleteTeacherCommand { get; }
        public ICommand SaveAllTeachersCommand { get; }
        public ICommand ResetTeacherLoadFormulasCommand { get; }
        public ICommand SaveSchoolProfileCommand { get; }
        public ICommand CheckForUpdatesCommand { get; }
        public ICommand OpenLicenseManagementCommand { get; }
        public ICommand ExportPdfCommand { get; }

        /// <summary>
        /// Creates the services, subscribes to license and list changes, builds all commands, and
        /// then starts the data load without waiting for it. The constructor returns before any
        /// data is present.
        /// </summary>
        public MainViewModel()
        {
            _databaseService = new PDFCompliantDatabaseService();
            _generator = new PDFCompliantTimetableGenerator();
            _entitlementService = EntitlementService.Instance;
            // The lambda keeps this view model subscribed to the singleton for as long as the
            // singleton lives.
            _entitlementService.LicenseStateChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(IsProLicensed));
                OnPropertyChanged(nameof(LicenseEditionBadge));
                OnPropertyChanged(nameof(LicenseCustomerDisplay));
                OnPropertyChanged(nameof(LicenseTooltip));
            };

            // The parameter is turned into text and parsed, so both an integer and a numeric
            // string from XAML select a tab. A null or non-numeric parameter is ignored.
            NavigateToTabCommand = new RelayCommandParam(tabIdx =>
            {
                if (int.TryParse(tabIdx?.ToString(), out int idx))
                {
                    SelectedTabIndex = idx;
                }
            });

            // Each async method behind these commands catches its own exceptions around its main
            // work, so nothing escapes into the command.
            GenerateTimetableCommand = new RelayCommand(async () => await GenerateTimetableAsync());
            SeedPhotoDataCommand = new RelayCommand(async () => await SeedPhotoDataAsync());
            ExportExcelCommand = new RelayCommand(ExportToExcel);
            ExportPdfCommand = new RelayCommand(ExportToPdf);
            OpenLicenseManagementCommand = new RelayCommand(OpenLicenseManagement);
            AddTeacherCommand = new RelayCommand(AddTeacher);
            AddClassCommand = new RelayCommand(async () => await AddClassSectionAsync());
            SaveClassSectionCommand = new RelayCommand(async () => await SaveEditingClassSectionAsync());
            DeleteClassSectionCommand = new RelayCommand(async () => await DeleteClassSectionAsync());
            SaveAllClassSectionsCommand = new RelayCommand(async () => await SaveAllClassSectionsAsync());
            AddSubjectCommand = new RelayCommand(async () => await AddSubjectAsync());
            SaveSubjectCommand = new RelayCommand(async () => await SaveEditingSubjectAsync());
            DeleteSubjectCommand = new RelayCommand(async () => await DeleteEditingSubjectAsync());
            SaveAllSubjectsCommand = new RelayCommand(async () => await SaveAllSubjectsAsync());
            // A null parameter falls back to "Grade1to3". Any other string is stored unchecked.
            SwitchViewModeCommand = new RelayCommandParam(mode => ActiveViewMode = mode?.ToString() ?? "Grade1to3");
            SaveTeacherCommand = new RelayCommand(async () => await SaveEditingTeacherAsync());
            DeleteTeacherCommand = new RelayCommand(async () => await DeleteEditingTeacherAsync());
            SaveAllTeachersCommand = new RelayCommand(async () => await SaveAllTeachersAsync());
            ResetTeacherLoadFormulasCommand = new RelayCommand(ResetTeacherLoadFormulas);
            SaveSchoolProfileCommand = new RelayCommand(async () => await SaveSchoolProfileAsync());
            CheckForUpdatesCommand = new RelayCommand(async () => await CheckForUpdatesAsync());

            Teachers.CollectionChanged += (s, e) => OnPropertyChanged(nameof(TotalTeachersCount));
            ClassSections.CollectionChanged += (s, e) => OnPropertyChanged(nameof(TotalClassSectionsCount));
            Subjects.CollectionChanged += (s, e) => OnPropertyChanged(nameof(TotalSubjectsCount));

            // The load is fired and forgotten because a constructor cannot await. Bindings fill in
            // as each awaited step completes.
            LoadInitialData();
        }

        /// <summary>
        /// The order matters. The license refresh comes first, then the database is initialised
        /// before any query. The profile decides the starting tab. The lists must be loaded before
        /// BuildDataTables, because the grids take their columns from ClassSections.
        /// </summary>
        private async void LoadInitialData()
        {
            try
            {
                await _entitlementService.RefreshLicenseAsync();
                await _databaseService.InitializeAsync();
                CurrentSchoolProfile = await _databaseService.GetSchoolProfileAsync();

                // A profile that has never been saved with the configured flag sends the user to
                // the settings tab at index 5 on startup.
                if (!await _databaseService.IsSchoolProfileConfiguredAsync())
                {
                    SelectedTabIndex = 5; // Navigate to School User Settings
                    StatusMessage = "Welcome! Please customize your School Profile and click 'Save School Profile' to get started.";
                }
                else
                {
                    SelectedTabIndex = 0;
                }

                OnPropertyChanged(nameof(CurrentSchoolProfile));
                OnPropertyChanged(nameof(SystemFooterText));
                OnPropertyChanged(nameof(SystemHeaderText));
                await RefreshDataListsAsync();

                // Loads the saved entries for year 2019 and rebuilds the grids and the selected
                // teacher and class schedules from them. When none exist, the collection and the
                // grids stay empty until a timetable is generated. TeacherCreditHours is not
                // rebuilt here.
                var entries = await _databaseService.GetTimetableEntriesAsync(2019);
                if (entries.Any())
                {
                    TimetableEntries.Clear();
                    foreach (var e in entries) TimetableEntries.Add(e);
                    TotalScheduled = entries.Count;
                    BuildDataTables();
                    UpdateTeacherScheduleView();
                    UpdateClassScheduleView();
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Error loading data: " + ex.Message;
            }
        }

        /// <summary>
        /// Each list is cleared and refilled from the database. Subjects are filled before
        /// EditingTeacher is defaulted, so the assignment rows built by its setter use the fresh
        /// subjects. Selections are set to the first item of the refilled lists, so none is left
        /// holding an object from before the refresh.
        /// </summary>
        private async Task RefreshDataListsAsync()
        {
            Teachers.Clear();
            foreach (var t in await _databaseService.GetTeachersAsync()) Teachers.Add(t);

            Subjects.Clear();
            foreach (var s in await _databaseService.GetSubjectsAsync()) Subjects.Add(s);

            ClassSections.Clear();
            foreach (var c in await _databaseService.GetClassSectionsAsync()) ClassSections.Add(c);

            if (Teachers.Any()) SelectedTeacher = Teachers.First();
            if (Teachers.Any()) EditingTeacher = Teachers.First();
            if (ClassSections.Any()) SelectedClassSection = ClassSections.First();
            if (ClassSections.Any()) EditingClassSection = ClassSections.First();
            if (Subjects.Any()) EditingSubject = Subjects.First();

            OnPropertyChanged(nameof(TotalTeachersCount));
            OnPropertyChanged(nameof(TotalClassSectionsCount));
            OnPropertyChanged(nameof(TotalSubjectsCount));
            OnPropertyChanged(nameof(HasZeroConflicts));
        }

        /// <summary>
        /// Forces a reseed, reloads the lists so the collections match the seeded rows, and then
        /// generates a timetable from them.
        /// </summary>
        public async Task SeedPhotoDataAsync()
        {
            try
            {
                IsGenerating = true;
                StatusMessage = "Loading authentic 2019 E.C. curriculum and teacher allocation...";

                var seeder = new TimetableApp.Services.MockDataSeeder(_databaseService);
                await seeder.SeedMockDataAsync(forceReset: true);

                await RefreshDataListsAsync();
                // GenerateTimetableAsync handles its own failures. The message below therefore
                // keeps the status generation left behind, a failure notice included.
                await GenerateTimetableAsync();

                StatusMessage = "2019 E.C. School Data successfully loaded. " + StatusMessage;
            }
            catch (Exception ex)
            {
                StatusMessage = "Error loading data: " + ex.Message;
                MessageBox.Show("Error seeding data: " + ex.Message);
            }
            finally
            {
                IsGenerating = false;
            }
        }

        /// <summary>
        /// Generation always reads teachers, subjects, sections and time slots from the database,
        /// not from the observable collections. Edits that have not been saved therefore play no
        /// part in the result.
        /// </summary>
        public async Task GenerateTimetableAsync()
        {
            try
            {
                IsGenerating = true;
                StatusMessage = "Generating collision-free timetable with Min-Conflicts solver...";

                var teachers = await _databaseService.GetTeachersAsync();
                var subjects = await _databaseService.GetSubjectsAsync();
                var classSections = await _databaseService.GetClassSectionsAsync();
                var timeSlots = await _databaseService.GetTimeSlotsAsync();

                // With no teachers or no sections the solver is not run, and the current timetable
                // views stay as they were.
                if (!teachers.Any() || !classSections.Any())
                {
                    StatusMessage = "No teachers or classes found. Click 'Load Data' first.";
                    return;
                }

                // The solver runs on a thread-pool thread to keep the window responsive. The await
                // resumes on the UI context, where the collections and views are updated.
                var result = await Task.Run(() => _generator.GenerateTimetable(teachers, subjects, classSections, timeSlots, 2019, false));

                // A result that produced any entries is kept and saved even when Success is false.
                // Only a result that is both unsuccessful and empty takes the failure branch.
                if (result.Success || result.Timetable.Any())
                {
                    // The saved timetable is persisted before the in-memory collections are
                    // replaced. If saving throws, the previous entries and views stay on screen.
                    await _databaseService.SaveTimetableEntriesBulkAsync(result.Timetable, 2019);

                    TimetableEntries.Clear();
                    foreach (var e in result.Timetable) TimetableEntries.Add(e);

                    TeacherCreditHours.Clear();
                    // Credit rows are ordered by numeric teacher code, and codes that do not parse
                    // sort as 999. For example, codes "2", "10" and "X" come out in the order 2,
                    // 10, X.
                    foreach (var ch in result.CreditHours.Values.OrderBy(c => int.TryParse(c.TeacherCode, out var num) ? num : 999)) TeacherCreditHours.Add(ch);

                    TotalScheduled = result.Timetable.Count;
                    TotalConflicts = result.Conflicts.Count;

                    BuildDataTables();
                    UpdateTeacherScheduleView();
                    UpdateClassScheduleView();

                    // The summary compares scheduled entries with the solver's expected total and
                    // rounds the execution time to whole milliseconds.
                    StatusMessage = $"Timetable Generated: {TotalScheduled}/{result.TotalExpectedPeriods} periods scheduled | {TotalConflicts} conflicts | Completed in {result.ExecutionTimeMs:F0} ms";
                }
                else
                {
                    // In the failure branch the existing TimetableEntries, credit hours and grids
                    // are left untouched. At most the first five conflict messages are shown in
                    // the dialog.
                    TotalConflicts = result.Conflicts.Count;
                    var message = "Timetable generation had issues:\n" + string.Join("\n", result.Conflicts.Take(5));
                    StatusMessage = "Generation failed: " + result.Conflicts.FirstOrDefault();
                    MessageBox.Show(message, "Generation Notice");
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Error generating timetable: " + ex.Message;
                MessageBox.Show("Error generating timetable: " + ex.Message);
            }
            finally
            {
                IsGenerating = false;
            }
        }

        /// <summary>
        /// Builds three grids from the same entry snapshot: grades 1–3, grades 4–8, and all
        /// sections. Within each grid, sections are ordered by grade and then by section string.
        /// Sections with grades outside 1–8 appear only in the master grid.
        /// </summary>
        private void BuildDataTables()
        {
            var entries = TimetableEntries.ToList();
            var sections = ClassSections.ToList();

            var g13Sections = sections.Where(c => c.Grade >= 1 && c.Grade <= 3).OrderBy(c => c.Grade).ThenBy(c => c.Section).ToList();
            if (g13Sections.Any())
            {
                var dt = CreateTimetableDataTable(g13Sections, entries);
                Grade1to3DataView = dt.DefaultView;
            }

            var g48Sections = sections.Where(c => c.Grade >= 4 && c.Grade <= 8).OrderBy(c => c.Grade).ThenBy(c => c.Section).ToList();
            if (g48Sections.Any())
            {
                var dt = CreateTimetableDataTable(g48Sections, entries);
                Grade4to8DataView = dt.DefaultView;
            }

            var allSections = sections.OrderBy(c => c.Grade).ThenBy(c => c.Section).ToList();
            if (allSections.Any())
            {
                var dt = CreateTimetableDataTable(allSections, entries);
                MasterDataView = dt.DefaultView;
            }
        }

        /// <summary>
        /// The table has Date, Time and No columns, then two columns per section. The first is
        /// named after the section and holds the subject short name. The second is "cod_" plus the
        /// section name and holds the teacher code. Section names must be distinct, because
        /// DataTable rejects duplicate column names.
        /// </summary>
        private DataTable CreateTimetableDataTable(List<ClassSection> sections, List<TimetableEntry> entries)
        {
            var dt = new DataTable();
            dt.Columns.Add("Date", typeof(string));
            dt.Columns.Add("Time", typeof(string));
            dt.Columns.Add("No", typeof(string));

            foreach (var sec in sections)
            {
                dt.Columns.Add(sec.Name, typeof(string));
                dt.Columns.Add("cod_" + sec.Name, typeof(string));
            }

            // Keys are (section id, day, period). If several entries share a slot, only the first
            // one is shown.
            var lookup = entries.GroupBy(e => (e.ClassSectionId, e.Day, e.Period))
                                .ToDictionary(g => g.Key, g => g.First());

            // Days are indexed 0 to 4 from Monday, and periods run from 1 to 7, which gives 35
            // rows per table. Any entry with a day or period outside these ranges never appears in
            // the grid.
            var dayNames = new string[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday" };
            var dailySlots = SchoolTimeSlots.DailySlots;

            for (int d = 0; d < 5; d++)
            {
                for (int p = 1; p <= 7; p++)
                {
                    var row = dt.NewRow();
                    row["Date"] = dayNames[d];
                    // Period p uses DailySlots[p - 1]. For example, period 3 shows the third
                    // slot's start and end times. Periods beyond the slot list get an empty time.
                    row["Time"] = p <= dailySlots.Count ? $"{dailySlots[p - 1].Start}-{dailySlots[p - 1].End}" : "";
                    row["No"] = p.ToString();

                    foreach (var sec in sections)
                    {
                        // A slot with no entry gets empty strings rather than DBNull, so the grid
                        // cells render blank.
                        if (lookup.TryGetValue((sec.Id, d, p), out var entry))
                        {
                            row[sec.Name] = entry.SubjectShortName;
                            row["cod_" + sec.Name] = entry.TeacherCode;
                        }
                        else
                        {
                            row[sec.Name] = "";
                            row["cod_" + sec.Name] = "";
                        }
                    }
                    dt.Rows.Add(row);
                }
            }
            return dt;
        }

        /// <summary>
        /// Always produces 35 cells in day-major order, one for every day and period, including
        /// free periods. A fixed-layout view can then bind by position.
        /// </summary>
        private void UpdateTeacherScheduleView()
        {
            SelectedTeacherSchedule.Clear();
            if (SelectedTeacher == null) return;

            // If a teacher has two entries in the same slot, the dictionary keeps only the first.
            var teacherEntries = TimetableEntries.Where(e => e.TeacherId == SelectedTeacher.Id)
                                                 .GroupBy(e => (e.Day, e.Period))
                                                 .ToDictionary(g => g.Key, g => g.First());

            var dailySlots = SchoolTimeSlots.DailySlots;

            for (int d = 0; d < 5; d++)
            {
                for (int p = 1; p <= 7; p++)
                {
                    var timeRange = p <= dailySlots.Count ? $"{dailySlots[p - 1].Start}-{dailySlots[p - 1].End}" : "";
                    if (teacherEntries.TryGetValue((d, p), out var entry))
                    {
                        SelectedTeacherSchedule.Add(new TeacherScheduleCell
                        {
                            Day = d,
                            Period = p,
                            TimeRange = timeRange,
                            IsTeaching = true,
                            ClassSectionName = entry.ClassSectionName,
                            SubjectName = entry.SubjectShortName
                        });
                    }
                    else
                    {
                        SelectedTeacherSchedule.Add(new TeacherScheduleCell
                        {
                            Day = d,
                            Period = p,
                            TimeRange = timeRange,
                            IsTeaching = false,
                            ClassSectionName = "",
                            SubjectName = ""
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the teacher view, this view contains only the periods that actually have entries,
        /// sorted by day and then by period. Free periods do not appear.
        /// </summary>
        private void UpdateClassScheduleView()
        {
            SelectedClassSchedule.Clear();
            if (SelectedClassSection == null) return;

            var entries = TimetableEntries.Where(e => e.ClassSectionId == SelectedClassSection.Id)
                                          .OrderBy(e => e.Day)
                                          .ThenBy(e => e.Period)
                                          .ToList();

            foreach (var entry in entries)
            {
                SelectedClassSchedule.Add(entry);
            }
        }

        /// <summary>
        /// Exports the in-memory timetable, the sections and the credit hours. It does not read the
        /// database, so what is exported matches what is on screen.
        /// </summary>
        private void ExportToExcel()
        {
            try
            {
                if (!TimetableEntries.Any())
                {
                    System.Windows.MessageBox.Show("Please generate the timetable first before exporting.", "Export");
                    return;
                }

                // The suggested file name carries the current date stamp in yyyyMMdd form. The
                // using block disposes the WinForms dialog.
                using (var sfd = new System.Windows.Forms.SaveFileDialog
                {
                    Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                    FileName = $"School_Timetable_2019_EC_{DateTime.Now:yyyyMMdd}.xlsx",
                    Title = "Export Timetable to Excel"
                })
                {
                    if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // Rebuilds TimeSlot objects from the static daily slots with 1-based
                        // period numbers, so the first slot becomes period 1.
                        var timeSlots = TimetableApp.Models.SchoolTimeSlots.DailySlots
                            .Select((s, i) => new TimetableApp.Models.TimeSlot
                            {
                                Period = i + 1,
                                StartTime = s.Start,
                                EndTime = s.End
                            }).ToList();

                        TimetableApp.Services.ExcelExportService.ExportToExcel(
                            sfd.FileName,
                            TimetableEntries.ToList(),
                            ClassSections.ToList(),
                            timeSlots,
                            TeacherCreditHours.ToList(),
                            CurrentSchoolProfile.SchoolName,
                            CurrentSchoolProfile.AcademicYear);

                        StatusMessage = "Timetable successfully exported to " + sfd.FileName;
                        System.Windows.MessageBox.Show("Timetable successfully exported to Excel!\nFile: " + sfd.FileName, "Export Successful");
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to export: " + ex.Message, "Export Error");
            }
        }

        /// <summary>
        /// The PDF entitlement is checked before anything else, even before checking for data. An
        /// unentitled user may open the license manager, but the export then stops, and it has to
        /// be started again after a license is imported.
        /// </summary>
        private void ExportToPdf()
        {
            try
            {
                if (!_entitlementService.IsEntitled("PdfExport"))
                {
                    var res = MessageBox.Show(
                        "High-Resolution Master PDF Poster Export is an exclusive Pro Commercial Edition feature.\n\nWould you like to open the License Manager to import your Pro license?",
                        "Pro Edition Feature",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);
                        
                    if (res == MessageBoxResult.Yes)
                    {
                        OpenLicenseManagement();
                    }
                    return;
                }

                if (!TimetableEntries.Any())
                {
                    MessageBox.Show("Please generate the timetable first before exporting.", "Export PDF");
                    return;
                }

                using (var sfd = new System.Windows.Forms.SaveFileDialog
                {
                    Filter = "PDF Document (*.pdf)|*.pdf",
                    FileName = $"School_Master_Timetable_2019_EC_{DateTime.Now:yyyyMMdd}.pdf",
                    Title = "Export Master Timetable to PDF (Pro Edition)"
                })
                {
                    if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // The label passed to the PDF is chosen from ActiveViewMode: "Grade1to3"
                        // gives Grades 1-3, "Grade4to8" gives Grades 4-8, and anything else gives
                        // Grades 1-8. The full entry and section lists are passed either way.
                        var pdfService = new PdfExportService(_entitlementService);
                        pdfService.ExportTimetableToPdf(
                            sfd.FileName,
                            CurrentSchoolProfile.SchoolName,
                            CurrentSchoolProfile.AcademicYear,
                            TimetableEntries.ToList(),
                            ClassSections.ToList(),
                            ActiveViewMode == "Grade1to3" ? "Grades 1-3" :
                            (ActiveViewMode == "Grade4to8" ? "Grades 4-8" : "Grades 1-8"));

                        StatusMessage = $"Master Timetable exported to PDF: {Path.GetFileName(sfd.FileName)}";
                        MessageBox.Show($"Master Timetable PDF exported successfully!\nFile: {sfd.FileName}", "Export PDF", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "PDF export error: " + ex.Message;
                MessageBox.Show("Error exporting PDF: " + ex.Message, "Export PDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the license window modally, owned by the application's main window when one
        /// exists. Control returns here only after the window closes.
        /// </summary>
        private void OpenLicenseManagement()
        {
            var win = new TimetableApp.Views.LicenseManagementWindow
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };
            win.ShowDialog();
        }

        /// <summary>
        /// Saves with the configured flag set to true, so the next startup opens the dashboard
        /// instead of the settings tab.
        /// </summary>
        private async Task SaveSchoolProfileAsync()
        {
            try
            {
                await _databaseService.SaveSchoolProfileAsync(CurrentSchoolProfile, markConfigured: true);

                // The profile object was edited in place through bindings, so its setter never
                // ran. The header, footer and profile notifications must be raised by hand here.
                OnPropertyChanged(nameof(CurrentSchoolProfile));
                OnPropertyChanged(nameof(SystemFooterText));
                OnPropertyChanged(nameof(SystemHeaderText));

                StatusMessage = $"School profile saved: {CurrentSchoolProfile.SchoolName} ({CurrentSchoolProfile.AcademicYear})";
                MessageBox.Show($"School profile for '{CurrentSchoolProfile.SchoolName}' saved successfully! All timetable views and exports are now synchronized.", "Settings Saved", MessageBoxButton.OK, MessageBoxImage.Information);

                SelectedTabIndex = 0; // Navigate to dashboard
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save school profile: " + ex.Message, "Error");
            }
        }
        /// <summary>
        /// Passes the fixed current version "1.0.0" to the update checker. This method has no try
        /// block, so its outcome depends on how the checker reports failure.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            StatusMessage = "Checking for software updates...";
            var info = await UpdateCheckerService.CheckForUpdatesAsync("1.0.0");
            StatusMessage = info.Message;

            if (info.IsUpdateAvailable)
            {
                var result = MessageBox.Show(
                    $"{info.Message}\n\nRelease Notes:\n{info.ReleaseNotes}\n\nOpen download page in browser?",
                    "Software Update Available",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // The release page is opened through the shell so that the default browser
                        // handles the address. Any failure to launch is ignored.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = info.ReleasePageUrl,
                            UseShellExecute = true
                        });
                    }
                    catch { }
                }
            }
            else
            {
                MessageBox.Show(info.Message, "Software Updates", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Recomputes every credit row from the current TimetableEntries and discards manual edits.
        /// Rows are matched to entries by teacher id.
        /// </summary>
        private void ResetTeacherLoadFormulas()
        {
            if (!TeacherCreditHours.Any())
            {
                StatusMessage = "No teacher loads available to reset.";
                return;
            }

            foreach (var ch in TeacherCreditHours)
            {
                var teacherEntries = TimetableEntries.Where(e => e.TeacherId == ch.TeacherId).ToList();
                int totalActual = teacherEntries.Count;
                int actualClasses = teacherEntries.Select(e => e.ClassSectionId).Distinct().Count();
                // Integer division. For example, 11 periods across 2 classes gives 5 hours per
                // class.
                int hoursPerClass = actualClasses > 0 ? totalActual / actualClasses : 0;

                // First groups the entries by subject and class to count periods per class. It
                // then groups those counts by subject and period count. For example, Maths 4
                // periods in 7A and 4 in 7B plus Science 3 in 7A gives "2*4 + 1*3 = 11".
                var formulaParts = teacherEntries
                    .GroupBy(e => new { e.SubjectName, e.ClassSectionId })
                    .GroupBy(g => new { g.Key.SubjectName, Periods = g.Count() })
                    .Select(g => $"{g.Count()}*{g.Key.Periods}")
                    .ToList();

                string autoFormula = formulaParts.Any() ? $"{string.Join(" + ", formulaParts)} = {totalActual}" : $"{totalActual} Periods";

                ch.IsManualOverride = false;
                ch.NumberOfClasses = actualClasses;
                ch.HoursPerClass = hoursPerClass;
                ch.TotalCreditHours = totalActual;
                // Free periods are counted out of 35, which is the 5 days times 7 periods used
                // throughout. The result is clamped at zero, so a teacher with 36 periods gets 0
                // rather than a negative number.
                ch.PreparationPeriods = Math.Max(0, 35 - totalActual);
                ch.Formula = autoFormula;
            }
            StatusMessage = "Teacher load formulas reset to automatic values.";
        }

        /// <summary>
        /// The code is the highest numeric code in the list plus one, padded to two digits. With
        /// codes up to "04" it becomes "05", and with codes up to "09" it becomes "10".
        /// </summary>
        private async void AddTeacher()
        {
            var nextCode = (Teachers.Select(t => int.TryParse(t.TeacherCode, out var num) ? num : 0).DefaultIfEmpty().Max() + 1).ToString("D2");
            var teacher = new Teacher
            {
                Name = "New Teacher",
                TeacherCode = nextCode,
                MaxCreditHours = 30
            };

            Teachers.Add(teacher);

            // The teacher appears in the list before its row is written; a failed save takes it
            // off the list again and is reported.
            try
            {
                await _databaseService.SaveTeacherAsync(teacher);
            }
            catch (Exception ex)
            {
                Teachers.Remove(teacher);
                StatusMessage = "Error adding teacher: " + ex.Message;
                MessageBox.Show("Error adding teacher: " + ex.Message, "Error");
            }
        }
        /// <summary>
        /// The name is the grade followed by the trimmed, upper-cased letter. For example, grade 7
        /// with " b " gives "7B", and a null or blank letter becomes "A". A name that matches an
        /// existing section in any letter case is rejected.
        /// </summary>
        public async Task AddClassSectionAsync()
        {
            int grade = NewClassGrade;
            string letter = (NewClassSectionLetter ?? "A").Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(letter)) letter = "A";
            string name = $"{grade}{letter}";

            if (ClassSections.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show($"Class Section '{name}' already exists!", "Duplicate Section", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var newSection = new ClassSection
            {
                Name = name,
                Grade = grade,
                Section = letter,
                StudentCount = NewClassStudentCount > 0 ? NewClassStudentCount : 35
            };

            try
            {
                // The section is added to the collection only after the database save succeeds, so
                // a failed save leaves the list unchanged.
                await _databaseService.SaveClassSectionAsync(newSection);
                ClassSections.Add(newSection);

                // Re-sorts by rebuilding the same collection in place, which keeps bound controls
                // attached. Sections are ordered by grade and then by section letter.
                var sorted = ClassSections.OrderBy(c => c.Grade).ThenBy(c => c.Section).ToList();
                ClassSections.Clear();
                foreach (var s in sorted) ClassSections.Add(s);

                EditingClassSection = newSection;
                // The grids are rebuilt so that the new section appears as an empty column pair
                // straight away.
                BuildDataTables();
                StatusMessage = $"Class Section '{name}' added successfully.";
                MessageBox.Show($"Class Section '{name}' added. You can now configure its teachers and generate the timetable.", "Section Added");
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error adding section: {ex.Message}";
                MessageBox.Show($"Error adding section: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// The grids are rebuilt after saving because their column headers are section names, and
        /// the edit may have renamed the section.
        /// </summary>
        public async Task SaveEditingClassSectionAsync()
        {
            if (EditingClassSection == null) return;
            try
            {
                await _databaseService.SaveClassSectionAsync(EditingClassSection);
                BuildDataTables();
                StatusMessage = $"Saved Class Section '{EditingClassSection.Name}'.";
                MessageBox.Show($"Class Section '{EditingClassSection.Name}' saved successfully.", "Saved");
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error saving section: {ex.Message}";
                MessageBox.Show($"Error saving section: {ex.Message}", "Error");
            }
        }
        public async Task DeleteClassSectionAsync()
        {
            if (EditingClassSection == null) return;
            // The name is captured before the delete because, once removed, EditingClassSection
            // moves to another section.
            var name = EditingClassSection.Name;
            var result = System.Windows.MessageBox.Show($"Are you sure you want to delete Class Section '{name}'?\nThis will remove all associated timetable periods for this class.",
                "Confirm Remove Section", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                try
                {
                    await _databaseService.DeleteClassSectionAsync(EditingClassSection.Id);
                    ClassSections.Remove(EditingClassSection);
                    EditingClassSection = ClassSections.FirstOrDefault();

                    // Local entries are removed by matching the captured section name, not the id.
                    // Teacher credit rows are not recalculated here.
                    var toRemove = TimetableEntries.Where(e => e.ClassSectionName == name).ToList();
                    foreach (var r in toRemove) TimetableEntries.Remove(r);

                    TotalScheduled = TimetableEntries.Count;
                    BuildDataTables();
                    StatusMessage = $"Class Section '{name}' removed successfully.";
                    System.Windows.MessageBox.Show($"Class Section '{name}' removed.", "Removed");
                }
                catch (Exception ex)
                {
                    StatusMessage = $"Error removing section: {ex.Message}";
                    System.Windows.MessageBox.Show($"Error removing section: {ex.Message}", "Error");
                }
            }
        }

        /// <summary>
        /// Sections are saved one at a time. The first failure stops the loop, and sections saved
        /// before it stay saved. Errors go only to the status bar.
        /// </summary>
        public async Task SaveAllClassSectionsAsync()
        {
            try
            {
                foreach (var s in ClassSections)
                {
                    await _databaseService.SaveClassSectionAsync(s);
                }
                BuildDataTables();
                StatusMessage = "All class sections saved successfully.";
                System.Windows.MessageBox.Show("All class sections saved successfully.", "Saved");
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error saving sections: {ex.Message}";
            }
        }

        /// <summary>
        /// Requires a non-blank name that no existing subject uses in any letter case. Nothing is
        /// saved or added when either check fails.
        /// </summary>
        public async Task AddSubjectAsync()
        {
            if (string.IsNullOrWhiteSpace(NewSubjectName))
            {
                System.Windows.MessageBox.Show("Please enter a subject name.", "Missing Name", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            string name = NewSubjectName.Trim();
            if (Subjects.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                System.Windows.MessageBox.Show($"Subject '{name}' already exists!", "Duplicate Subject", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // When no short name is given, the first four characters of the name are used.
            // "Mathematics" becomes "Math", and "Art" stays "Art".
            string shortName = string.IsNullOrWhiteSpace(NewSubjectShortName) ? (name.Length > 4 ? name.Substring(0, 4) : name) : NewSubjectShortName.Trim();

            // Non-positive periods fall back to 2, and blank grades fall back to "1-8". New
            // subjects are always allowed to repeat within a day.
            var newSubject = new Subject
            {
                Name = name,
                ShortName = shortName,
                RequiredPeriodsPerWeek = NewSubjectPeriods > 0 ? NewSubjectPeriods : 2,
                ApplicableGradesDisplay = string.IsNullOrWhiteSpace(NewSubjectGrades) ? "1-8" : NewSubjectGrades,
                CanRepeatDaily = true
            };

            try
            {
                await _databaseService.SaveSubjectAsync(newSubject);
                Subjects.Add(newSubject);
                EditingSubject = newSubject;

                NewSubjectName = "";
                NewSubjectShortName = "";
                NewSubjectPeriods = 2;
                NewSubjectGrades = "1-8";

                // The teacher assignment rows are rebuilt so that the new subject shows up for the
                // teacher being edited.
                UpdateSubjectSelectionsForEditingTeacher();
                StatusMessage = $"Subject '{name}' added successfully.";
                System.Windows.MessageBox.Show($"Subject '{name}' ({shortName}) added. You can now assign teachers to it in the Teachers tab.", "Subject Added");
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error adding subject: {ex.Message}";
                System.Windows.MessageBox.Show($"Error adding subject: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// Saves the bound subject in place and then rebuilds the teacher assignment rows, because
        /// names, short names or period counts may have changed.
        /// </summary>
        public async Task SaveEditingSubjectAsync()
        {
            if (EditingSubject == null) return;
            try
            {
                await _databaseService.SaveSubjectAsync(EditingSubject);
                UpdateSubjectSelectionsForEditingTeacher();
                StatusMessage = $"Saved Subject '{EditingSubject.Name}'.";
                System.Windows.MessageBox.Show($"Subject '{EditingSubject.Name}' saved successfully.", "Saved");
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error saving subject: {ex.Message}";
                System.Windows.MessageBox.Show($"Error saving subject: {ex.Message}", "Error");
            }
        }

        public async Task DeleteEditingSubjectAsync()
        {
            if (EditingSubject == null) return;
            var name = EditingSubject.Name;

            var result = System.Windows.MessageBox.Show($"Are you sure you want to delete Subject '{name}'?\nThis will remove all associated timetable entries and teacher assignments for this subject.",
                "Confirm Delete Subject", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                try
                {
                    await _databaseService.DeleteSubjectAsync(EditingSubject.Id);
                    Subjects.Remove(EditingSubject);
                    EditingSubject = Subjects.FirstOrDefault();

                    // Local entries are removed by matching the captured subject name. Teacher
                    // subject lists in memory are not touched; only the assignment rows are
                    // rebuilt.
                    var toRemove = TimetableEntries.Where(e => e.SubjectName == name).ToList();
                    foreach (var r in toRemove) TimetableEntries.Remove(r);

                    TotalScheduled = TimetableEntries.Count;
                    BuildDataTables();
                    UpdateSubjectSelectionsForEditingTeacher();

                    StatusMessage = $"Subject '{name}' deleted successfully.";
                    System.Windows.MessageBox.Show($"Subject '{name}' deleted.", "Deleted");
                }
                catch (Exception ex)
                {
                    StatusMessage = $"Error deleting subject: {ex.Message}";
                    System.Windows.MessageBox.Show($"Error deleting subject: {ex.Message}", "Error");
                }
            }
        }

        /// <summary>
        /// Subjects are saved one at a time. The first failure stops the loop, and the error is
        /// reported only in the status bar.
        /// </summary>
        public async Task SaveAllSubjectsAsync()
        {
            try
            {
                foreach (var s in Subjects)
                {
                    await _databaseService.SaveSubjectAsync(s);
                }
                UpdateSubjectSelectionsForEditingTeacher();
                StatusMessage = "All subjects saved successfully.";
                System.Windows.MessageBox.Show("All subjects saved successfully.", "Saved");
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error saving subjects: {ex.Message}";
            }
        }

        /// <summary>
        /// Saves a single subject that was edited inline, without dialogs. The result is reported
        /// only in the status bar.
        /// </summary>
        public async Task SaveSubjectDirectAsync(Subject subject)
        {
            try
            {
                await _databaseService.SaveSubjectAsync(subject);
                UpdateSubjectSelectionsForEditingTeacher();
                StatusMessage = $"Updated subject {subject.Name}.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error updating subject: {ex.Message}";
            }
        }

        /// <summary>
        /// Builds one selection item and one assignment row per subject. A row counts as assigned
        /// when the teacher's subject ids include it or when the class map has an entry for it.
        /// </summary>
        public void UpdateSubjectSelectionsForEditingTeacher()
        {
            AvailableSubjectSelections.Clear();
            CurrentTeacherSubjectAssignments.Clear();
            if (EditingTeacher == null)
            {
                TotalTeacherAssignedHours = 0;
                return;
            }

            // Null subject ids or a null class map are treated as empty, so a teacher without
            // allocations shows every subject as unassigned.
            var assignedIds = new HashSet<int>(EditingTeacher.SubjectIds ?? new List<int>());
            var classMap = EditingTeacher.SubjectClassMap ?? new Dictionary<int, List<string>>();

            foreach (var s in Subjects)
            {
                AvailableSubjectSelections.Add(new SubjectSelectionItem(s, assignedIds.Contains(s.Id), () => { }));

                bool isAssigned = assignedIds.Contains(s.Id) || classMap.ContainsKey(s.Id);
                string classesStr = "";

                // The class text comes from the subject's class map entry. When that entry is
                // missing and the teacher has exactly one subject, the teacher's overall class
                // list is used instead. For example, subject ids [3] and classes [5A, 5B] show
                // "5A, 5B" for subject 3.
                if (classMap.TryGetValue(s.Id, out var mappedClasses) && mappedClasses != null && mappedClasses.Any())
                {
                    classesStr = string.Join(", ", mappedClasses);
                }
                else if (isAssigned && assignedIds.Count == 1 && EditingTeacher.AssignedClasses.Any())
                {
                    classesStr = string.Join(", ", EditingTeacher.AssignedClasses);
                }

                var assignmentItem = new TeacherSubjectAssignment
                {
                    SubjectId = s.Id,
                    SubjectName = s.Name,
                    SubjectShortName = s.ShortName ?? s.Name,
                    IsAssigned = isAssigned,
                    AssignedClassesText = classesStr,
                    OnChangedCallback = (item) => {
                        RecalculateTeacherAssignmentsLoad();
                    }
                };
                CurrentTeacherSubjectAssignments.Add(assignmentItem);
            }

            RecalculateTeacherAssignmentsLoad();
        }

        /// <summary>
        /// Adds up, over every assigned row and each of its classes, the periods the subject needs
        /// for that class's grade. Unassigned rows are zeroed so they do not keep an old figure.
        /// </summary>
        public void RecalculateTeacherAssignmentsLoad()
        {
            int grandTotal = 0;
            foreach (var item in CurrentTeacherSubjectAssignments)
            {
                if (!item.IsAssigned)
                {
                    item.CalculatedPeriods = 0;
                    continue;
                }

                var assignedClasses = item.AssignedClasses;
                int itemPeriods = 0;
                var subject = Subjects.FirstOrDefault(s => s.Id == item.SubjectId);

                foreach (var cls in assignedClasses)
                {
                    var classSec = ClassSections.FirstOrDefault(c => string.Equals(c.Name, cls, StringComparison.OrdinalIgnoreCase));
                    // The grade comes from the section whose name matches, ignoring case.
                    // Otherwise the first character of the class text is parsed as a digit, and 1
                    // is the fallback. For example, an unknown "7A" counts as grade 7.
                    int grade = classSec != null ? classSec.Grade : (int.TryParse(cls.Length > 0 ? cls[0].ToString() : "1", out var g) ? g : 1);
                    // If the subject cannot be found, each class counts as 2 periods.
                    itemPeriods += subject?.GetPeriodsForGrade(grade) ?? 2;
                }

                item.CalculatedPeriods = itemPeriods;
                grandTotal += itemPeriods;
            }
            TotalTeacherAssignedHours = grandTotal;
        }

        /// <summary>
        /// Rewrites the teacher's allocation from the assignment rows. Subject ids come from every
        /// assigned row, but a class map entry is written only for rows that have classes. The
        /// overall class list is the case-insensitive union of the map values.
        /// </summary>
        public async Task SaveEditingTeacherAsync()
        {
            if (EditingTeacher == null) return;

            try
            {
                var selectedAssignments = CurrentTeacherSubjectAssignments.Where(x => x.IsAssigned).ToList();
                EditingTeacher.SubjectIds = selectedAssignments.Select(x => x.SubjectId).ToList();

                EditingTeacher.SubjectClassMap = new Dictionary<int, List<string>>();
                foreach (var sa in selectedAssignments)
                {
                    var classes = sa.AssignedClasses;
                    if (classes.Any())
                    {
                        EditingTeacher.SubjectClassMap[sa.SubjectId] = classes;
                    }
                }

                EditingTeacher.AssignedClasses = EditingTeacher.SubjectClassMap.Values.SelectMany(c => c).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                // Keeps each subject-class pair with one teacher. Another teacher who has the same
                // subject for any of these classes loses those classes and is saved. For example,
                // if the editing teacher takes Maths [7A] and another teacher had Maths [7A, 7B],
                // the other teacher keeps [7B].
                foreach (var other in Teachers.Where(t => t.Id != EditingTeacher.Id))
                {
                    bool otherModified = false;
                    foreach (var kvp in EditingTeacher.SubjectClassMap)
                    {
                        int subjectId = kvp.Key;
                        var classes = kvp.Value;

                        if (other.SubjectClassMap != null && other.SubjectClassMap.TryGetValue(subjectId, out var otherClasses))
                        {
                            var overlapping = otherClasses.Where(c => classes.Any(x => string.Equals(x, c, StringComparison.OrdinalIgnoreCase))).ToList();
                            if (overlapping.Any())
                            {
                                // The other teacher's subject ids are left as they were, even when
                                // that subject's class list ends up empty.
                                otherClasses.RemoveAll(c => overlapping.Contains(c));
                                other.AssignedClasses = other.SubjectClassMap.Values.SelectMany(x => x).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                                otherModified = true;
                            }
                        }
                    }
                    if (otherModified)
                    {
                        await _databaseService.SaveTeacherAsync(other);
                    }
                }

                // Other teachers are saved before this one. If a later save throws, the earlier
                // changes are already written.
                await _databaseService.SaveTeacherAsync(EditingTeacher);

                // Raises the teacher's display properties from outside, because the lists were
                // replaced without going through setters that would notify.
                EditingTeacher.OnPropertyChanged(nameof(Teacher.AssignedClassesString));
                EditingTeacher.OnPropertyChanged(nameof(Teacher.AssignedClassesDisplay));
                EditingTeacher.OnPropertyChanged(nameof(Teacher.DisplayName));
                OnPropertyChanged(nameof(TeacherLoadSummary));

                StatusMessage = $"Teacher [{EditingTeacher.TeacherCode}] {EditingTeacher.Name} saved successfully ({TotalTeacherAssignedHours} periods assigned).";

                MessageBox.Show(
                    $"Teacher [{EditingTeacher.TeacherCode}] {EditingTeacher.Name} allocation saved successfully!\n" +
                    $"• Total Assigned Load: {TotalTeacherAssignedHours} / {EditingTeacher.MaxCreditHours} periods\n" +
                    $"• Subjects Taught: {EditingTeacher.SubjectIds.Count}\n" +
                    $"• Classes: {EditingTeacher.AssignedClassesString}",
                    "Allocation Saved",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusMessage = "Error saving teacher: " + ex.Message;
                MessageBox.Show("Error saving teacher: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Removes the teacher from the database and the list only after confirmation. Timetable
        /// entries, credit rows and SelectedTeacher are left as they are until the next generation
        /// or refresh.
        /// </summary>
        public async Task DeleteEditingTeacherAsync()
        {
            if (EditingTeacher == null) return;

            if (MessageBox.Show($"Are you sure you want to delete teacher [{EditingTeacher.TeacherCode}] {EditingTeacher.Name}?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    await _databaseService.DeleteTeacherAsync(EditingTeacher.Id);
                    Teachers.Remove(EditingTeacher);
                    EditingTeacher = Teachers.FirstOrDefault();
                    StatusMessage = "Teacher deleted from database.";
                }
                catch (Exception ex)
                {
                    StatusMessage = "Error deleting teacher: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// For a teacher with exactly one subject, the class map entry for that subject is
        /// overwritten from the overall class list. This way, class edits made in the grid carry
        /// into the per-subject map before saving.
        /// </summary>
        public async Task SaveAllTeachersAsync()
        {
            try
            {
                foreach (var teacher in Teachers)
                {
                    if (teacher.SubjectIds.Count == 1 && teacher.AssignedClasses.Any())
                    {
                        teacher.SubjectClassMap[teacher.SubjectIds[0]] = teacher.AssignedClasses.ToList();
                    }
                    await _databaseService.SaveTeacherAsync(teacher);
                }
                StatusMessage = "All teachers and allocations saved successfully to database.";
                MessageBox.Show("All teachers and allocations saved successfully to database.", "Saved");
            }
            catch (Exception ex)
            {
                StatusMessage = "Error saving teachers: " + ex.Message;
            }
        }

        /// <summary>
        /// Applies the same single-subject rule as the bulk save to one teacher edited inline. The
        /// result is reported only in the status bar.
        /// </summary>
        public async Task SaveTeacherDirectAsync(Teacher teacher)
        {
            try
            {
                if (teacher.SubjectIds.Count == 1 && teacher.AssignedClasses.Any())
                {
                    teacher.SubjectClassMap[teacher.SubjectIds[0]] = teacher.AssignedClasses.ToList();
                }
                await _databaseService.SaveTeacherAsync(teacher);
                StatusMessage = $"Updated [{teacher.TeacherCode}] {teacher.Name}.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Error updating teacher: " + ex.Message;
            }
        }

        /// <summary>
        /// Saves one section edited inline without rebuilding the grids. A rename therefore appears
        /// in the timetable headers only after the next rebuild.
        /// </summary>
        public async Task SaveClassSectionDirectAsync(ClassSection section)
        {
            try
            {
                await _databaseService.SaveClassSectionAsync(section);
                StatusMessage = $"Updated section {section.Name}.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Error updating section: " + ex.Message;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// When called from a property setter, the caller's name is filled in automatically.
        /// Derived properties must be named explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
