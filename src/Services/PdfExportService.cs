/*
 * Renders the whole master timetable to a landscape A4 PDF in one call, but only after asking the
 * entitlement service for the "PdfExport" right. The method writes a two-column header with the
 * school and licensee details. It then writes one grid with Day, Time and No columns plus one
 * column per class section, and ends with a footer that carries the licence id. Entries are first
 * grouped into a dictionary keyed by section id, day index and period, so filling each grid cell
 * is a single lookup. The writer, PDF document and layout document are all disposed when the
 * method returns, so the file is only complete after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Kernel.Colors;
using iText.Kernel.Geom;
using TimetableApp.Models;
using TimetableApp.Services.Licensing;

namespace TimetableApp.Services
{
    public class PdfExportService
    {
        private readonly IEntitlementService _entitlementService;

        /// <summary>
        /// Passing null, or no argument, falls back to the shared EntitlementService instance.
        /// </summary>
        public PdfExportService(IEntitlementService? entitlementService = null)
        {
            _entitlementService = entitlementService ?? EntitlementService.Instance;
        }

        public void ExportTimetableToPdf(string filePath, string schoolName, string academicYear, List<TimetableEntry> entries, List<ClassSection> sections, string tierName = "Grades 1-8")
        {
            // The entitlement demand comes before the empty-list check and before PdfWriter opens
            // filePath.
            _entitlementService.DemandEntitlement("PdfExport");

            // A null or empty list is rejected before the writer is created, so no file is opened
            // at filePath for an empty timetable.
            if (entries == null || !entries.Any())
            {
                throw new InvalidOperationException("No timetable entries available to export.");
            }

            // The using declarations dispose in reverse order at method end: document, then
            // pdfDoc, then writer.
            using var writer = new PdfWriter(filePath);
            using var pdfDoc = new PdfDocument(writer);
            // Use Landscape A4
            pdfDoc.SetDefaultPageSize(PageSize.A4.Rotate());
            using var document = new Document(pdfDoc);
            // Margins are 20 points on every side, and both tables below stretch across the
            // remaining width.
            document.SetMargins(20, 20, 20, 20);

            // Colors
            var primaryBlue = new DeviceRgb(2, 132, 199);
            var bgLightBlue = new DeviceRgb(234, 244, 255);
            var darkText = new DeviceRgb(30, 41, 59);
            var grayText = new DeviceRgb(100, 116, 139);
            var borderGray = new DeviceRgb(226, 232, 240);

            // Header
            var headerTable = new Table(UnitValue.CreatePercentArray(new float[] { 70, 30 })).UseAllAvailableWidth();
            // The header table splits the width 70/30: the left cell holds the school name and
            // subtitle, and the right cell holds the licence details aligned right.
            headerTable.SetBorder(iText.Layout.Borders.Border.NO_BORDER);

            var titleCell = new Cell().SetBorder(iText.Layout.Borders.Border.NO_BORDER);
            titleCell.Add(new Paragraph(schoolName.ToUpperInvariant())
                .SetFontSize(16)
                .SetBold()
                .SetFontColor(primaryBlue));
            titleCell.Add(new Paragraph($"Official Master Timetable — {academicYear} Academic Year ({tierName})")
                .SetFontSize(10)
                .SetFontColor(grayText));
            headerTable.AddCell(titleCell);

            var printInfoCell = new Cell().SetBorder(iText.Layout.Borders.Border.NO_BORDER).SetTextAlignment(TextAlignment.RIGHT);
            printInfoCell.Add(new Paragraph($"Licensed To: {_entitlementService.LicensedCustomerName}")
                .SetFontSize(9)
                .SetBold()
                .SetFontColor(primaryBlue));
            printInfoCell.Add(new Paragraph($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm} | Pro Commercial Edition")
                .SetFontSize(8)
                .SetFontColor(grayText));
            headerTable.AddCell(printInfoCell);

            document.Add(headerTable);
            // A 4-point newline paragraph serves as a small vertical gap between the header and
            // the grid.
            document.Add(new Paragraph("\n").SetFontSize(4));

            // Table of classes (Day, Time, No + one column per section)
            var sortedSections = sections.OrderBy(s => s.Grade).ThenBy(s => s.Section).ToList();
            // Sections are ordered by Grade, then Section, to fix the column order. Widths are
            // percentages: 12 + 12 + 6 = 30 for the fixed columns, and 70 is split evenly among
            // the sections, so 7 sections get 10 each. With zero sections the loop never divides,
            // and the grid has only the three fixed columns.
            float[] colWidths = new float[3 + sortedSections.Count];
            colWidths[0] = 12f; // Day
            colWidths[1] = 12f; // Time
            colWidths[2] = 6f;  // No
            for (int i = 0; i < sortedSections.Count; i++)
            {
                colWidths[3 + i] = 70f / sortedSections.Count;
            }

            var table = new Table(UnitValue.CreatePercentArray(colWidths)).UseAllAvailableWidth();

            // Header cells
            AddHeaderCell("Day", 1f);
            AddHeaderCell("Time", 1f);
            AddHeaderCell("No", 1f);
            // Every column title goes through AddHeaderCell, so the title row repeats if the grid
            // runs onto another page.
            foreach (var sec in sortedSections)
            {
                AddHeaderCell(sec.Name, 1f);
            }

            // Content rows
            var days = new[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday" };
            // DailySlots is read by index p - 1 below; if it has fewer than 7 entries, the later
            // periods get a blank time cell instead of an index error.
            var slots = SchoolTimeSlots.DailySlots;

            // Build lookup dictionary for O(1) access
            var lookup = entries.GroupBy(e => (e.ClassSectionId, e.Day, e.Period))
                                .ToDictionary(g => g.Key, g => g.First());

            // The grid is always 5 days by 7 periods, 35 rows, whatever the entries hold. Lookup
            // keys pair sec.Id with the zero-based day index d (0 is Monday, as in days) and the
            // one-based period p, so entries must store Day and Period the same way. When several
            // entries share a key, only the first one is kept.
            for (int d = 0; d < 5; d++)
            {
                for (int p = 1; p <= 7; p++)
                {
                    // Even periods get a light grey fill and odd ones white, which stripes each
                    // day's seven rows.
                    var bgColor = (p % 2 == 0) ? new DeviceRgb(248, 250, 252) : ColorConstants.WHITE;

                    // Day cell
                    var dayCell = new Cell().Add(new Paragraph(days[d]).SetFontSize(8).SetBold().SetFontColor(darkText))
                                            .SetBackgroundColor(bgColor).SetPadding(2).SetBorder(new iText.Layout.Borders.SolidBorder(borderGray, 0.5f));
                    table.AddCell(dayCell);

                    // Time cell
                    string timeRange = p <= slots.Count ? $"{slots[p - 1].Start}-{slots[p - 1].End}" : "";
                    var timeCell = new Cell().Add(new Paragraph(timeRange).SetFontSize(7).SetFontColor(grayText))
                                             .SetBackgroundColor(bgColor).SetPadding(2).SetBorder(new iText.Layout.Borders.SolidBorder(borderGray, 0.5f));
                    table.AddCell(timeCell);

                    // Period cell
                    var pCell = new Cell().Add(new Paragraph(p.ToString()).SetFontSize(8).SetBold().SetFontColor(primaryBlue))
                                          .SetBackgroundColor(bgColor).SetTextAlignment(TextAlignment.CENTER)
                                          .SetPadding(2).SetBorder(new iText.Layout.Borders.SolidBorder(borderGray, 0.5f));
                    table.AddCell(pCell);

                    // Section subject cells
                    foreach (var sec in sortedSections)
                    {
                        var cell = new Cell().SetBackgroundColor(bgColor).SetPadding(2)
                                             .SetBorder(new iText.Layout.Borders.SolidBorder(borderGray, 0.5f));

                        // A hit shows the subject's short name in bold, with the teacher code
                        // beneath it.
                        if (lookup.TryGetValue((sec.Id, d, p), out var entry))
                        {
                            var cellParagraph = new Paragraph();
                            cellParagraph.Add(new Text(entry.SubjectShortName).SetFontSize(7.5f).SetBold().SetFontColor(darkText));
                            // The leading newline puts the teacher code on a second line inside
                            // the same paragraph.
                            cellParagraph.Add(new Text("\n" + entry.TeacherCode).SetFontSize(6.5f).SetFontColor(primaryBlue));
                            cell.Add(cellParagraph);
                            cell.SetTextAlignment(TextAlignment.CENTER);
                        }
                        else
                        {
                            // A missing key means a free period, shown as a faint dash so the cell
                            // is not left empty.
                            cell.Add(new Paragraph("—").SetFontSize(7).SetFontColor(new DeviceRgb(203, 213, 225)));
                            cell.SetTextAlignment(TextAlignment.CENTER);
                        }

                        table.AddCell(cell);
                    }
                }
            }

            document.Add(table);

            // Footer
            var footer = new Paragraph($"\n© {DateTime.Now.Year} {schoolName} • Automated School Timetable System • Pro Commercial License: {_entitlementService.LicenseId}")
                .SetFontSize(7.5f)
                .SetFontColor(grayText)
                .SetTextAlignment(TextAlignment.CENTER);
            // The footer year, like the Generated stamp, comes from the local clock at export
            // time.
            document.Add(footer);

            // This local function closes over table and primaryBlue, and it is only called after
            // table has been assigned.
            void AddHeaderCell(string text, float width)
            {
                var cell = new Cell().Add(new Paragraph(text).SetFontSize(8.5f).SetBold().SetFontColor(ColorConstants.WHITE));
                cell.SetBackgroundColor(primaryBlue);
                cell.SetTextAlignment(TextAlignment.CENTER);
                cell.SetVerticalAlignment(VerticalAlignment.MIDDLE);
                cell.SetPadding(4);
                // Using AddHeaderCell instead of AddCell places these cells in the table's header
                // row.
                table.AddHeaderCell(cell);
            }
        }
    }
}
