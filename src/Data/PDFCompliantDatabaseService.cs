/*
 * Persists a school timetable in a single SQLite file and exposes async read, save and delete
 * operations for teachers, subjects, class sections, time slots, timetable entries and key-value
 * school settings. Every public method opens its own short-lived connection from the shared
 * connection string, so no connection or transaction spans two calls. InitializeAsync must run
 * before the others: it creates the tables, adds columns that older files lack, then seeds the
 * fixed weekly slot grid and the curriculum subjects. Teacher lists and maps are stored as JSON
 * text columns and rebuilt into collections on read. Timetable rows are joined back to names and
 * times when they are loaded for an academic year.
 */
using Microsoft.Data.Sqlite;
using TimetableApp.Models;
using System.IO;
using System.Text.Json;
namespace TimetableApp.Data
{
    /// <summary>
    /// PDF-Compliant Database Service for School Timetable Management System
    /// SQLite-based implementation matching the official school structure
    /// </summary>
    public class PDFCompliantDatabaseService
    {
        /// <summary>
        /// Static, so every instance points at the same file in the application's base directory;
        /// SQLite creates the file on first open if it does not exist.
        /// </summary>
        private static readonly string _dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pdf_timetable.db");
        /// <summary>
        /// Built once per instance from the static path; each method creates a fresh
        /// SqliteConnection from it and disposes it when the method ends.
        /// </summary>
        private readonly string _connectionString = $"Data Source={_dbPath}";

        /// <summary>
        /// Initialize database with PDF-compliant schema
        /// </summary>
        public async Task InitializeAsync()
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // Each statement uses IF NOT EXISTS, so running this against an existing file leaves
            // its tables and data untouched. The UNIQUE constraints on TimetableEntries allow a
            // teacher, and a class section, at most one entry per slot per year. TeacherCode and
            // ClassSections.Name are unique, and the upserts further down depend on that.
            var createTables = new[]
            {
                // Teachers table
                @"CREATE TABLE IF NOT EXISTS Teachers (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL,
                    TeacherCode TEXT UNIQUE NOT NULL,
                    SubjectIds TEXT,
                    AssignedClasses TEXT,
                    MaxCreditHours INTEGER NOT NULL,
                    CurrentCreditHours INTEGER DEFAULT 0,
                    AvailableSlots TEXT,
                    SubjectClassMap TEXT
                )",

                // Subjects table (with applicable grades)
                @"CREATE TABLE IF NOT EXISTS Subjects (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL,
                    ShortName TEXT,
                    RequiredPeriodsPerWeek INTEGER NOT NULL,
                    ApplicableGrades TEXT,
                    CanRepeatDaily BOOLEAN DEFAULT 1
                )",

                // ClassSections table
                @"CREATE TABLE IF NOT EXISTS ClassSections (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL UNIQUE,
                    Grade INTEGER NOT NULL,
                    Section TEXT NOT NULL,
                    StudentCount INTEGER NOT NULL
                )",

                // TimeSlots table (periods x 5 days, fixed PDF structure)
                @"CREATE TABLE IF NOT EXISTS TimeSlots (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Day INTEGER NOT NULL,
                    Period INTEGER NOT NULL,
                    StartTime TEXT NOT NULL,
                    EndTime TEXT NOT NULL,
                    UNIQUE(Day, Period)
                )",

                // TimetableEntries table (the actual timetable)
                @"CREATE TABLE IF NOT EXISTS TimetableEntries (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TeacherId INTEGER NOT NULL,
                    SubjectId INTEGER NOT NULL,
                    ClassSectionId INTEGER NOT NULL,
                    TimeSlotId INTEGER NOT NULL,
                    AcademicYear INTEGER NOT NULL,
                    IsManualOverride BOOLEAN DEFAULT 0,
                    FOREIGN KEY (TeacherId) REFERENCES Teachers(Id),
                    FOREIGN KEY (SubjectId) REFERENCES Subjects(Id),
                    FOREIGN KEY (ClassSectionId) REFERENCES ClassSections(Id),
                    FOREIGN KEY (TimeSlotId) REFERENCES TimeSlots(Id),
                    UNIQUE(TeacherId, TimeSlotId, AcademicYear),
                    UNIQUE(ClassSectionId, TimeSlotId, AcademicYear)
                )",
                @"CREATE TABLE IF NOT EXISTS SchoolSettings (
                    Key TEXT PRIMARY KEY,
                    Value TEXT NOT NULL
                )"
            };

            // Statements run one at a time in array order, so TimetableEntries is created after
            // the tables it references.
            foreach (var sql in createTables)
            {
                using var cmd = new SqliteCommand(sql, connection);
                await cmd.ExecuteNonQueryAsync();
            }

            // Safe migration for existing databases - Add ShortName if it doesn't exist
            try
            {
                // CREATE TABLE IF NOT EXISTS never alters a table that already exists, so columns
                // introduced later are added here. The ALTER fails when the column is already
                // present, and the empty catch swallows that error along with any other. Added
                // columns go at the end of the table, which keeps SubjectClassMap at ordinal 8
                // where GetTeachersAsync reads it.
                using var cmd = new SqliteCommand("ALTER TABLE Subjects ADD COLUMN ShortName TEXT", connection);
                await cmd.ExecuteNonQueryAsync();
            }
            catch { /* Column already exists */ }

            // Safe migration for existing databases - Add SubjectClassMap if it doesn't exist
            try
            {
                using var cmd = new SqliteCommand("ALTER TABLE Teachers ADD COLUMN SubjectClassMap TEXT", connection);
                await cmd.ExecuteNonQueryAsync();
            }
            catch { /* Column already exists */ }

            // Seeding runs after the migrations because the subject inserts write ShortName. Each
            // seeder opens its own connection and checks the current rows first, so repeated calls
            // change nothing once the data is in the expected shape.
            await InitializeFixedTimeSlots();
            await InitializePredefinedSubjects();
        }
        /// <summary>
        /// Resets the entire database, clearing all teachers, subjects, classes, and schedules.
        /// </summary>
        public async Task ResetAllDataAsync()
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // Drop existing tables to clear all data
            string[] clearTables = { "TimetableEntries", "ClassSections", "Teachers", "Subjects", "TimeSlots" };
            // Entries are dropped first because they reference the other four tables.
            // SchoolSettings is not in the list, so the school profile and its IsConfigured flag
            // survive a reset.
            foreach (var table in clearTables)
            {
                using var cmd = new SqliteCommand($"DROP TABLE IF EXISTS {table}", connection);
                await cmd.ExecuteNonQueryAsync();
            }
            // Re-initialize with fresh tables and baseline data config
            await InitializeAsync();
        }

        /// <summary>
        /// Create the fixed daily time slots (Mon-Fri) matching the official PDF schedule
        /// </summary>
        private async Task InitializeFixedTimeSlots()
        {
            // A second connection, opened while the one in InitializeAsync is still open; each
            // seeder works independently of its caller's connection.
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // The table counts as valid only with exactly 35 rows, no duplicate Day/Period pair,
            // and periods running from 1 to 7. For example, 5 days × 7 periods gives 35 distinct
            // pairs. Any other shape falls through to the rewrite below, and so does any error
            // raised while reading.
            bool isValid = false;
            try
            {
                using var checkCmd = new SqliteCommand("SELECT COUNT(DISTINCT Day || '_' || Period), COUNT(*), MIN(Period), MAX(Period) FROM TimeSlots", connection);
                using var reader = await checkCmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    // An aggregate over an empty table still returns one row: COUNT gives 0 and
                    // MIN/MAX give NULL, and the IsDBNull checks turn those into 0, which fails
                    // the check.
                    int distinctCount = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                    int totalCount = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                    int minP = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                    int maxP = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);
                    if (distinctCount == 35 && totalCount == 35 && minP == 1 && maxP == 7)
                    {
                        isValid = true;
                    }
                }
            }
            catch { isValid = false; }

            if (isValid) return;

            // Otherwise, completely rewrite the time slots table to the correct fixed 35 slots
            using var delCmd = new SqliteCommand("DELETE FROM TimeSlots", connection);
            // All slot rows are removed before reinserting. Because Id is AUTOINCREMENT, the new
            // rows receive Ids never used before, so TimeSlotId values stored earlier in
            // TimetableEntries no longer match any slot.
            await delCmd.ExecuteNonQueryAsync();

            // Day is stored 0-based (0 to 4) while Period is stored 1-based from the DailySlots
            // index, so DailySlots[0] becomes Period 1. The validity check above expects 35 rows
            // with periods 1 to 7, so it passes only when DailySlots supplies seven entries.
            for (int day = 0; day < 5; day++)
            {
                for (int period = 0; period < Models.SchoolTimeSlots.DailySlots.Count; period++)
                {
                    // Each DailySlots item deconstructs into a start and an end value that are
                    // written as given; every day receives the same times for the same period.
                    var (start, end) = Models.SchoolTimeSlots.DailySlots[period];
                    using var cmd = new SqliteCommand(
                        "INSERT INTO TimeSlots (Day, Period, StartTime, EndTime) VALUES (@day, @period, @start, @end)",
                        connection);
                    cmd.Parameters.AddWithValue("@day", day);
                    cmd.Parameters.AddWithValue("@period", period + 1);
                    cmd.Parameters.AddWithValue("@start", start);
                    cmd.Parameters.AddWithValue("@end", end);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Initialize school subjects matching the real PDF requirements
        /// </summary>
        private async Task InitializePredefinedSubjects()
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            using var checkCmd = new SqliteCommand("SELECT COUNT(*) FROM Subjects", connection);
            var count = Convert.ToInt32(await checkCmd.ExecuteScalarAsync());
            // A row for each of the curriculum's thirteen subjects, or more, counts as already
            // seeded. Below that, every subject row is deleted, including any added through
            // SaveSubjectAsync, and the curriculum list is written fresh with new Ids. Entries and
            // teacher SubjectIds that point at the deleted Ids are not changed here.
            if (count >= Models.SubjectTypes.CurriculumDefinitions.Count) return;

            // Ensure exact total subject configuration is rewritten
            using var delCmd = new SqliteCommand("DELETE FROM Subjects", connection);
            await delCmd.ExecuteNonQueryAsync();

            foreach (var item in Models.SubjectTypes.CurriculumDefinitions)
            {
                using var cmd = new SqliteCommand(
                    @"INSERT INTO Subjects (Name, ShortName, RequiredPeriodsPerWeek, ApplicableGrades, CanRepeatDaily) 
                      VALUES (@name, @shortName, @periods, @grades, @repeat)", connection);

                cmd.Parameters.AddWithValue("@name", item.Name);
                cmd.Parameters.AddWithValue("@shortName", item.ShortName);
                // We record the Grade 7-8 or Grade 1-6 as is since the table is flat. 
                cmd.Parameters.AddWithValue("@periods", item.G1_6Periods > 0 ? item.G1_6Periods : item.G7_8Periods);
                // Grades are stored as JSON array text, which GetSubjectsAsync deserializes back
                // into a List<int>.
                cmd.Parameters.AddWithValue("@grades", System.Text.Json.JsonSerializer.Serialize(item.Grades));
                // Seeded subjects always allow repeats within the same day.
                cmd.Parameters.AddWithValue("@repeat", true);

                await cmd.ExecuteNonQueryAsync();
            }
        }

        // ==================== TEACHER OPERATIONS ====================

        public async Task<List<Teacher>> GetTeachersAsync()
        {
            var teachers = new List<Teacher>();
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // SELECT * is read by ordinal, so the mapping below depends on the table's column
            // order. The sort casts the code to an integer first, and SQLite takes the leading
            // digits: codes 2, 10 and 11 sort numerically, and codes with no leading digits cast
            // to 0 and come first. Codes that tie on the cast are then ordered as text.
            using var command = new SqliteCommand("SELECT * FROM Teachers ORDER BY CAST(TeacherCode AS INTEGER), TeacherCode", connection);
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // NULL JSON columns are replaced by an empty array or object before deserializing,
                // and a stored JSON null falls back to an empty collection, so every collection on
                // a returned teacher is non-null. The FieldCount guard handles a table without a
                // ninth column.
                teachers.Add(new Teacher
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    TeacherCode = reader.GetString(2),
                    SubjectIds = JsonSerializer.Deserialize<List<int>>(reader.IsDBNull(3) ? "[]" : reader.GetString(3)) ?? new List<int>(),
                    AssignedClasses = JsonSerializer.Deserialize<List<string>>(reader.IsDBNull(4) ? "[]" : reader.GetString(4)) ?? new List<string>(),
                    MaxCreditHours = reader.GetInt32(5),
                    CurrentCreditHours = reader.GetInt32(6),
                    AvailableSlots = JsonSerializer.Deserialize<List<TimeSlot>>(reader.IsDBNull(7) ? "[]" : reader.GetString(7)) ?? new List<TimeSlot>(),
                    SubjectClassMap = JsonSerializer.Deserialize<Dictionary<int, List<string>>>(reader.FieldCount > 8 && !reader.IsDBNull(8) ? reader.GetString(8) : "{}") ?? new Dictionary<int, List<string>>()
                });
            }

            return teachers;
        }

        /// <summary>
        /// Id 0 means new: the row is upserted on TeacherCode, so a new teacher whose code already
        /// exists overwrites that row's other columns instead of failing. A non-zero Id updates by
        /// Id and does nothing if no such row exists. Changing the code to one held by another
        /// teacher violates the UNIQUE constraint and throws.
        /// </summary>
        public async Task SaveTeacherAsync(Teacher teacher)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var command = teacher.Id == 0
                ? new SqliteCommand(@"INSERT INTO Teachers (Name, TeacherCode, SubjectIds, AssignedClasses, MaxCreditHours, CurrentCreditHours, AvailableSlots, SubjectClassMap) 
                                    VALUES (@name, @code, @subjects, @classes, @maxHours, @currentHours, @slots, @subjectClassMap)
                                    ON CONFLICT(TeacherCode) DO UPDATE SET
                                    Name = excluded.Name,
                                    SubjectIds = excluded.SubjectIds,
                                    AssignedClasses = excluded.AssignedClasses,
                                    MaxCreditHours = excluded.MaxCreditHours,
                                    CurrentCreditHours = excluded.CurrentCreditHours,
                                    AvailableSlots = excluded.AvailableSlots,
                                    SubjectClassMap = excluded.SubjectClassMap", connection)
                : new SqliteCommand(@"UPDATE Teachers SET Name = @name, TeacherCode = @code, SubjectIds = @subjects, 
                                    AssignedClasses = @classes, MaxCreditHours = @maxHours, CurrentCreditHours = @currentHours, 
                                    AvailableSlots = @slots, SubjectClassMap = @subjectClassMap WHERE Id = @id", connection);

            command.Parameters.AddWithValue("@name", teacher.Name);
            command.Parameters.AddWithValue("@code", teacher.TeacherCode);
            // Lists and the map are stored as JSON text, the same form GetTeachersAsync reads
            // back.
            command.Parameters.AddWithValue("@subjects", JsonSerializer.Serialize(teacher.SubjectIds));
            command.Parameters.AddWithValue("@classes", JsonSerializer.Serialize(teacher.AssignedClasses));
            command.Parameters.AddWithValue("@maxHours", teacher.MaxCreditHours);
            command.Parameters.AddWithValue("@currentHours", teacher.CurrentCreditHours);
            command.Parameters.AddWithValue("@slots", JsonSerializer.Serialize(teacher.AvailableSlots));
            command.Parameters.AddWithValue("@subjectClassMap", JsonSerializer.Serialize(teacher.SubjectClassMap));
            
            if (teacher.Id != 0)
                command.Parameters.AddWithValue("@id", teacher.Id);

            await command.ExecuteNonQueryAsync();
            
            // The Id is fetched by TeacherCode rather than with last_insert_rowid, because on the
            // conflict path no row is inserted and the existing row's Id is the one to adopt.
            if (teacher.Id == 0)
            {
                using var idCmd = new SqliteCommand("SELECT Id FROM Teachers WHERE TeacherCode = @code", connection);
                idCmd.Parameters.AddWithValue("@code", teacher.TeacherCode);
                var id = await idCmd.ExecuteScalarAsync();
                // If the lookup returns nothing, the passed object keeps Id 0; otherwise the found
                // Id is written back onto it.
                if (id != null && int.TryParse(id.ToString(), out int parsedId))
                {
                    teacher.Id = parsedId;
                }
            }
        }

        /// <summary>
        /// Removes this teacher's TimetableEntries rows and then the Teachers row with this Id, in
        /// one transaction; an Id with no matching row changes nothing.
        /// </summary>
        public async Task DeleteTeacherAsync(int teacherId)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            using var transaction = connection.BeginTransaction();

            using var delEntriesCmd = new SqliteCommand("DELETE FROM TimetableEntries WHERE TeacherId = @id", connection, transaction);
            delEntriesCmd.Parameters.AddWithValue("@id", teacherId);
            await delEntriesCmd.ExecuteNonQueryAsync();

            using var command = new SqliteCommand("DELETE FROM Teachers WHERE Id = @id", connection, transaction);
            command.Parameters.AddWithValue("@id", teacherId);
            await command.ExecuteNonQueryAsync();

            await transaction.CommitAsync();
        }

        // ==================== SUBJECT OPERATIONS ====================

        public async Task<List<Subject>> GetSubjectsAsync()
        {
            var subjects = new List<Subject>();
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // Columns are named explicitly, so the ordinal reads below do not depend on the
            // table's column order. There is no ORDER BY, so callers cannot rely on row order.
            using var command = new SqliteCommand("SELECT Id, Name, ShortName, RequiredPeriodsPerWeek, ApplicableGrades, CanRepeatDaily FROM Subjects", connection);
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // A NULL ShortName reads as an empty string and a NULL grade list as an empty
                // list.
                subjects.Add(new Subject
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    ShortName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    RequiredPeriodsPerWeek = reader.GetInt32(3),
                    ApplicableGrades = JsonSerializer.Deserialize<List<int>>(reader.IsDBNull(4) ? "[]" : reader.GetString(4)) ?? new List<int>(),
                    CanRepeatDaily = reader.GetBoolean(5)
                });
            }

            return subjects;
        }

        /// <summary>
        /// Id 0 inserts a new subject; a non-zero Id updates that row in place. Subject names have
        /// no UNIQUE constraint, so two new saves with the same name create two rows.
        /// </summary>
        public async Task SaveSubjectAsync(Subject subject)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var command = subject.Id == 0
                ? new SqliteCommand(@"INSERT INTO Subjects (Name, ShortName, RequiredPeriodsPerWeek, ApplicableGrades, CanRepeatDaily) 
                                      VALUES (@name, @shortName, @periods, @grades, @repeat)
                                      ON CONFLICT(Id) DO UPDATE SET
                                      Name = excluded.Name,
                                      ShortName = excluded.ShortName,
                                      RequiredPeriodsPerWeek = excluded.RequiredPeriodsPerWeek,
                                      ApplicableGrades = excluded.ApplicableGrades,
                                      CanRepeatDaily = excluded.CanRepeatDaily", connection)
                : new SqliteCommand(@"UPDATE Subjects SET Name = @name, ShortName = @shortName, RequiredPeriodsPerWeek = @periods, 
                                      ApplicableGrades = @grades, CanRepeatDaily = @repeat WHERE Id = @id", connection);

            command.Parameters.AddWithValue("@name", subject.Name);
            // A null ShortName is stored as an empty string.
            command.Parameters.AddWithValue("@shortName", subject.ShortName ?? "");
            command.Parameters.AddWithValue("@periods", subject.RequiredPeriodsPerWeek);
            command.Parameters.AddWithValue("@grades", JsonSerializer.Serialize(subject.ApplicableGrades));
            command.Parameters.AddWithValue("@repeat", subject.CanRepeatDaily);

            if (subject.Id != 0)
                command.Parameters.AddWithValue("@id", subject.Id);

            await command.ExecuteNonQueryAsync();
            
            if (subject.Id == 0)
            {
                // last_insert_rowid is scoped to this connection, so it returns the row just
                // inserted here. A lookup by name could not be used because names are not unique.
                using var idCmd = new SqliteCommand("SELECT last_insert_rowid()", connection);
                var id = await idCmd.ExecuteScalarAsync();
                if (id != null && int.TryParse(id.ToString(), out int parsedId))
                {
                    subject.Id = parsedId;
                }
            }
        }

        /// <summary>
        /// The entries and the subject row are deleted in one transaction, so both deletes commit
        /// together. If one throws, the uncommitted transaction is rolled back when it is disposed.
        /// Teacher cleanup runs afterwards, outside the transaction.
        /// </summary>
        public async Task DeleteSubjectAsync(int subjectId)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            using var transaction = connection.BeginTransaction();
            
            // Delete entries referring to this subject to maintain foreign key constraints
            using var delEntriesCmd = new SqliteCommand("DELETE FROM TimetableEntries WHERE SubjectId = @id", connection, transaction);
            delEntriesCmd.Parameters.AddWithValue("@id", subjectId);
            await delEntriesCmd.ExecuteNonQueryAsync();

            // Delete the subject
            using var delSubjCmd = new SqliteCommand("DELETE FROM Subjects WHERE Id = @id", connection, transaction);
            delSubjCmd.Parameters.AddWithValue("@id", subjectId);
            await delSubjCmd.ExecuteNonQueryAsync();
            
            await transaction.CommitAsync();

            // Fix teacher JSON references
            var teachers = await GetTeachersAsync();
            // Each teacher loses the deleted Id from SubjectIds and from the SubjectClassMap keys.
            // Only teachers that changed are saved, each through the UPDATE path of
            // SaveTeacherAsync on its own connection, so a failure part-way leaves earlier
            // teachers updated and later ones not.
            foreach (var t in teachers)
            {
                bool modified = false;
                if (t.SubjectIds.Contains(subjectId))
                {
                    t.SubjectIds.Remove(subjectId);
                    modified = true;
                }
                if (t.SubjectClassMap != null && t.SubjectClassMap.ContainsKey(subjectId))
                {
                    t.SubjectClassMap.Remove(subjectId);
                    modified = true;
                }
                if (modified)
                {
                    await SaveTeacherAsync(t);
                }
            }
        }

        // ==================== CLASS SECTION OPERATIONS ====================

        public async Task<List<ClassSection>> GetClassSectionsAsync()
        {
            var sections = new List<ClassSection>();
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // Sorted by grade, then by section text.
            using var command = new SqliteCommand("SELECT Id, Name, Grade, Section, StudentCount FROM ClassSections ORDER BY Grade, Section", connection);
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                sections.Add(new ClassSection
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    Grade = reader.GetInt32(2),
                    Section = reader.GetString(3),
                    StudentCount = reader.GetInt32(4)
                });
            }

            return sections;
        }

        /// <summary>
        /// Id 0 upserts on the unique Name, so saving a new section with an existing name updates
        /// that section's grade, section letter and student count. The Id is then read back by
        /// Name, which also covers the update path where no row is inserted.
        /// </summary>
        public async Task SaveClassSectionAsync(ClassSection section)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var command = section.Id == 0
                ? new SqliteCommand(@"INSERT INTO ClassSections (Name, Grade, Section, StudentCount) 
                                    VALUES (@name, @grade, @section, @count)
                                    ON CONFLICT(Name) DO UPDATE SET
                                    Grade = excluded.Grade,
                                    Section = excluded.Section,
                                    StudentCount = excluded.StudentCount", connection)
                : new SqliteCommand(@"UPDATE ClassSections SET Name = @name, Grade = @grade, Section = @section, StudentCount = @count WHERE Id = @id", connection);

            command.Parameters.AddWithValue("@name", section.Name);
            command.Parameters.AddWithValue("@grade", section.Grade);
            command.Parameters.AddWithValue("@section", section.Section);
            command.Parameters.AddWithValue("@count", section.StudentCount);

            if (section.Id != 0)
                command.Parameters.AddWithValue("@id", section.Id);

            await command.ExecuteNonQueryAsync();
            
            if (section.Id == 0)
            {
                using var idCmd = new SqliteCommand("SELECT Id FROM ClassSections WHERE Name = @name", connection);
                idCmd.Parameters.AddWithValue("@name", section.Name);
                var id = await idCmd.ExecuteScalarAsync();
                if (id != null && int.TryParse(id.ToString(), out int parsedId))
                {
                    section.Id = parsedId;
                }
            }
        }

        /// <summary>
        /// The section's timetable rows are removed before the section itself, in one transaction,
        /// so both deletes commit together or neither does.
        /// </summary>
        public async Task DeleteClassSectionAsync(int sectionId)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            
            using var transaction = connection.BeginTransaction();
            
            using var delEntriesCmd = new SqliteCommand("DELETE FROM TimetableEntries WHERE ClassSectionId = @id", connection, transaction);
            delEntriesCmd.Parameters.AddWithValue("@id", sectionId);
            await delEntriesCmd.ExecuteNonQueryAsync();

            using var command = new SqliteCommand("DELETE FROM ClassSections WHERE Id = @id", connection, transaction);
            command.Parameters.AddWithValue("@id", sectionId);
            await command.ExecuteNonQueryAsync();
            
            await transaction.CommitAsync();
        }

        // ==================== TIME SLOT OPERATIONS ====================

        public async Task<List<TimeSlot>> GetTimeSlotsAsync()
        {
            var slots = new List<TimeSlot>();
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // Ordered by Day then Period, so the list reads day 0 from period 1 upward, then day
            // 1, and so on.
            using var command = new SqliteCommand("SELECT Id, Day, Period, StartTime, EndTime FROM TimeSlots ORDER BY Day, Period", connection);
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                slots.Add(new TimeSlot
                {
                    Id = reader.GetInt32(0),
                    Day = reader.GetInt32(1),
                    Period = reader.GetInt32(2),
                    StartTime = reader.GetString(3),
                    EndTime = reader.GetString(4)
                });
            }

            return slots;
        }

        // ==================== CREDIT HOURS CALCULATION ====================

        /// <summary>
        /// Calculate credit hours for all teachers matching the official school template:
        /// Credit Hours = Number of Classes × Hours Per Class
        /// </summary>
        public async Task<List<CreditHourCalculation>> CalculateAllTeacherCreditHoursAsync(int academicYear)
        {
            var results = new List<CreditHourCalculation>();

            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // The year filter sits in the LEFT JOIN condition rather than in a WHERE clause, so
            // teachers with no entries for that year still appear, with both counts at 0. Each
            // entry counts as one hour, and NumberOfClasses counts the distinct sections taught.
            using var command = new SqliteCommand(@"
                SELECT t.Id, t.Name, t.TeacherCode,
                       COUNT(DISTINCT e.ClassSectionId) as NumberOfClasses,
                       COUNT(e.Id) as TotalHours
                FROM Teachers t
                LEFT JOIN TimetableEntries e ON t.Id = e.TeacherId AND e.AcademicYear = @year
                GROUP BY t.Id, t.Name, t.TeacherCode
                ORDER BY CAST(t.TeacherCode AS INTEGER), t.TeacherCode", connection);
            command.Parameters.AddWithValue("@year", academicYear);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                int teacherId = reader.GetInt32(0);
                string name = reader.GetString(1);
                string code = reader.GetString(2);
                int numberOfClasses = reader.GetInt32(3);
                int totalHours = reader.GetInt32(4);
                // Integer division drops any remainder: 10 entries across 3 classes gives 3 hours
                // per class, while TotalCreditHours stays 10. Zero classes gives 0 and avoids
                // dividing by zero.
                int hoursPerClass = numberOfClasses > 0 ? totalHours / numberOfClasses : 0;

                results.Add(new CreditHourCalculation
                {
                    TeacherId = teacherId,
                    TeacherName = name,
                    TeacherCode = code,
                    NumberOfClasses = numberOfClasses,
                    HoursPerClass = hoursPerClass,
                    TotalCreditHours = totalHours
                });
            }

            return results;
        }

        // ==================== TIMETABLE ENTRY OPERATIONS ====================

        public async Task<List<TimetableEntry>> GetTimetableEntriesAsync(int academicYear)
        {
            var entries = new List<TimetableEntry>();
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // The LEFT JOINs keep an entry even when its teacher, subject, section or slot row is
            // missing. Those fields then come back NULL and are mapped below to empty strings or
            // 0. Rows are ordered by day, period, grade and section.
            using var command = new SqliteCommand(@"
                SELECT e.Id, e.TeacherId, e.SubjectId, e.ClassSectionId, e.TimeSlotId, e.AcademicYear, e.IsManualOverride,
                       t.TeacherCode, t.Name as TeacherName,
                       s.Name as SubjectName, s.ShortName as SubjectShortName,
                       c.Name as ClassSectionName,
                       ts.Day, ts.Period, ts.StartTime, ts.EndTime
                FROM TimetableEntries e
                LEFT JOIN Teachers t ON e.TeacherId = t.Id
                LEFT JOIN Subjects s ON e.SubjectId = s.Id
                LEFT JOIN ClassSections c ON e.ClassSectionId = c.Id
                LEFT JOIN TimeSlots ts ON e.TimeSlotId = ts.Id
                WHERE e.AcademicYear = @year
                ORDER BY ts.Day, ts.Period, c.Grade, c.Section", connection);
            command.Parameters.AddWithValue("@year", academicYear);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                entries.Add(new TimetableEntry
                {
                    Id = reader.GetInt32(0),
                    TeacherId = reader.GetInt32(1),
                    SubjectId = reader.GetInt32(2),
                    ClassSectionId = reader.GetInt32(3),
                    TimeSlotId = reader.GetInt32(4),
                    AcademicYear = reader.GetInt32(5),
                    IsManualOverride = reader.GetBoolean(6),
                    TeacherCode = reader.IsDBNull(7) ? "" : reader.GetString(7),
                    TeacherName = reader.IsDBNull(8) ? "" : reader.GetString(8),
                    SubjectName = reader.IsDBNull(9) ? "" : reader.GetString(9),
                    SubjectShortName = reader.IsDBNull(10) ? "" : reader.GetString(10),
                    ClassSectionName = reader.IsDBNull(11) ? "" : reader.GetString(11),
                    Day = reader.IsDBNull(12) ? 0 : reader.GetInt32(12),
                    Period = reader.IsDBNull(13) ? 0 : reader.GetInt32(13),
                    StartTime = reader.IsDBNull(14) ? "" : reader.GetString(14),
                    EndTime = reader.IsDBNull(15) ? "" : reader.GetString(15)
                });
            }

            return entries;
        }

        /// <summary>
        /// Replaces the whole timetable for one year. All of that year's existing rows, including
        /// manual overrides, are deleted, and the given list is inserted within the same
        /// transaction. If any insert throws, the transaction is disposed without a commit and the
        /// previous timetable remains. An empty list leaves the year with no entries.
        /// </summary>
        public async Task SaveTimetableEntriesBulkAsync(List<TimetableEntry> entries, int academicYear)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            using var transaction = connection.BeginTransaction();
            
            using var delCmd = new SqliteCommand("DELETE FROM TimetableEntries WHERE AcademicYear = @year", connection, transaction);
            delCmd.Parameters.AddWithValue("@year", academicYear);
            await delCmd.ExecuteNonQueryAsync();

            // INSERT OR REPLACE resolves UNIQUE clashes by deleting the older row. If the list
            // holds two entries for the same teacher and slot, or for the same section and slot,
            // the later one is kept. Each entry's own AcademicYear is not read; the method
            // argument is used instead.
            using var insertCmd = new SqliteCommand(@"
                INSERT OR REPLACE INTO TimetableEntries (TeacherId, SubjectId, ClassSectionId, TimeSlotId, AcademicYear, IsManualOverride) 
                VALUES (@teacherId, @subjectId, @classId, @slotId, @year, @override)", connection, transaction);

            // The parameters are created once and only their values change for each row, so a
            // single command serves the whole loop.
            var pTeacher = insertCmd.Parameters.Add("@teacherId", SqliteType.Integer);
            var pSubject = insertCmd.Parameters.Add("@subjectId", SqliteType.Integer);
            var pClass = insertCmd.Parameters.Add("@classId", SqliteType.Integer);
            var pSlot = insertCmd.Parameters.Add("@slotId", SqliteType.Integer);
            var pYear = insertCmd.Parameters.Add("@year", SqliteType.Integer);
            var pOverride = insertCmd.Parameters.Add("@override", SqliteType.Integer);

            pYear.Value = academicYear;

            foreach (var entry in entries)
            {
                pTeacher.Value = entry.TeacherId;
                pSubject.Value = entry.SubjectId;
                pClass.Value = entry.ClassSectionId;
                pSlot.Value = entry.TimeSlotId;
                pOverride.Value = entry.IsManualOverride ? 1 : 0;

                await insertCmd.ExecuteNonQueryAsync();
            }
            
            await transaction.CommitAsync();
        }

        /// <summary>
        /// Deletes that year's entries in a single statement; other years are untouched.
        /// </summary>
        public async Task ClearTimetableAsync(int academicYear)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            using var command = new SqliteCommand("DELETE FROM TimetableEntries WHERE AcademicYear = @year", connection);
            command.Parameters.AddWithValue("@year", academicYear);
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Any failure, such as the SchoolSettings table not existing yet, reads as not configured.
        /// Only the exact value 1 under the IsConfigured key counts.
        /// </summary>
        public async Task<bool> IsSchoolProfileConfiguredAsync()
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();
                using var command = new SqliteCommand("SELECT Value FROM SchoolSettings WHERE Key = 'IsConfigured'", connection);
                var result = await command.ExecuteScalarAsync();
                return result != null && result.ToString() == "1";
            }
            catch { return false; }
        }

        /// <summary>
        /// Starts from a new SchoolProfile and overwrites only the fields whose keys are found;
        /// other keys, such as IsConfigured, are skipped. When the table has no rows, the defaults
        /// are written back with markConfigured false. The next read then finds data, while
        /// IsSchoolProfileConfiguredAsync still returns false.
        /// </summary>
        public async Task<SchoolProfile> GetSchoolProfileAsync()
        {
            var profile = new SchoolProfile();
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            using var command = new SqliteCommand("SELECT Key, Value FROM SchoolSettings", connection);
            using var reader = await command.ExecuteReaderAsync();
            
            bool hasData = false;
            while (await reader.ReadAsync())
            {
                hasData = true;
                string key = reader.GetString(0);
                string val = reader.GetString(1);
                
                switch (key)
                {
                    case "SchoolName": profile.SchoolName = val; break;
                    case "AcademicYear": profile.AcademicYear = val; break;
                    case "Motto": profile.Motto = val; break;
                    case "WebsiteUrl": profile.WebsiteUrl = val; break;
                    case "ContactPhone": profile.ContactPhone = val; break;
                }
            }
            
            if (!hasData) await SaveSchoolProfileAsync(profile, false);
            return profile;
        }

        /// <summary>
        /// Upserts each field as its own key row, one statement at a time and outside any
        /// transaction. Passing markConfigured as false only leaves the IsConfigured row out of
        /// this write; an IsConfigured value already stored stays as it is.
        /// </summary>
        public async Task SaveSchoolProfileAsync(SchoolProfile profile, bool markConfigured = true)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            
            var items = new Dictionary<string, string>
            {
                ["SchoolName"] = profile.SchoolName,
                ["AcademicYear"] = profile.AcademicYear,
                ["Motto"] = profile.Motto,
                ["WebsiteUrl"] = profile.WebsiteUrl,
                ["ContactPhone"] = profile.ContactPhone
            };
            
            if (markConfigured) items["IsConfigured"] = "1";

            foreach (var item in items)
            {
                // ON CONFLICT on the Key primary key turns a repeat save of the same key into an
                // update of its Value.
                using var command = new SqliteCommand(@"
                    INSERT INTO SchoolSettings (Key, Value) VALUES (@k, @v)
                    ON CONFLICT(Key) DO UPDATE SET Value = @v", connection);
                command.Parameters.AddWithValue("@k", item.Key);
                command.Parameters.AddWithValue("@v", item.Value);
                await command.ExecuteNonQueryAsync();
            }
        }
    }
}
