// The Excel export and the Pro PDF export of a generated timetable, each read back from the file it writes.
using OfficeOpenXml;
using TimetableApp.Data;
using TimetableApp.Models;
using TimetableApp.Services;
using TimetableApp.Services.Licensing;
using UglyToad.PdfPig.Content;

public class ExportTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own service
    /// object. The tests that read it call SeedAndGenerateAsync first, which reseeds the data, so
    /// they do not depend on what an earlier test left behind.
    /// </summary>
    private readonly PDFCompliantDatabaseService _db = new PDFCompliantDatabaseService();

    /// <summary>
    /// A GUID in "N" format is 32 hex digits with no hyphens, so every call gives a fresh file name
    /// in the temp folder and runs do not collide.
    /// </summary>
    private static string TempPath(string extension) => Path.Combine(Path.GetTempPath(), $"timetable-test-{Guid.NewGuid():N}{extension}");

    /// <summary>
    /// The test's own licence state: Pro with PdfExport granted. The program never builds one.
    /// </summary>
    private class GrantedPdfExport : IEntitlementService
    {
        public bool IsPro => true;
        public string Edition => "Pro";
        public string LicensedCustomerName => "Hillside Education Trust";
        public string LicenseId => "LIC-TEST-42";
        public string LicenseType => "Annual";
        public DateTime? ExpirationDate => null;
        public LicenseVerificationStatus Status => LicenseVerificationStatus.Valid;
        public string StatusMessage => "";
        /// <summary>
        /// Only the exact key "PdfExport" is granted. Every other feature key reports false.
        /// </summary>
        public bool IsEntitled(string featureKey) => featureKey == "PdfExport";
        /// <summary>
        /// The feature key is passed for both constructor arguments. The refusal test checks only
        /// FeatureKey.
        /// </summary>
        public void DemandEntitlement(string featureKey) { if (!IsEntitled(featureKey)) throw new EntitlementException(featureKey, featureKey); }
        /// <summary>
        /// Refresh, import and remove all throw, so an export that called any of them would fail
        /// the test instead of touching licence files.
        /// </summary>
        public Task<LicenseVerificationResult> RefreshLicenseAsync() => throw new NotSupportedException();
        public Task<LicenseVerificationResult> ImportLicenseFromFileAsync(string sourceFilePath) => throw new NotSupportedException();
        public Task RemoveLicenseAsync() => throw new NotSupportedException();
        /// <summary>
        /// The accessors are empty, so handlers are dropped and the event never fires.
        /// </summary>
        public event EventHandler? LicenseStateChanged { add { } remove { } }
    }

    [Fact]
    public async Task Excel_export_writes_the_grade_master_and_teacher_load_sheets()
    {
        var result = await TestSchool.SeedAndGenerateAsync(_db);
        var sections = await _db.GetClassSectionsAsync();
        // Loads are sorted by teacher code so that loads[1] below is a fixed teacher from one run
        // to the next.
        var loads = result.CreditHours.Values.OrderBy(c => c.TeacherCode).ToList();
        string path = TempPath(".xlsx");

        ExcelExportService.ExportToExcel(path, result.Timetable, sections, await _db.GetTimeSlotsAsync(), loads, "Hillside Academy", "2019 ዓ.ም");

        using var package = new ExcelPackage(new FileInfo(path));
        // The workbook must hold exactly these four sheets, in this order.
        Assert.Equal(new[] { "Grade 1 - 3", "Grade 4 - 8", "Master Timetable", "Teacher Loads & Prep" }, package.Workbook.Worksheets.Select(w => w.Name));

        var master = package.Workbook.Worksheets["Master Timetable"];
        var entry = result.Timetable.First(e => e.ClassSectionName == "7A" && e.Day == 2);
        // Row 3 is searched from column 4 across two columns per section, one for the subject and
        // one for the teacher. Single fails if "7A" heads no column or more than one.
        int column = Enumerable.Range(4, sections.Count * 2).Single(c => master.Cells[3, c].Text == "7A");
        // Each day takes 7 rows and Monday (Day 0) period 1 sits on row 4. For Day 2, period 1 the
        // row is 4 + 2*7 + 1 - 1 = 18.
        int row = 4 + entry.Day * 7 + entry.Period - 1;
        Assert.Equal(entry.SubjectShortName, master.Cells[row, column].Text);
        // The teacher code sits in the column just right of the subject.
        Assert.Equal(entry.TeacherCode, master.Cells[row, column + 1].Text);

        var sheet = package.Workbook.Worksheets["Teacher Loads & Prep"];
        var load = loads[1];
        // Row 4 must hold the second teacher in code order. Columns 1 to 6 are read as displayed
        // text, so the numbers are compared as strings.
        Assert.Equal(new[] { load.TeacherCode, load.TeacherName, load.NumberOfClasses.ToString(), load.TotalCreditHours.ToString(), load.PreparationPeriods.ToString(), load.Formula },
            Enumerable.Range(1, 6).Select(c => sheet.Cells[4, c].Text));
    }

    [Fact]
    public void Pdf_export_is_refused_on_the_free_edition_and_writes_nothing()
    {
        string path = TempPath(".pdf");
        // A real entitlement service, with its clock guard on a fresh temp database, stands for
        // the free edition.
        var free = new EntitlementService(new ClockGuard(TempPath(".db")));
        // One entry is given so that the refusal can only come from the entitlement check and not
        // from empty data.
        var entries = new List<TimetableEntry> { new TimetableEntry { ClassSectionId = 1, Day = 0, Period = 1 } };

        var refused = Assert.Throws<EntitlementException>(() => new PdfExportService(free).ExportTimetableToPdf(path, "School", "2019", entries, new List<ClassSection>()));
        Assert.Equal("PdfExport", refused.FeatureKey);
        // No file may exist after the refusal, so the check has to run before anything is written.
        Assert.False(File.Exists(path));

        // Even with PdfExport granted, an empty entry list is refused with
        // InvalidOperationException and leaves no file.
        Assert.Throws<InvalidOperationException>(() => new PdfExportService(new GrantedPdfExport()).ExportTimetableToPdf(path, "School", "2019", new List<TimetableEntry>(), new List<ClassSection>()));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task Pdf_poster_holds_header_grid_and_footer_and_repeats_the_header_row_on_the_next_page()
    {
        var result = await TestSchool.SeedAndGenerateAsync(_db);
        var sections = await _db.GetClassSectionsAsync();
        string path = TempPath(".pdf");

        new PdfExportService(new GrantedPdfExport()).ExportTimetableToPdf(path, "Hillside Academy", new SchoolProfile().AcademicYear, result.Timetable, sections);

        using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
        var pages = pdf.GetPages().ToList();
        // At least two pages are needed to see the header row repeated.
        Assert.True(pages.Count >= 2);
        var first = pages[0];
        // The school name is printed upper-cased.
        Assert.Contains("HILLSIDE ACADEMY", first.Text);
        Assert.Contains("Licensed To: Hillside Education Trust", first.Text);
        Assert.Contains("Official Master Timetable — 2019 ", first.Text);
        Assert.Contains("Academic Year (Grades 1-8)", first.Text);
        // The licence id from the granted fake appears in the footer of the last page.
        Assert.Contains("Pro Commercial License: LIC-TEST-42", pages[^1].Text);

        // The grid header is Day, Time and No, followed by one column per section name.
        var headerRow = new[] { "Day", "Time", "No" }.Concat(sections.Select(s => s.Name)).ToList();
        Assert.All(headerRow, name => Assert.Contains(first.GetWords(), w => w.Text == name));
        Assert.All(headerRow, name => Assert.Contains(pages[1].GetWords(), w => w.Text == name));
        // Friday on the last page shows the grid runs through to the week's last day.
        Assert.Contains(pages[^1].GetWords(), w => w.Text == "Friday");

        // Monday period 1 is the first body row: its cell under the section's header holds the
        // subject short name with the teacher code on the line below.
        var entry = result.Timetable.Single(e => e.ClassSectionName == sections[0].Name && e.Day == 0 && e.Period == 1);
        var words = first.GetWords().ToList();
        // PDF y grows upward from the page bottom, so the largest Bottom picks the topmost
        // "2:30-3:15". That is Monday's first body row.
        double rowY = words.Where(w => w.Text == "2:30-3:15").Max(w => w.BoundingBox.Bottom);
        // The section header must appear as a single word on the page. Its centre x marks the
        // column.
        double columnX = words.Single(w => w.Text == sections[0].Name).BoundingBox.Centroid.X;
        // A word counts only if its centre is within 12 units of the column centre and its Bottom
        // lies strictly between minY and maxY.
        Word? At(string text, double minY, double maxY) => words.FirstOrDefault(w => w.Text == text
            && Math.Abs(w.BoundingBox.Centroid.X - columnX) < 12 && w.BoundingBox.Bottom > minY && w.BoundingBox.Bottom < maxY);
        Assert.NotNull(At(entry.SubjectShortName, rowY - 3, rowY + 3));
        // A smaller y is lower on the page. So a Bottom 3 to 12 units under the subject's baseline
        // is the line beneath it.
        Assert.NotNull(At(entry.TeacherCode, rowY - 12, rowY - 3));
    }
}
