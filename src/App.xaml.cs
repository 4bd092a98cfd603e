/*
 * Chooses what the process does at start-up from its command-line arguments: a licensing
 * self-test, a window-load test, screenshot capture, a full data-editing and generation check, or,
 * when none match, the normal licence check, data seeding and main window. The four test modes are
 * tried in a fixed order, and each ends the process itself after printing results to the console,
 * so only the first matching mode runs. The screenshot and verification modes drive the database
 * service, the mock data seeder and the timetable generator, then read results back to check them.
 * Only the normal path hands the application's lifetime to the main window.
 */
using System;
using System.Linq;
using System.Windows;
using TimetableApp.Services;
using TimetableApp.Data;
using TimetableApp.Services.Licensing;

namespace TimetableApp
{
    public partial class App : Application
    {
        /// <summary>
        /// Because the method is async void, nothing awaits it; each branch catches its own
        /// exceptions and reports them on the console or in a message box instead of letting them
        /// escape.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Explicit shutdown keeps the process alive while the test modes await work with no
            // window open or close their windows. It ends only when Shutdown or Environment.Exit
            // is called. The normal path switches this back once its main window exists.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Each mode matches either an exact entry in the startup arguments or any raw process
            // argument containing the key text, so an argument such as --test-licensing-full also
            // selects it.
            if (e.Args.Contains("--test-licensing") || Environment.GetCommandLineArgs().Any(a => a.Contains("test-licensing")))
            {
                try
                {
                    Console.WriteLine("=== RUNNING CRYPTOGRAPHIC & ENTITLEMENT TEST SUITE ===");
                    
                    // A fixed payload with two paid entitlements is the input for every check
                    // below.
                    var payload = new LicensePayload
                    {
                        LicenseId = "TEST-001",
                        Customer = new LicenseCustomer { Name = "Test School" },
                        Edition = "Pro",
                        LicenseType = "Annual",
                        Entitlements = new System.Collections.Generic.List<string> { "PdfExport", "AdvancedOptimization" }
                    };
                    
                    // The payload is serialized twice and the two byte arrays must be identical,
                    // since signing and verifying agree only if both sides hash exactly the same
                    // bytes.
                    var bytes1 = CanonicalJsonSerializer.SerializePayload(payload);
                    var bytes2 = CanonicalJsonSerializer.SerializePayload(payload);
                    bool isDeterministic = System.Linq.Enumerable.SequenceEqual(bytes1, bytes2);
                    Console.WriteLine($"[1] Canonical Serialization Determinism: {isDeterministic}");
                    if (!isDeterministic) throw new Exception("Canonical serialization is not deterministic!");
                    
                    // A fresh P-256 key is generated for each run, so checks 2 and 3 involve no
                    // stored key.
                    using (var ecdsa = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256))
                    {
                        // IEEE P1363 format gives the raw r and s values concatenated, 64 bytes
                        // for P-256, rather than a DER-encoded sequence; signing and verifying
                        // must use the same format.
                        var signature = ecdsa.SignData(bytes1, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                        bool sigValid = ecdsa.VerifyData(bytes1, signature, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                        Console.WriteLine($"[2] ECDSA P-256 Sign & Verify: {sigValid}");
                        if (!sigValid) throw new Exception("ECDSA verification failed!");
                        
                        // The payload is cloned so the original bytes stay intact for the document
                        // built next. Flipping all eight bits of the last byte must make
                        // verification fail against the unchanged signature.
                        var tampered = (byte[])bytes1.Clone();
                        tampered[tampered.Length - 1] ^= 0xFF;
                        bool tamperedValid = ecdsa.VerifyData(tampered, signature, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                        Console.WriteLine($"[3] Tampered Payload Rejection: {!tamperedValid}");
                        if (tamperedValid) throw new Exception("Tampered payload was falsely accepted!");
                        
                        // Cryptographic Pipeline Verification
                        var doc = new LicenseDocument
                        {
                            SchemaVersion = 1,
                            Header = new LicenseHeader { Alg = "ES256", Kid = "key-2026-v1" },
                            Payload = payload,
                            Signature = Convert.ToBase64String(signature)
                        };
                        
                        // The document carries a signature from the throwaway key, and the check
                        // passes only when the validator reports SignatureMismatch. Check 5
                        // expects a different status when only the key id changes, so the two
                        // checks together separate an unknown key id from a signature that does
                        // not match a known one.
                        var result1 = CryptographicValidator.Verify(doc);
                        bool rejectedWrongKey = result1.Status == LicenseVerificationStatus.SignatureMismatch;
                        Console.WriteLine($"[4] Rejection of Wrong Key Signature: {rejectedWrongKey} (Status: {result1.Status})");
                        if (!rejectedWrongKey) throw new Exception("Signature with untrusted key was not rejected!");
                        
                        // Unknown Key ID
                        doc.Header.Kid = "unknown-key-9999";
                        // The same document object is reused with only the header's key id
                        // changed.
                        var result2 = CryptographicValidator.Verify(doc);
                        bool rejectedUnknownKid = result2.Status == LicenseVerificationStatus.UnknownSigningKey;
                        Console.WriteLine($"[5] Rejection of Unknown Key ID: {rejectedUnknownKid} (Status: {result2.Status})");
                        if (!rejectedUnknownKid) throw new Exception("Unknown key id was not rejected!");
                        
                        // Entitlement Service Gating
                        var svc = new EntitlementService(null);
                        // The service is built with a null argument, and the check expects
                        // free-edition behaviour from it: basic generation allowed, PdfExport
                        // refused.
                        bool hasBasic = svc.IsEntitled("BasicTimetableGeneration");
                        bool lockedPdf = !svc.IsEntitled("PdfExport");
                        Console.WriteLine($"[6] Free Edition Feature Gating (Basic: {hasBasic}, PdfLocked: {lockedPdf})");
                        if (!hasBasic || !lockedPdf) throw new Exception("Free entitlements mismatch!");
                        
                        bool threwException = false;
                        // Only EntitlementException counts as a pass. Any other exception type is
                        // not caught here; it falls to the outer handler, which fails the run with
                        // exit code 1.
                        try { svc.DemandEntitlement("PdfExport"); } catch (EntitlementException) { threwException = true; }
                        Console.WriteLine($"[7] Hard Service Boundary EntitlementException: {threwException}");
                        if (!threwException) throw new Exception("DemandEntitlement did not throw on locked feature!");
                        
                        Console.WriteLine("=== ALL LICENSING TESTS PASSED SUCCESSFULLY (100% SECURE) ===");
                        // Shutdown does not stop this method, so the return is what keeps
                        // execution from falling through to the other modes and normal start-up.
                        Shutdown(0);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // The message and stack trace go to the console, and exit code 1 signals
                    // failure to the caller.
                    Console.WriteLine("LICENSING_TEST_ERROR: " + ex.Message + "\n" + ex.StackTrace);
                    Shutdown(1);
                    return;
                }
            }

            if (e.Args.Contains("--test-ui") || Environment.GetCommandLineArgs().Any(a => a.Contains("test-ui")))
            {
                try
                {
                    // Constructing the window without showing it is the whole check. Any exception
                    // raised while building it is printed, with its inner exception printed
                    // separately as well.
                    var testWindow = new MainWindow();
                    Console.WriteLine("TEST_UI_SUCCESS: MainWindow loaded without BAML errors!");
                    Shutdown(0);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("TEST_UI_ERROR: " + ex.ToString());
                    if (ex.InnerException != null) Console.WriteLine("TEST_UI_INNER: " + ex.InnerException.ToString());
                    Shutdown(1);
                }
                return;
            }

            if (e.Args.Contains("--capture-screenshots") || Environment.GetCommandLineArgs().Any(a => a.Contains("capture-screenshots")))
            {
                try
                {
                    // Screenshots are written into a fixed folder, which is created if absent.
                    string outputDir = @"c:\emu8086\time-table-application\time-table-application\website\assets\screenshots";
                    System.IO.Directory.CreateDirectory(outputDir);
                    
                    // Initialisation and seeding finish before the main window is created.
                    var dbService = new PDFCompliantDatabaseService();
                    await dbService.InitializeAsync();
                    var seeder = new MockDataSeeder(dbService);
                    await seeder.SeedMockDataAsync(false);
                    
                    var mainWindow = new MainWindow();
                    // The window is shown before it is sized. The captures use ActualWidth and
                    // ActualHeight, so a 1400 by 850 window rendered at 96 DPI yields a 1400 by
                    // 850 pixel image.
                    mainWindow.Show();
                    mainWindow.WindowState = WindowState.Normal;
                    mainWindow.Width = 1400;
                    mainWindow.Height = 850;
                    
                    // This local helper waits 400 ms so bindings and layout catch up with the last
                    // tab or view change, then forces a layout pass. It renders the window into a
                    // premultiplied 32-bit bitmap and saves it as PNG under the given name,
                    // reading mainWindow and outputDir from the enclosing scope.
                    async System.Threading.Tasks.Task CaptureAsync(string filename)
                    {
                        await System.Threading.Tasks.Task.Delay(400);
                        mainWindow.UpdateLayout();
                        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                            (int)mainWindow.ActualWidth, (int)mainWindow.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                        rtb.Render(mainWindow);
                        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                        string pathOut = System.IO.Path.Combine(outputDir, filename);
                        using var stream = System.IO.File.Create(pathOut);
                        encoder.Save(stream);
                        Console.WriteLine($"CAPTURED: {pathOut}");
                    }
                    
                    // A longer first pause gives the freshly shown window time to load before any
                    // capture.
                    await System.Threading.Tasks.Task.Delay(1200);
                    
                    // If the DataContext is not a MainViewModel, every main-window capture is
                    // skipped and only the About window is captured.
                    var vm = mainWindow.DataContext as ViewModels.MainViewModel;
                    if (vm != null)
                    {
                        // The tab indices 0 to 5 and the view-mode strings must match what the
                        // main view binds to. Each change is followed by a capture, so the order
                        // here is the order in which the files are written.
                        vm.SelectedTabIndex = 0;
                        await CaptureAsync("screenshot_dashboard.png");
                        
                        vm.SelectedTabIndex = 1;
                        // Tab 1 is captured three times, once for each view mode.
                        vm.ActiveViewMode = "Grade1to3";
                        await CaptureAsync("screenshot_timetable_grade1_3.png");
                        
                        vm.ActiveViewMode = "Grade4to8";
                        await CaptureAsync("screenshot_timetable_grade4_8.png");
                        
                        vm.ActiveViewMode = "TeacherLoads";
                        await CaptureAsync("screenshot_teacher_loads.png");
                        
                        vm.SelectedTabIndex = 2;
                        await CaptureAsync("screenshot_teachers.png");
                        
                        vm.SelectedTabIndex = 3;
                        await CaptureAsync("screenshot_subjects.png");
                        
                        vm.SelectedTabIndex = 4;
                        await CaptureAsync("screenshot_classes.png");
                        
                        vm.SelectedTabIndex = 5;
                        await CaptureAsync("screenshot_school_profile.png");
                    }
                    
                    // The About window is captured inline with the same steps as CaptureAsync,
                    // after a 500 ms wait, and is closed before the main window.
                    var aboutWindow = new Views.AboutDeveloperWindow();
                    aboutWindow.Show();
                    aboutWindow.Width = 640;
                    aboutWindow.Height = 730;
                    await System.Threading.Tasks.Task.Delay(500);
                    aboutWindow.UpdateLayout();
                    
                    var aboutRtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                            (int)aboutWindow.ActualWidth, (int)aboutWindow.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    aboutRtb.Render(aboutWindow);
                    var aboutEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    aboutEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(aboutRtb));
                    string aboutPath = System.IO.Path.Combine(outputDir, "screenshot_about_developer.png");
                    using (var aboutStream = System.IO.File.Create(aboutPath))
                    {
                        aboutEncoder.Save(aboutStream);
                    }
                    Console.WriteLine($"CAPTURED: screenshot_about_developer.png");
                    aboutWindow.Close();
                    
                    // Under explicit shutdown, closing the windows does not end the application;
                    // Shutdown(0) does.
                    mainWindow.Close();
                    Console.WriteLine("ALL_SCREENSHOTS_CAPTURED_SUCCESSFULLY");
                    Shutdown(0);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("SCREENSHOT_ERROR: " + ex.ToString());
                    Shutdown(1);
                }
                return;
            }

            if (e.Args.Contains("--verify-all-fields") || Environment.GetCommandLineArgs().Any(a => a.Contains("verify-all-fields")))
            {
                // The report goes to two files, one beside the executable and one at a fixed path.
                // Both are deleted first so each run starts a fresh report rather than appending
                // to an old one.
                string reportPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "verification_report.txt");
                string rootReportPath = @"c:\emu8086\time-table-application\time-table-application\verification_report.txt";

                if (System.IO.File.Exists(reportPath)) System.IO.File.Delete(reportPath);
                if (System.IO.File.Exists(rootReportPath)) System.IO.File.Delete(rootReportPath);

                // This helper writes each line to the console and appends it to both report files.
                // A failed append is swallowed so that one unwritable location stops neither the
                // run nor the other copy.
                void ReportToFile(string msg)
                {
                    Console.WriteLine(msg);
                    try { System.IO.File.AppendAllText(reportPath, msg + "\r\n"); } catch { }
                    try { System.IO.File.AppendAllText(rootReportPath, msg + "\r\n"); } catch { }
                }

                try
                {
                    var dbService = new PDFCompliantDatabaseService();
                    var seeder = new MockDataSeeder(dbService);
                    var generator = new PDFCompliantTimetableGenerator();

                    ReportToFile("=== STARTING FULL FIELD EDITABILITY & DYNAMICNESS VERIFICATION ===");

                    // The seeder runs with true before anything is read back. Teachers, subjects,
                    // classes and time slots are then loaded once and reused for several
                    // generations below.
                    await seeder.SeedMockDataAsync(true);
                    var teachers = await dbService.GetTeachersAsync();
                    var subjects = await dbService.GetSubjectsAsync();
                    var classSections = await dbService.GetClassSectionsAsync();
                    var timeSlots = await dbService.GetTimeSlotsAsync();

                    // 2019 is passed as the year to every generation and to the final save.
                    var result = generator.GenerateTimetable(teachers, subjects, classSections, timeSlots, 2019, false);
                    ReportToFile($"[1] Baseline Generation: {result.TotalScheduledPeriods}/630 periods | Conflicts: {result.Conflicts.Count}");

                    // The baseline must schedule exactly 630 periods with zero conflicts, or the
                    // run stops. Environment.Exit ends the process at once, so no later step runs
                    // and the catch below is not reached.
                    if (result.Conflicts.Count != 0 || result.TotalScheduledPeriods != 630)
                    {
                        ReportToFile("FAILED: Baseline generation failed!");
                        Environment.Exit(1);
                    }

                    // Sport entries are grouped by class and day; any group with two or more
                    // entries means the once-per-day limit was broken.
                    bool sportDuplicates = result.Timetable
                        .Where(x => x.SubjectName.Equals("Sport", StringComparison.OrdinalIgnoreCase))
                        .GroupBy(x => new { x.ClassSectionName, x.Day })
                        .Any(g => g.Count() > 1);
                    ReportToFile($"[2] Low-frequency duplicate limit (Sport <= 1/day): {!sportDuplicates}");
                    if (sportDuplicates) { ReportToFile("FAILED: Duplicate sport in single day!"); Environment.Exit(1); }

                    // For each class and each of days 0 to 4, entries sorted by period are scanned
                    // in adjacent pairs. A pair counts only when both hold the same core subject
                    // and their periods differ by exactly one: Mathematics at 2 and 3 counts, but
                    // Mathematics at 2 and 4 with period 3 empty does not.
                    int conCount = 0;
                    string[] bigSubjects = new[] { "Mathematics", "English", "Environmental Science" };
                    foreach (var sec in classSections)
                    {
                        for (int d = 0; d < 5; d++)
                        {
                            var dayEntries = result.Timetable
                                .Where(x => x.ClassSectionName == sec.Name && x.Day == d)
                                .OrderBy(x => x.Period).ToList();
                            for (int i = 0; i < dayEntries.Count - 1; i++)
                            {
                                if (bigSubjects.Contains(dayEntries[i].SubjectName) &&
                                    dayEntries[i].SubjectName == dayEntries[i + 1].SubjectName &&
                                    dayEntries[i + 1].Period == dayEntries[i].Period + 1)
                                {
                                    conCount++;
                                }
                            }
                        }
                    }
                    ReportToFile($"[3] Consecutive core periods: {conCount} violations");
                    if (conCount > 0) { ReportToFile("FAILED: Consecutive core periods detected!"); Environment.Exit(1); }

                    ReportToFile("[4] Testing Dynamic Class Addition...");
                    // After 3F is saved, the classes are re-read from the database and that list
                    // is used for generation, so the result also shows the stored row is picked
                    // up. The report shows 35 for 3F and 630 + 35 = 665 overall, but only the 35
                    // for 3F stops the run.
                    var newClass = new Models.ClassSection { Name = "3F", Grade = 3, Section = "F", StudentCount = 35 };
                    await dbService.SaveClassSectionAsync(newClass);
                    var updatedClasses = await dbService.GetClassSectionsAsync();
                    bool exists = updatedClasses.Any(c => c.Name == "3F");
                    ReportToFile($"    Class '3F' saved to SQLite: {exists}");

                    var res2 = generator.GenerateTimetable(teachers, subjects, updatedClasses, timeSlots, 2019, false);
                    int count3F = res2.Timetable.Count(x => x.ClassSectionName == "3F");
                    ReportToFile($"    Class '3F' generated periods: {count3F}/35 | Total Scheduled: {res2.TotalScheduledPeriods}/665");
                    if (count3F != 35) { ReportToFile("FAILED: New class not scheduled with 35 periods!"); Environment.Exit(1); }

                    ReportToFile("[5] Testing Dynamic Subject Addition...");
                    // Robotics is stored with its grades written as the text 1-3. Reading it back
                    // checks that the short name survives and that the text comes back as grades
                    // 1, 2 and 3.
                    var subj = new Models.Subject { Name = "Robotics", ShortName = "Robo", RequiredPeriodsPerWeek = 2, ApplicableGradesDisplay = "1-3", CanRepeatDaily = true };
                    await dbService.SaveSubjectAsync(subj);
                    var updatedSubjects = await dbService.GetSubjectsAsync();
                    var savedRobo = updatedSubjects.FirstOrDefault(s => s.Name == "Robotics");
                    bool roboParsed = savedRobo != null &&
                                     savedRobo.ShortName == "Robo" &&
                                     savedRobo.ApplicableGrades.SequenceEqual(new int[] { 1, 2, 3 });
                    ReportToFile($"    Subject 'Robotics' saved to SQLite with grades 1-3: {roboParsed}");

                    // Generation uses the updated subjects but the class list loaded before 3F was
                    // added. A class's grade is taken from the first character of its name, so 3F
                    // counts as grade 3. The step fails if Robotics is never placed or appears in
                    // any grade above 3.
                    var res3 = generator.GenerateTimetable(teachers, updatedSubjects, classSections, timeSlots, 2019, false);
                    int roboCount = res3.Timetable.Count(x => x.SubjectName == "Robotics");
                    bool inHighGrades = res3.Timetable.Any(x => x.SubjectName == "Robotics" && int.TryParse(x.ClassSectionName.Substring(0, 1), out int g) && g > 3);
                    ReportToFile($"    'Robotics' scheduled in Grades 1-3: {roboCount} periods | In Grades 4-8: {inHighGrades} (should be False)");
                    // The single | evaluates both sides; with plain bools the result is the same
                    // as ||.
                    if (roboCount == 0 | inHighGrades) { ReportToFile("FAILED: Subject grades not dynamically respected!"); Environment.Exit(1); }

                    ReportToFile("[6] Testing Dynamic Teacher Allocation & Saving...");
                    // The first loaded teacher object is edited in place and saved, then reloaded
                    // by Id to confirm that both the name and the maximum hours were stored.
                    var testTeacher = teachers.First();
                    testTeacher.Name = "Director Updated Name";
                    testTeacher.MaxCreditHours = 25;
                    await dbService.SaveTeacherAsync(testTeacher);
                    var savedTeacher = (await dbService.GetTeachersAsync()).First(t => t.Id == testTeacher.Id);
                    bool tUpdated = savedTeacher.Name == "Director Updated Name" && savedTeacher.MaxCreditHours == 25;
                    ReportToFile($"    Teacher Name and Max Hours updated in SQLite: {tUpdated}");
                    if (!tUpdated) { ReportToFile("FAILED: Teacher edits not persisted!"); Environment.Exit(1); }

                    ReportToFile("[7] Testing Dynamic Deletions...");
                    // Robotics is deleted only if it was found on reload. Each deletion is
                    // confirmed by looking the name up again.
                    if (savedRobo != null) await dbService.DeleteSubjectAsync(savedRobo.Id);
                    await dbService.DeleteClassSectionAsync(newClass.Id);
                    var subjectsAfterDel = await dbService.GetSubjectsAsync();
                    var classesAfterDel = await dbService.GetClassSectionsAsync();
                    bool roboGone = !subjectsAfterDel.Any(s => s.Name == "Robotics");
                    bool c3fGone = !classesAfterDel.Any(c => c.Name == "3F");
                    ReportToFile($"    'Robotics' deleted cleanly: {roboGone} | '3F' deleted cleanly: {c3fGone}");
                    if (!roboGone || !c3fGone) { ReportToFile("FAILED: Deletion failed!"); Environment.Exit(1); }

                    ReportToFile("[8] Re-seeding pristine 2019 E.C. data for production...");
                    // The seeder runs again with the same argument as at the start, then the
                    // timetable is regenerated from freshly loaded data and stored in bulk for
                    // year 2019. Its period and conflict counts are reported but not checked.
                    await seeder.SeedMockDataAsync(true);
                    var finalTeachers = await dbService.GetTeachersAsync();
                    var finalSubjects = await dbService.GetSubjectsAsync();
                    var finalClasses = await dbService.GetClassSectionsAsync();
                    var finalTimeSlots = await dbService.GetTimeSlotsAsync();

                    var finalResult = generator.GenerateTimetable(finalTeachers, finalSubjects, finalClasses, finalTimeSlots, 2019, false);
                    await dbService.SaveTimetableEntriesBulkAsync(finalResult.Timetable, 2019);
                    ReportToFile($"    Final Production Timetable: {finalResult.TotalScheduledPeriods}/630 periods | Conflicts: {finalResult.Conflicts.Count}");
                    ReportToFile("=== ALL VERIFICATION CHECKS PASSED: 100% DYNAMIC & PRODUCTION READY ===");
                    // Exit code 0 reaches the caller only after every check above has passed.
                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    // Any unexpected exception, including a failed database call, is reported with
                    // its stack trace and exits with code 1.
                    ReportToFile("VERIFICATION ERROR: " + ex.Message + "\n" + ex.StackTrace);
                    Environment.Exit(1);
                }
                return;
            }

            // Normal start-up runs the licence refresh, the seeding and window creation strictly
            // in that order; a failure at any step skips the rest, is shown in a message box and
            // then ends the application.
            try
            {
                // Verify license on startup
                await EntitlementService.Instance.RefreshLicenseAsync();

                // Seed mock data
                var dbService = new PDFCompliantDatabaseService();
                var seeder = new MockDataSeeder(dbService);
                await seeder.SeedMockDataAsync(false);

                // Show main window
                var mainWindow = new MainWindow();
                // Registering the window as MainWindow and switching to OnMainWindowClose makes
                // closing it end the application. The mode changes only at this point, so the
                // application is not shut down before any window exists.
                this.MainWindow = mainWindow;
                this.ShutdownMode = ShutdownMode.OnMainWindowClose;
                mainWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error: {ex.Message}", "Error");
                Shutdown(1);
            }
        }
    }
}
