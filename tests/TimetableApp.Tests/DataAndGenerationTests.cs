// Seeding, generation and the database service's edits, as --verify-all-fields and MainViewModel join them.
using Microsoft.Data.Sqlite;
using TimetableApp.Data;
using TimetableApp.Models;
using TimetableApp.Services;
using TimetableApp.Services.Licensing;

/// <summary>
/// Checks seeding, timetable generation and the database service's edits end to end. Most tests
/// seed the mock school with force, generate a week through TestSchool, save it under year 2019 and
/// read it back. All database work goes through the one service field, while ExecuteAsync opens the
/// SQLite file directly to clear or count rows. Tests that edit or delete teachers, sections or
/// subjects also check what happens to the saved timetable entries and to teacher references. The
/// generator test needs no database and checks only refusals.
/// </summary>
public class DataAndGenerationTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, but the data lives in the database file, so a
    /// test that needs a known school seeds it again first.
    /// </summary>
    private readonly PDFCompliantDatabaseService _db = new PDFCompliantDatabaseService();

    [Fact]
    public async Task Seeded_school_gets_a_full_week_without_conflicts_that_saves_and_reads_back()
    {
        var result = await TestSchool.SeedAndGenerateAsync(_db);

        Assert.True(result.Success);
        // A new section gets 35 periods a week (the 3F test counts this), so 630 matches 18
        // sections of 35 periods each.
        Assert.Equal(630, result.TotalScheduledPeriods);
        Assert.Empty(result.Conflicts);
        // Sport may appear at most once per section and day: grouping by section and day must give
        // no group with two entries.
        Assert.DoesNotContain(result.Timetable.Where(e => e.SubjectName == "Sport").GroupBy(e => (e.ClassSectionId, e.Day)), g => g.Count() > 1);
        var core = new[] { "Mathematics", "English", "Environmental Science" };
        // A core subject never fills two back-to-back periods of one section on one day. Each
        // entry is compared with the entry one period later in the same section and day.
        Assert.DoesNotContain(result.Timetable, e => core.Contains(e.SubjectName) && result.Timetable.Any(n =>
            n.ClassSectionId == e.ClassSectionId && n.Day == e.Day && n.Period == e.Period + 1 && n.SubjectName == e.SubjectName));

        // Setting the flag before saving checks that IsManualOverride survives the save and read.
        // The Single below also needs this to be the only override in that section.
        result.Timetable[0].IsManualOverride = true;
        await _db.SaveTimetableEntriesBulkAsync(result.Timetable, 2019);
        var saved = await _db.GetTimetableEntriesAsync(2019);
        Assert.Equal(630, saved.Count);
        Assert.Equal(result.Timetable[0].TimeSlotId, saved.Single(e => e.IsManualOverride && e.ClassSectionId == result.Timetable[0].ClassSectionId).TimeSlotId);
        // Twenty entries are enough to check that teacher, subject and section names come back
        // with each entry. Section, day and period together must pick out exactly one saved entry.
        foreach (var entry in result.Timetable.Take(20))
        {
            var back = saved.Single(e => e.ClassSectionId == entry.ClassSectionId && e.Day == entry.Day && e.Period == entry.Period);
            Assert.Equal((entry.TeacherName, entry.TeacherCode, entry.SubjectName, entry.ClassSectionName), (back.TeacherName, back.TeacherCode, back.SubjectName, back.ClassSectionName));
        }
    }

    [Fact]
    public async Task Seeding_again_without_force_keeps_an_edited_teacher()
    {
        await new MockDataSeeder(_db).SeedMockDataAsync(true);
        var teacher = (await _db.GetTeachersAsync()).First();
        teacher.Name = "Edited Name";
        await _db.SaveTeacherAsync(teacher);

        // Without force the seeder must leave existing rows alone, so the edited name survives.
        await new MockDataSeeder(_db).SeedMockDataAsync(false);

        Assert.Equal("Edited Name", (await _db.GetTeachersAsync()).Single(t => t.Id == teacher.Id).Name);
    }

    [Fact]
    public async Task A_new_section_is_scheduled_upserted_by_name_and_deleted_with_its_periods()
    {
        await new MockDataSeeder(_db).SeedMockDataAsync(true);
        var added = new ClassSection { Name = "3F", Grade = 3, Section = "F", StudentCount = 35 };
        await _db.SaveClassSectionAsync(added);

        var result = await TestSchool.GenerateAsync(_db);
        // The new section gets a full week of 35 periods without changes to the generator's
        // inputs.
        Assert.Equal(35, result.Timetable.Count(e => e.ClassSectionName == "3F"));

        var sameName = new ClassSection { Name = "3F", Grade = 3, Section = "F", StudentCount = 40 };
        // A section saved with an existing name updates that row, and the new object receives the
        // old Id. So the student count changes from 35 to 40 instead of a second 3F appearing.
        await _db.SaveClassSectionAsync(sameName);
        Assert.Equal(added.Id, sameName.Id);
        Assert.Equal(40, (await _db.GetClassSectionsAsync()).Single(c => c.Name == "3F").StudentCount);

        await _db.SaveTimetableEntriesBulkAsync(result.Timetable, 2019);
        var before = await _db.GetTimetableEntriesAsync(2019);
        Assert.Contains(before, e => e.ClassSectionId == added.Id);
        await _db.DeleteClassSectionAsync(added.Id);
        Assert.DoesNotContain(await _db.GetClassSectionsAsync(), c => c.Name == "3F");
        var left = await _db.GetTimetableEntriesAsync(2019);
        // Deleting the section removes exactly its own saved periods: every other entry is still
        // there.
        Assert.Equal(before.Count(e => e.ClassSectionId != added.Id), left.Count);
    }

    [Fact]
    public async Task A_new_subject_keeps_its_grades_and_a_deleted_subject_leaves_no_teacher_reference()
    {
        await new MockDataSeeder(_db).SeedMockDataAsync(true);
        // The display text "1-3" is stored and read back as the grade list { 1, 2, 3 }.
        await _db.SaveSubjectAsync(new Subject { Name = "Robotics", ShortName = "Robo", RequiredPeriodsPerWeek = 2, ApplicableGradesDisplay = "1-3", CanRepeatDaily = true });

        var robotics = (await _db.GetSubjectsAsync()).Single(s => s.Name == "Robotics");
        Assert.Equal("Robo", robotics.ShortName);
        Assert.Equal(new[] { 1, 2, 3 }, robotics.ApplicableGrades);

        var sections = await _db.GetClassSectionsAsync();
        var placed = (await TestSchool.GenerateAsync(_db)).Timetable.Where(e => e.SubjectName == "Robotics").ToList();
        Assert.NotEmpty(placed);
        // Robotics is placed only in sections whose grade is between 1 and 3 inclusive.
        Assert.All(placed, e => Assert.InRange(sections.Single(c => c.Id == e.ClassSectionId).Grade, 1, 3));

        var math = (await _db.GetSubjectsAsync()).Single(s => s.Name == "Mathematics");
        // This first proves that some teacher refers to Mathematics, so the later check that no
        // teacher refers to it cannot pass with nothing to check.
        Assert.Contains(await _db.GetTeachersAsync(), t => t.SubjectIds.Contains(math.Id) && t.SubjectClassMap.ContainsKey(math.Id));
        await _db.DeleteSubjectAsync(math.Id);
        Assert.All(await _db.GetTeachersAsync(), t =>
        {
            Assert.DoesNotContain(math.Id, t.SubjectIds);
            Assert.False(t.SubjectClassMap.ContainsKey(math.Id));
        });
    }

    [Fact]
    public async Task Teachers_save_by_id_take_over_an_existing_code_and_delete_with_their_periods()
    {
        // The generated week is saved first, so the teacher deleted at the end has periods to
        // remove.
        await _db.SaveTimetableEntriesBulkAsync((await TestSchool.SeedAndGenerateAsync(_db)).Timetable, 2019);
        var teacher = (await _db.GetTeachersAsync()).First();
        teacher.Name = "Director Updated Name";
        teacher.MaxCreditHours = 25;
        await _db.SaveTeacherAsync(teacher);
        var back = (await _db.GetTeachersAsync()).Single(t => t.Id == teacher.Id);
        Assert.Equal(("Director Updated Name", 25), (back.Name, back.MaxCreditHours));

        // A new teacher with no Id but an existing TeacherCode takes over that teacher's row and
        // Id. It does not become a second teacher.
        var sameCode = new Teacher { Name = "Replacement", TeacherCode = teacher.TeacherCode };
        await _db.SaveTeacherAsync(sameCode);
        Assert.Equal(teacher.Id, sameCode.Id);
        Assert.Equal("Replacement", (await _db.GetTeachersAsync()).Single(t => t.Id == teacher.Id).Name);

        var before = await _db.GetTimetableEntriesAsync(2019);
        Assert.Contains(before, e => e.TeacherId == teacher.Id);
        await _db.DeleteTeacherAsync(teacher.Id);
        Assert.DoesNotContain(await _db.GetTeachersAsync(), t => t.Id == teacher.Id);
        var left = await _db.GetTimetableEntriesAsync(2019);
        Assert.Equal(before.Count(e => e.TeacherId != teacher.Id), left.Count);
    }

    [Fact]
    public async Task School_profile_reads_its_defaults_until_saved_as_configured()
    {
        await _db.InitializeAsync();
        // Emptying the settings table forces the profile to be read from its defaults.
        await ExecuteAsync("DELETE FROM SchoolSettings");

        var first = await _db.GetSchoolProfileAsync();
        Assert.Equal("Primary & Middle School", first.SchoolName);
        // Reading the defaults also writes them, as five rows, yet the profile still does not
        // count as configured.
        Assert.Equal(5L, await ExecuteAsync("SELECT COUNT(*) FROM SchoolSettings"));
        Assert.False(await _db.IsSchoolProfileConfiguredAsync());

        first.SchoolName = "Hillside Academy";
        first.AcademicYear = "2020";
        first.ContactPhone = "+251 11 000 0000";
        // Only a save with markConfigured set makes IsSchoolProfileConfiguredAsync return true.
        await _db.SaveSchoolProfileAsync(first, markConfigured: true);

        var back = await _db.GetSchoolProfileAsync();
        Assert.Equal(("Hillside Academy", "2020", "+251 11 000 0000"), (back.SchoolName, back.AcademicYear, back.ContactPhone));
        Assert.True(await _db.IsSchoolProfileConfiguredAsync());
    }

    [Fact]
    public async Task Credit_hours_of_the_saved_timetable_agree_with_the_generator()
    {
        var result = await TestSchool.SeedAndGenerateAsync(_db);
        await _db.SaveTimetableEntriesBulkAsync(result.Timetable, 2019);

        var rows = await _db.CalculateAllTeacherCreditHoursAsync(2019);

        Assert.Equal(result.CreditHours.Count, rows.Count);
        // The totals add up to the 630 scheduled periods, so each period counts as one credit hour
        // for its teacher.
        Assert.Equal(630, rows.Sum(r => r.TotalCreditHours));
        foreach (var row in rows)
        {
            // Each teacher's row from the saved timetable must match the figures the generator
            // computed for that teacher.
            var expected = result.CreditHours[row.TeacherId];
            Assert.Equal((expected.NumberOfClasses, expected.TotalCreditHours, expected.HoursPerClass), (row.NumberOfClasses, row.TotalCreditHours, row.HoursPerClass));
        }
    }

    [Fact]
    public void Generator_refuses_missing_inputs_and_unlicensed_optimization()
    {
        var generator = new PDFCompliantTimetableGenerator();
        var teachers = new List<Teacher> { new Teacher { Id = 1, Name = "T", TeacherCode = "01" } };
        var subjects = new List<Subject> { new Subject { Id = 1, Name = "Mathematics", ShortName = "Maths" } };
        var sections = new List<ClassSection> { new ClassSection { Id = 1, Name = "1A" } };

        // An empty input gives a failed result with one message and does not throw.
        var noSections = generator.GenerateTimetable(teachers, subjects, new List<ClassSection>(), new List<TimeSlot>());
        Assert.False(noSections.Success);
        Assert.Equal("No class sections found. Please add classes first.", Assert.Single(noSections.Conflicts));

        var noTeachers = generator.GenerateTimetable(new List<Teacher>(), subjects, sections, new List<TimeSlot>());
        Assert.False(noTeachers.Success);
        Assert.Equal("No teachers found. Please add teachers first.", Assert.Single(noTeachers.Conflicts));

        // With the extra year and a true flag, the generator asks for optimization. Without a
        // license that unlocks it, the generator throws, and the exception names the refused
        // feature.
        var refused = Assert.Throws<EntitlementException>(() => generator.GenerateTimetable(teachers, subjects, sections, new List<TimeSlot>(), 2019, true));
        Assert.Equal("AdvancedOptimization", refused.FeatureKey);
    }

    /// <summary>
    /// Runs one fixed statement on the program's database file and returns its scalar result.
    /// </summary>
    private static async Task<object?> ExecuteAsync(string sql)
    {
        // This opens pdf_timetable.db in the test's base directory, outside the service.
        // ExecuteScalar gives the first column of the first row: a long for COUNT(*), hence 5L,
        // and null for a DELETE.
        await using var connection = new SqliteConnection($"Data Source={Path.Combine(AppContext.BaseDirectory, "pdf_timetable.db")}");
        await connection.OpenAsync();
        await using var command = new SqliteCommand(sql, connection);
        return await command.ExecuteScalarAsync();
    }
}
