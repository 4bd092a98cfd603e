// The subject rules the generator and the teacher load rest on: grade parsing, the grade display and periods per grade.
using TimetableApp.Models;

public class SubjectRulesTests
{
    /// <summary>
    /// These are the eight grades used as the fallback when parsing finds nothing.
    /// </summary>
    private static readonly List<int> AllGrades = new List<int> { 1, 2, 3, 4, 5, 6, 7, 8 };

    [Fact]
    public void ParseGrades_reads_ranges_either_way_round_within_1_to_12_and_falls_back_to_all_grades()
    {
        // A reversed range is read either way round and returned ascending.
        Assert.Equal(new[] { 3, 4, 5 }, Subject.ParseGrades("5-3"));
        // The upper end is clamped to 12, giving 10, 11 and 12.
        Assert.Equal(new[] { 10, 11, 12 }, Subject.ParseGrades("10-14"));
        Assert.Equal(new[] { 7, 8 }, Subject.ParseGrades("Grade 7-8"));
        // Mixed separators are accepted. The duplicate 2 is dropped and the result is sorted.
        Assert.Equal(new[] { 2, 4, 6 }, Subject.ParseGrades("6, 2; 4 ፣ 2"));
        Assert.Equal(AllGrades, Subject.ParseGrades("  "));
        // Blank or digit-free text falls back to grades 1 to 8, not 1 to 12.
        Assert.Equal(AllGrades, Subject.ParseGrades("rubbish"));
    }

    [Fact]
    public void ApplicableGradesDisplay_shows_a_run_as_a_range_a_gap_as_a_list_and_eight_grades_as_1_to_8()
    {
        // Grades are sorted before display, so {5, 3, 4} shows as the run 3-5.
        Assert.Equal("3-5", new Subject { ApplicableGrades = new List<int> { 5, 3, 4 } }.ApplicableGradesDisplay);
        Assert.Equal("1, 3", new Subject { ApplicableGrades = new List<int> { 3, 1 } }.ApplicableGradesDisplay);
        Assert.Equal("1-8", new Subject { ApplicableGrades = new List<int> { 1, 2, 3, 4, 5, 6, 7, 8 } }.ApplicableGradesDisplay);
    }

    [Fact]
    public void GetPeriodsForGrade_uses_fallbacks_for_grades_1_to_6_replacements_for_7_and_8_and_0_elsewhere()
    {
        // With no grades given, the subject applies to all eight.
        Subject Make(string name, int periods, params int[] grades) =>
            new Subject { Name = name, RequiredPeriodsPerWeek = periods, ApplicableGrades = grades.Length > 0 ? grades.ToList() : AllGrades };

        // In grades 1 to 6 a count of 0 takes the subject's fallback (5 for Amharic), while a
        // non-zero count such as 4 is used as given.
        Assert.Equal(5, Make("Amharic", 0).GetPeriodsForGrade(3));
        Assert.Equal(4, Make("Amharic", 4).GetPeriodsForGrade(3));
        Assert.Equal(6, Make("Mathematics", 0).GetPeriodsForGrade(1));
        Assert.Equal(2, Make("Drama", 0).GetPeriodsForGrade(4));

        // In grades 7 and 8 the result does not follow the given count. Mathematics with 6 gives 5
        // in grade 7, Art with 3 gives 1, and Afan Oromo with 2 gives 3.
        Assert.Equal(5, Make("Mathematics", 6).GetPeriodsForGrade(7));
        Assert.Equal(4, Make("Mathematics", 4).GetPeriodsForGrade(8));
        Assert.Equal(1, Make("Art", 3).GetPeriodsForGrade(7));
        Assert.Equal(3, Make("Afan Oromo", 2).GetPeriodsForGrade(8));
        Assert.Equal(5, Make("General Science", 0, 7, 8).GetPeriodsForGrade(7));

        // A grade outside ApplicableGrades gives 0 whatever count is set.
        Assert.Equal(0, Make("General Science", 5, 7, 8).GetPeriodsForGrade(3));
    }
}
