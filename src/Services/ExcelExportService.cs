/*
 * Builds a workbook in memory with EPPlus and writes it to one file. ExportToExcel sorts the class
 * sections into grade bands and calls CreateTimetableWorksheet once for each band that has
 * sections, then once more for all sections. It then adds the teacher-load sheet when credit-hour
 * rows are given. Each timetable sheet shows five days of seven periods as rows and two columns
 * per section, filled from entries matched on section id, day index and period. Sheets appear in
 * the order they are added, and nothing reaches disk until the final save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Drawing;
using TimetableApp.Models;
using TimetableApp.ViewModels;

namespace TimetableApp.Services
{
    public class ExcelExportService
    {
        /// <summary>
        /// Sections with a grade outside 1 to 8 appear only on the Master Timetable sheet. That
        /// sheet is always written, even for an empty section list, so the saved workbook always
        /// has at least one sheet. academicYear and schoolName are placed into the titles exactly
        /// as given.
        /// </summary>
        public static void ExportToExcel(string filePath, List<TimetableEntry> entries, List<ClassSection> classSections, List<TimeSlot> timeSlots, List<CreditHourCalculation> creditHours = null, string schoolName = "Primary & Middle School", string academicYear = "2019 ዓ.ም")
        {
            // The using block disposes the package after saving, and also when an exception is
            // thrown.
            using (var package = new ExcelPackage())
            {
                // 1. Create timetable per grades
                // Grade 1 - 3
                var grade1_3 = classSections.Where(c => c.Grade >= 1 && c.Grade <= 3).OrderBy(c => c.Grade).ThenBy(c => c.Section).ToList();
                // Skipping an empty band avoids a sheet with no section columns under its title.
                if (grade1_3.Any())
                {
                    CreateTimetableWorksheet(package, "Grade 1 - 3", grade1_3, entries, timeSlots, $"የ{academicYear} የክፍለ ጊዜ ሰንጠረዥ - {schoolName} (Grade 1 - 3)");
                }

                // Grade 4 - 8
                var grade4_8 = classSections.Where(c => c.Grade >= 4 && c.Grade <= 8).OrderBy(c => c.Grade).ThenBy(c => c.Section).ToList();
                if (grade4_8.Any())
                {
                    CreateTimetableWorksheet(package, "Grade 4 - 8", grade4_8, entries, timeSlots, $"የ{academicYear} የክፍለ ጊዜ ሰንጠረዥ - {schoolName} (Grade 4 - 8)");
                }

                // Master timetable with all class sections
                var allSections = classSections.OrderBy(c => c.Grade).ThenBy(c => c.Section).ToList();
                // allSections holds every section, ordered by grade and then section. Worksheet
                // names must be unique within a package, so the three sheet names passed here must
                // stay distinct.
                CreateTimetableWorksheet(package, "Master Timetable", allSections, entries, timeSlots, $"የ{academicYear} ጠቅላላ የክፍለ ጊዜ ሰንጠረዥ - {schoolName} (Master)");

                // 2. Create teacher loads
                if (creditHours != null && creditHours.Any())
                {
                    // The sheet is added only for a non-null, non-empty list, so a call without
                    // creditHours produces timetable sheets only.
                    CreateTeacherLoadsWorksheet(package, creditHours, schoolName, academicYear);
                }

                FileInfo fileInfo = new FileInfo(filePath);
                // An existing file is deleted before SaveAs writes a new one; if the delete
                // throws, the method leaves before anything is saved.
                if (fileInfo.Exists)
                {
                    fileInfo.Delete();
                }
                package.SaveAs(fileInfo);
            }
        }

        /// <summary>
        /// The caller must order sections by grade. GroupBy keeps first-appearance order and the
        /// header loop assigns columns in that order, while the body loop walks the list in its own
        /// order. Both orders must match for a section's header to sit above its cells. Example:
        /// sections 1A, 1B, 2A give totalColumns = 3 + 3 × 2 = 9, Grade 1 over columns 4 to 7 and
        /// Grade 2 over columns 8 to 9.
        /// </summary>
        private static void CreateTimetableWorksheet(ExcelPackage package, string sheetName, List<ClassSection> sections, List<TimetableEntry> entries, List<TimeSlot> timeSlots, string title)
        {
            var worksheet = package.Workbook.Worksheets.Add(sheetName);
            worksheet.View.ShowGridLines = true;

            // Columns: 
            // 1: Date / Merged
            // 2: Time / Merged
            // 3: No. of Hours / Merged
            // Subsequent columns: two columns per class section (Subject / Teacher Code)
            
            int totalColumns = 3 + sections.Count * 2;
            
            // Add Title row
            worksheet.Cells[1, 1, 1, totalColumns].Merge = true;
            // The title is merged across every column. With no sections, totalColumns is 3 and the
            // title covers only Date, Time and No.
            worksheet.Cells[1, 1].Value = title;
            worksheet.Cells[1, 1].Style.Font.Size = 16;
            worksheet.Cells[1, 1].Style.Font.Bold = true;
            worksheet.Cells[1, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            worksheet.Cells[1, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[1, 1].Style.Fill.BackgroundColor.SetColor(Color.FromArgb(235, 245, 255)); // Soft blue
            worksheet.Row(1).Height = 35;

            // 2nd Header Row: Grade Labels
            worksheet.Cells[2, 1].Value = "Date";
            // Date, Time and No each merge rows 2 and 3, so each label sits beside both the grade
            // row and the section-name row.
            worksheet.Cells[2, 1, 3, 1].Merge = true;

            worksheet.Cells[2, 2].Value = "Time";
            worksheet.Cells[2, 2, 3, 2].Merge = true;

            worksheet.Cells[2, 3].Value = "No";
            worksheet.Cells[2, 3, 3, 3].Merge = true;

            // Group sections by Grade to produce dynamic header mapping
            int startCol = 4;
            var groupedByGrade = sections.GroupBy(s => s.Grade).ToList();
            foreach (var gradeGroup in groupedByGrade)
            {
                int gradeStartCol = startCol;
                // Two columns per section, minus one, gives the last column. Three sections
                // starting at column 4 end at column 9.
                int gradeEndCol = startCol + gradeGroup.Count() * 2 - 1;

                worksheet.Cells[2, gradeStartCol, 2, gradeEndCol].Merge = true;
                worksheet.Cells[2, gradeStartCol].Value = $"Grade {gradeGroup.Key}";
                worksheet.Cells[2, gradeStartCol].Style.Font.Bold = true;
                worksheet.Cells[2, gradeStartCol].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                worksheet.Cells[2, gradeStartCol].Style.Fill.PatternType = ExcelFillStyle.Solid;
                worksheet.Cells[2, gradeStartCol].Style.Fill.BackgroundColor.SetColor(Color.FromArgb(220, 235, 250)); // Slightly darker blue

                // Each section gets a subject column 11 wide and a teacher-code column 7 wide.
                // startCol keeps advancing across grades and finishes at totalColumns + 1.
                foreach (var sec in gradeGroup)
                {
                    // Section name header
                    worksheet.Cells[3, startCol].Value = sec.Name;
                    worksheet.Cells[3, startCol].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                    worksheet.Cells[3, startCol].Style.Font.Bold = true;
                    worksheet.Column(startCol).Width = 11;

                    // Teacher code header column
                    worksheet.Cells[3, startCol + 1].Value = "cod";
                    worksheet.Cells[3, startCol + 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                    worksheet.Cells[3, startCol + 1].Style.Font.Bold = true;
                    worksheet.Column(startCol + 1).Width = 7;

                    startCol += 2;
                }
            }

            worksheet.Row(2).Height = 22;
            worksheet.Row(3).Height = 22;

            // Style Header Row
            worksheet.Cells[2, 1, 3, totalColumns].Style.Font.Bold = true;
            worksheet.Cells[2, 1, 3, totalColumns].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            worksheet.Cells[2, 1, 3, totalColumns].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

            // Rows for each day and period
            int currentRow = 4;
            string[] days = new[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday" };
            var dailySlots = SchoolTimeSlots.DailySlots;

            // Entries are keyed on an anonymous type of section id, day and period. When several
            // entries share a key, only the first in list order is kept, so ToDictionary never
            // meets a duplicate key. The lookup below builds an anonymous type with the same
            // property names, types and order, so its key compares equal.
            var entryLookup = entries.GroupBy(e => new { e.ClassSectionId, e.Day, e.Period })
                                     .ToDictionary(g => g.Key, g => g.First());

            // Day index d runs from 0 to 4 (Monday to Friday) and period p from 1 to 7. An entry
            // is shown only if its Day and Period match these values. Each day takes seven rows,
            // so the body fills rows 4 to 38.
            for (int d = 0; d < 5; d++)
            {
                int dayStartRow = currentRow;
                for (int p = 1; p <= 7; p++)
                {
                    worksheet.Row(currentRow).Height = 22;

                    worksheet.Cells[currentRow, 1].Value = days[d];
                    // Time labels come from SchoolTimeSlots.DailySlots. Period p uses slot p - 1,
                    // and a period beyond the slot count gets an empty time cell.
                    worksheet.Cells[currentRow, 2].Value = p <= dailySlots.Count ? $"{dailySlots[p - 1].Start}-{dailySlots[p - 1].End}" : "";
                    worksheet.Cells[currentRow, 3].Value = p;

                    // Center period / day index labels
                    worksheet.Cells[currentRow, 2].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                    worksheet.Cells[currentRow, 3].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                    int col = 4;
                    foreach (var sec in sections)
                    {
                        // A section with no entry for this slot leaves both of its cells empty,
                        // but col still moves by two, so the following sections stay aligned.
                        if (entryLookup.TryGetValue(new { ClassSectionId = sec.Id, Day = d, Period = p }, out var entry))
                        {
                            worksheet.Cells[currentRow, col].Value = entry.SubjectShortName;
                            worksheet.Cells[currentRow, col].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                            worksheet.Cells[currentRow, col].Style.Font.Bold = true;
                            worksheet.Cells[currentRow, col].Style.Font.Size = 10;

                            worksheet.Cells[currentRow, col + 1].Value = entry.TeacherCode;
                            worksheet.Cells[currentRow, col + 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                            worksheet.Cells[currentRow, col + 1].Style.Font.Size = 10;
                        }
                        col += 2;
                    }
                    currentRow++;
                }

                // Merge Day cells
                worksheet.Cells[dayStartRow, 1, currentRow - 1, 1].Merge = true;
                // The day name is written on all seven rows, but after the merge only the top
                // cell's value is shown.
                worksheet.Cells[dayStartRow, 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                worksheet.Cells[dayStartRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                worksheet.Cells[dayStartRow, 1].Style.Font.Bold = true;

                // Fill alternating day background shades
                var dayBg = (d % 2 == 0) ? Color.FromArgb(255, 255, 255) : Color.FromArgb(248, 250, 252);
                // Days with an even index (Monday, Wednesday, Friday) are filled white and the
                // others light grey-blue. The fill covers the whole seven-row block across every
                // column, while the header rows keep their own fill.
                worksheet.Cells[dayStartRow, 1, currentRow - 1, totalColumns].Style.Fill.PatternType = ExcelFillStyle.Solid;
                worksheet.Cells[dayStartRow, 1, currentRow - 1, totalColumns].Style.Fill.BackgroundColor.SetColor(dayBg);
            }

            // Borders and grid look
            var bodyRange = worksheet.Cells[2, 1, currentRow - 1, totalColumns];
            // Borders run from the header rows down to the last period row; the title row gets
            // none.
            bodyRange.Style.Border.Top.Style = ExcelBorderStyle.Thin;
            bodyRange.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            bodyRange.Style.Border.Left.Style = ExcelBorderStyle.Thin;
            bodyRange.Style.Border.Right.Style = ExcelBorderStyle.Thin;

            // Set standard column widths for Date, Time, No
            worksheet.Column(1).Width = 14;
            worksheet.Column(2).Width = 12;
            worksheet.Column(3).Width = 5;
        }

        /// <summary>
        /// Writes one row per CreditHourCalculation, in list order, starting at row 3 under a fixed
        /// six-column header. Values are copied as given, with no sorting or totals here.
        /// </summary>
        private static void CreateTeacherLoadsWorksheet(ExcelPackage package, List<CreditHourCalculation> creditHours, string schoolName, string academicYear)
        {
            var worksheet = package.Workbook.Worksheets.Add("Teacher Loads & Prep");
            worksheet.View.ShowGridLines = true;

            // Title
            worksheet.Cells[1, 1, 1, 6].Merge = true;
            // The title is merged over six columns, matching the six headers below.
            worksheet.Cells[1, 1].Value = $"የ{academicYear} የመምህራን የማስተማር ክፍለ ጊዜና የዝግጅት ጊዜ ሰንጠረዥ - {schoolName}";
            worksheet.Cells[1, 1].Style.Font.Size = 14;
            worksheet.Cells[1, 1].Style.Font.Bold = true;
            worksheet.Cells[1, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            worksheet.Cells[1, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[1, 1].Style.Fill.BackgroundColor.SetColor(Color.FromArgb(235, 245, 255));
            worksheet.Row(1).Height = 32;

            // Header Row
            var headers = new[] { "Code (አ/ቁ)", "Teacher Name (የመምህሩ ስም)", "Classes (ክፍል)", "Total Teaching Load (ድምር)", "Preparation Periods (ነጻ ጊዜ)", "Formula (የክፍለ ጊዜ ቀመር)" };
            for (int i = 0; i < headers.Length; i++)
            {
                worksheet.Cells[2, i + 1].Value = headers[i];
                worksheet.Cells[2, i + 1].Style.Font.Bold = true;
                worksheet.Cells[2, i + 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                worksheet.Cells[2, i + 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                worksheet.Cells[2, i + 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                worksheet.Cells[2, i + 1].Style.Fill.BackgroundColor.SetColor(Color.FromArgb(220, 235, 250));
            }
            worksheet.Row(2).Height = 24;

            // After the loop, row is one past the last data row, so the border range runs from the
            // header to row 2 + count. For example, three teachers fill rows 3 to 5 and get
            // borders over rows 2 to 5.
            int row = 3;
            foreach (var ch in creditHours)
            {
                worksheet.Cells[row, 1].Value = ch.TeacherCode;
                worksheet.Cells[row, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                worksheet.Cells[row, 2].Value = ch.TeacherName;
                worksheet.Cells[row, 2].Style.Font.Bold = true;

                worksheet.Cells[row, 3].Value = ch.NumberOfClasses;
                worksheet.Cells[row, 3].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                worksheet.Cells[row, 4].Value = ch.TotalCreditHours;
                worksheet.Cells[row, 4].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                worksheet.Cells[row, 4].Style.Font.Bold = true;

                worksheet.Cells[row, 5].Value = ch.PreparationPeriods;
                worksheet.Cells[row, 5].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                worksheet.Cells[row, 6].Value = ch.Formula;
                worksheet.Cells[row, 6].Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;

                worksheet.Row(row).Height = 20;
                row++;
            }

            // Borders & cell widths
            var bodyRange = worksheet.Cells[2, 1, row - 1, 6];
            bodyRange.Style.Border.Top.Style = ExcelBorderStyle.Thin;
            bodyRange.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            bodyRange.Style.Border.Left.Style = ExcelBorderStyle.Thin;
            bodyRange.Style.Border.Right.Style = ExcelBorderStyle.Thin;

            worksheet.Column(1).Width = 12;
            worksheet.Column(2).Width = 26;
            worksheet.Column(3).Width = 14;
            worksheet.Column(4).Width = 24;
            worksheet.Column(5).Width = 24;
            worksheet.Column(6).Width = 32;
        }
    }
}
