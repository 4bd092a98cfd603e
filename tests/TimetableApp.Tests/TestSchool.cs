// Test helper: the seeded sample school as the program itself loads it, and a timetable generated from it.
using TimetableApp.Data;
using TimetableApp.Services;

internal static class TestSchool
{
    /// <summary>
    /// Reseeds the shared database file with forceReset true, as --verify-all-fields does, and
    /// runs the generator on the rows read back.
    /// </summary>
    public static async Task<PDFCompliantTimetableGenerator.GenerationResult> SeedAndGenerateAsync(PDFCompliantDatabaseService db)
    {
        await new MockDataSeeder(db).SeedMockDataAsync(true);
        return await GenerateAsync(db);
    }

    public static async Task<PDFCompliantTimetableGenerator.GenerationResult> GenerateAsync(PDFCompliantDatabaseService db) =>
        new PDFCompliantTimetableGenerator().GenerateTimetable(
            await db.GetTeachersAsync(), await db.GetSubjectsAsync(), await db.GetClassSectionsAsync(), await db.GetTimeSlotsAsync(), 2019, false);
}
