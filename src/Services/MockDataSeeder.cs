/*
 * Fills the timetable database with a fixed sample school of eighteen class sections and
 * twenty-three teachers. SeedMockDataAsync first prepares the database service, then either
 * returns early or wipes all data and rebuilds it. Subject ids are not hard-coded: they are looked
 * up by name from the subjects present after the reset, and those ids become the keys of each
 * teacher's subject list and subject-to-class map. Class sections are saved before teachers.
 * Teachers refer to sections only by name strings such as "3A", the same strings used for the
 * section names saved earlier; nothing here links them by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TimetableApp.Data;
using TimetableApp.Models;

namespace TimetableApp.Services
{
    /// <summary>
    /// Keeps no state of its own between calls apart from the injected service, so calling
    /// SeedMockDataAsync twice with forceReset true rebuilds the same sample set twice.
    /// </summary>
    public class MockDataSeeder
    {
        /// <summary>
        /// Every read and write in the seeder goes through this service; the seeder never touches
        /// the database directly.
        /// </summary>
        private readonly PDFCompliantDatabaseService _databaseService;
        /// <summary>
        /// The service is stored as given; a null argument is not rejected here and only fails at
        /// the first call inside SeedMockDataAsync.
        /// </summary>
        public MockDataSeeder(PDFCompliantDatabaseService databaseService) { _databaseService = databaseService; }

        /// <summary>
        /// With forceReset false the method does nothing whenever at least one teacher exists, so
        /// it can run at every startup; with true it always erases and reloads. The steps run
        /// strictly in order: initialize, check, reset, read subjects, save sections, save
        /// teachers. An exception from any awaited call stops the run and propagates to the caller,
        /// and nothing here rolls back what was already reset or saved.
        /// </summary>
        public async Task SeedMockDataAsync(bool forceReset = false)
        {
            // Initialization runs first so that the teacher and section queries below have a
            // prepared database to read from.
            await _databaseService.InitializeAsync();
            // Only the teacher list decides whether seeding is needed; an empty list counts as an
            // unseeded database.
            var existingTeachers = await _databaseService.GetTeachersAsync();
            var existingClasses = await _databaseService.GetClassSectionsAsync();
            // Example: forceReset false with three stored teachers returns here and leaves
            // everything untouched. forceReset false with zero teachers, or forceReset true with
            // any number of teachers, continues to the reset below.
            if (!forceReset && existingTeachers.Any()) return;

            // Reset everything
            await _databaseService.ResetAllDataAsync();

            // Get subject IDs from DB
            List<Subject> subjects = await _databaseService.GetSubjectsAsync();

            // Maps a subject name to its id by exact, case-sensitive string comparison against the
            // list read just after the reset. When several subjects share a name, the first one in
            // the list wins. When no subject has the name, the result is 1; for example, a missing
            // "TVT" row makes tvtId equal 1, and every TVT assignment below is then saved under id
            // 1.
            int Sid(string name) => subjects.FirstOrDefault(s => s.Name == name)?.Id ?? 1;

            // All subject IDs
            int mathId = Sid("Mathematics");
            // Each name must match the stored subject name character for character, including the
            // slash in "Moral/Ethics" and the capitals in "TVT". A spelling difference gives id 1
            // with no error.
            int englishId = Sid("English");
            int amharicId = Sid("Amharic");
            int esId = Sid("Environmental Science");
            int gsId = Sid("General Science");
            int aoId = Sid("Afan Oromo");
            int artId = Sid("Art");
            int computerId = Sid("Computer");
            int sportId = Sid("Sport");
            int moralId = Sid("Moral/Ethics");
            int sstudiesId = Sid("Social Studies");
            int civicsId = Sid("Civics");
            // Each id is resolved once here and reused by every teacher below. If two names fall
            // back to the same id, a teacher that lists both gets a dictionary initializer with a
            // repeated key. Teacher 10, with Moral/Ethics, Civics and Social Studies, is one such
            // case. The repeated key throws ArgumentException while the teacher list is being
            // built, before any teacher is saved.
            int tvtId = Sid("TVT");

            // ── Class Sections ───────────────────────────────
            var classes = new List<ClassSection>
            {
                new() { Name="1A", Grade=1, Section="A", StudentCount=35 },
                new() { Name="1B", Grade=1, Section="B", StudentCount=35 },
                new() { Name="2A", Grade=2, Section="A", StudentCount=35 },
                new() { Name="2B", Grade=2, Section="B", StudentCount=35 },
                new() { Name="2C", Grade=2, Section="C", StudentCount=35 },
                new() { Name="3A", Grade=3, Section="A", StudentCount=35 },
                new() { Name="3B", Grade=3, Section="B", StudentCount=35 },
                new() { Name="3C", Grade=3, Section="C", StudentCount=35 },
                new() { Name="3D", Grade=3, Section="D", StudentCount=35 },
                new() { Name="3E", Grade=3, Section="E", StudentCount=35 },
                new() { Name="4A", Grade=4, Section="A", StudentCount=35 },
                new() { Name="4B", Grade=4, Section="B", StudentCount=35 },
                new() { Name="5A", Grade=5, Section="A", StudentCount=35 },
                new() { Name="5B", Grade=5, Section="B", StudentCount=35 },
                new() { Name="6A", Grade=6, Section="A", StudentCount=35 },
                new() { Name="6B", Grade=6, Section="B", StudentCount=35 },
                new() { Name="7A", Grade=7, Section="A", StudentCount=30 },
                new() { Name="8A", Grade=8, Section="A", StudentCount=30 },
            };
            // Sections are awaited one at a time in list order, so all eighteen are stored before
            // any teacher. The list holds five grade-three sections, 3A to 3E, and only one
            // section each for grades seven and eight. Those two sections have 30 students rather
            // than 35.
            foreach (var c in classes) await _databaseService.SaveClassSectionAsync(c);

            // ── Teachers with realistic subject-class assignments ──
            // subject-class map: subject id → class names

            var teachers = new List<Teacher>
            {
                // 01 - GS: 7A,8A | Env Sci: 6A,6B
                new() {
                    // Each teacher has three related collections that are saved exactly as
                    // written. SubjectIds lists the subjects taught, AssignedClasses lists section
                    // names, and SubjectClassMap pairs each subject id with the section names for
                    // that subject. This method does not derive one collection from another or
                    // compare them, so keeping them consistent is up to whoever edits these
                    // literals. MaxCreditHours in the sample ranges from 22 to 30.
                    TeacherCode="01", Name="Sample Teacher 01", MaxCreditHours=22,
                    SubjectIds = new List<int>{ gsId, esId },
                    AssignedClasses = new List<string>{ "7A","8A","6A","6B" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { gsId, new List<string>{ "7A","8A" } },
                        { esId, new List<string>{ "6A","6B" } }
                    }
                },

                // 30 - Amharic 1A,1B + Computer 1A,1B,2A,2B,2C + Art 5A,5B,7A
                new() {
                    TeacherCode="30", Name="Mr. X", MaxCreditHours=27,
                    SubjectIds = new List<int>{ amharicId, computerId, artId },
                    AssignedClasses = new List<string>{ "1A","1B","2A","2B","2C","5A","5B","7A" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { amharicId, new List<string>{ "1A","1B" } },
                        { computerId, new List<string>{ "1A","1B","2A","2B","2C" } },
                        { artId, new List<string>{ "5A","5B","7A" } }
                    }
                },

                // 03 - Computer 3A-3E,4A,4B,6A,6B,7A,8A + TVT 7A,8A
                new() {
                    TeacherCode="03", Name="Sample Teacher 03", MaxCreditHours=26,
                    SubjectIds = new List<int>{ computerId, tvtId },
                    AssignedClasses = new List<string>{ "3A","3B","3C","3D","3E","4A","4B","6A","6B","7A","8A" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { computerId, new List<string>{ "3A","3B","3C","3D","3E","4A","4B","6A","6B","7A","8A" } },
                        { tvtId, new List<string>{ "7A","8A" } }
                    }
                },

                // 04 - English 2A, 4A, 4B, 5A, 5B
                new() {
                    TeacherCode="04", Name="Sample Teacher 04", MaxCreditHours=30,
                    SubjectIds = new List<int>{ englishId },
                    AssignedClasses = new List<string>{ "2A","4A","4B","5A","5B" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { englishId, new List<string>{ "2A","4A","4B","5A","5B" } }
                    }
                },

                // 05 - English 3A,3B,3C,3D,3E
                new() {
                    TeacherCode="05", Name="Sample Teacher 05", MaxCreditHours=30,
                    SubjectIds = new List<int>{ englishId },
                    AssignedClasses = new List<string>{ "3A","3B","3C","3D","3E" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { englishId, new List<string>{ "3A","3B","3C","3D","3E" } }
                    }
                },

                // 06 - Env Sci 2B, 4A, 4B, 5A, 5B
                new() {
                    TeacherCode="06", Name="Sample Teacher 06", MaxCreditHours=30,
                    SubjectIds = new List<int>{ esId },
                    AssignedClasses = new List<string>{ "2B","4A","4B","5A","5B" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { esId, new List<string>{ "2B","4A","4B","5A","5B" } }
                    }
                },

                // 07 - Math 6A, 6B, 7A, 8A
                new() {
                    TeacherCode="07", Name="Sample Teacher 07", MaxCreditHours=22,
                    SubjectIds = new List<int>{ mathId },
                    AssignedClasses = new List<string>{ "6A","6B","7A","8A" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { mathId, new List<string>{ "6A","6B","7A","8A" } }
                    }
                },

                // 08 - Math 3B, 4A, 4B, 5A, 5B
                new() {
                    TeacherCode="08", Name="Sample Teacher 08", MaxCreditHours=30,
                    SubjectIds = new List<int>{ mathId },
                    AssignedClasses = new List<string>{ "3B","4A","4B","5A","5B" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { mathId, new List<string>{ "3B","4A","4B","5A","5B" } }
                    }
                },

                // 09 - Math 1A, 1B, 3C, 3D, 3E
                new() {
                    TeacherCode="09", Name="Sample Teacher 09", MaxCreditHours=30,
                    SubjectIds = new List<int>{ mathId },
                    AssignedClasses = new List<string>{ "1A","1B","3C","3D","3E" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { mathId, new List<string>{ "1A","1B","3C","3D","3E" } }
                    }
                },

                // 10 - Moral 4A,4B,5A,5B,6A,6B; Civics & SocialStudies 7A,8A
                new() {
                    TeacherCode="10", Name="Sample Teacher 10", MaxCreditHours=30,
                    SubjectIds = new List<int>{ moralId, civicsId, sstudiesId },
                    AssignedClasses = new List<string>{ "4A","4B","5A","5B","6A","6B","7A","8A" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { moralId, new List<string>{ "4A","4B","5A","5B","6A","6B" } },
                        { civicsId, new List<string>{ "7A","8A" } },
                        { sstudiesId, new List<string>{ "7A","8A" } }
                    }
                },

                // 11 - English 1A,1B,2B,2C + Art 4A,4B
                new() {
                    TeacherCode="11", Name="Sample Teacher 11", MaxCreditHours=30,
                    SubjectIds = new List<int>{ englishId, artId },
                    AssignedClasses = new List<string>{ "1A","1B","2B","2C","4A","4B" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { englishId, new List<string>{ "1A","1B","2B","2C" } },
                        { artId, new List<string>{ "4A","4B" } }
                    }
                },

                // 12 - Amharic 3A,3B,6A,6B,7A,8A + Art 8A
                new() {
                    TeacherCode="12", Name="Sample Teacher 12", MaxCreditHours=29,
                    SubjectIds = new List<int>{ amharicId, artId },
                    AssignedClasses = new List<string>{ "3A","3B","6A","6B","7A","8A" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { amharicId, new List<string>{ "3A","3B","6A","6B","7A","8A" } },
                        { artId, new List<string>{ "8A" } }
                    }
                },

                // 13 - Amharic 3C,3D,4A,4B,5A,5B
                new() {
                    TeacherCode="13", Name="Sample Teacher 13", MaxCreditHours=30,
                    SubjectIds = new List<int>{ amharicId },
                    AssignedClasses = new List<string>{ "3C","3D","4A","4B","5A","5B" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { amharicId, new List<string>{ "3C","3D","4A","4B","5A","5B" } }
                    }
                },

                // 14 - English 6A,6B,7A,8A
                new() {
                    TeacherCode="14", Name="Sample Teacher 14", MaxCreditHours=22,
                    SubjectIds = new List<int>{ englishId },
                    AssignedClasses = new List<string>{ "6A","6B","7A","8A" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { englishId, new List<string>{ "6A","6B","7A","8A" } }
                    }
                },

                // 15 - Afan Oromo 3A,3B,3C,4A,4B,5A,5B,6A,6B,7A,8A
                new() {
                    TeacherCode="15", Name="Sample Teacher 15", MaxCreditHours=24,
                    SubjectIds = new List<int>{ aoId },
                    AssignedClasses = new List<string>{ "3A","3B","3C","4A","4B","5A","5B","6A","6B","7A","8A" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { aoId, new List<string>{ "3A","3B","3C","4A","4B","5A","5B","6A","6B","7A","8A" } }
                    }
                },

                // 16 - Sport 2B,3A-3E,4A,4B,5A,5B,6A,6B,7A,8A
                new() {
                    TeacherCode="16", Name="Sample Teacher 16", MaxCreditHours=28,
                    SubjectIds = new List<int>{ sportId },
                    AssignedClasses = new List<string>{ "2B","3A","3B","3C","3D","3E","4A","4B","5A","5B","6A","6B","7A","8A" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { sportId, new List<string>{ "2B","3A","3B","3C","3D","3E","4A","4B","5A","5B","6A","6B","7A","8A" } }
                    }
                },

                // 17 - Env Sci 3A-3E
                new() {
                    TeacherCode="17", Name="Sample Teacher 17", MaxCreditHours=30,
                    SubjectIds = new List<int>{ esId },
                    AssignedClasses = new List<string>{ "3A","3B","3C","3D","3E" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { esId, new List<string>{ "3A","3B","3C","3D","3E" } }
                    }
                },

                // 18 - Afan Oromo 1A,1B,2A,2B,2C,3D,3E + Sport 1A,1B,2A,2C
                new() {
                    TeacherCode="18", Name="Sample Teacher 18", MaxCreditHours=22,
                    SubjectIds = new List<int>{ aoId, sportId },
                    AssignedClasses = new List<string>{ "1A","1B","2A","2B","2C","3D","3E" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { aoId, new List<string>{ "1A","1B","2A","2B","2C","3D","3E" } },
                        { sportId, new List<string>{ "1A","1B","2A","2C" } }
                    }
                },

                // 20 - Env Sci 1A,1B,2A,2C + Art 6A,6B
                new() {
                    TeacherCode="20", Name="Sample Teacher 20", MaxCreditHours=30,
                    SubjectIds = new List<int>{ esId, artId },
                    AssignedClasses = new List<string>{ "1A","1B","2A","2C","6A","6B" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { esId, new List<string>{ "1A","1B","2A","2C" } },
                        { artId, new List<string>{ "6A","6B" } }
                    }
                },

                // 21 - Art 1A,1B,2A,2B,2C,3A-3E
                new() {
                    TeacherCode="21", Name="Sample Teacher 21", MaxCreditHours=30,
                    SubjectIds = new List<int>{ artId },
                    AssignedClasses = new List<string>{ "1A","1B","2A","2B","2C","3A","3B","3C","3D","3E" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { artId, new List<string>{ "1A","1B","2A","2B","2C","3A","3B","3C","3D","3E" } }
                    }
                },

                // 23 - Moral 1A,1B + Amharic 2A,2B,2C,3E
                new() {
                    TeacherCode="23", Name="Sample Teacher 23", MaxCreditHours=26,
                    SubjectIds = new List<int>{ moralId, amharicId },
                    AssignedClasses = new List<string>{ "1A","1B","2A","2B","2C","3E" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { moralId, new List<string>{ "1A","1B" } },
                        { amharicId, new List<string>{ "2A","2B","2C","3E" } }
                    }
                },

                // 24 - Math 2A,2B,2C,3A + Computer 5A,5B
                new() {
                    TeacherCode="24", Name="Sample Teacher 24", MaxCreditHours=28,
                    SubjectIds = new List<int>{ mathId, computerId },
                    AssignedClasses = new List<string>{ "2A","2B","2C","3A","5A","5B" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { mathId, new List<string>{ "2A","2B","2C","3A" } },
                        { computerId, new List<string>{ "5A","5B" } }
                    }
                },

                // 26 - Moral 2A,2B,2C,3A,3B,3C,3D,3E
                new() {
                    TeacherCode="26", Name="Sample Teacher 26", MaxCreditHours=24,
                    SubjectIds = new List<int>{ moralId },
                    AssignedClasses = new List<string>{ "2A","2B","2C","3A","3B","3C","3D","3E" },
                    SubjectClassMap = new Dictionary<int,List<string>> {
                        { moralId, new List<string>{ "2A","2B","2C","3A","3B","3C","3D","3E" } }
                    }
                },
            };

            // Teachers are saved one at a time in list order, twenty-three in all, after every
            // section already exists. If one save throws, the loop stops there: teachers earlier
            // in the list stay saved, later ones are not written, and this method does not undo
            // the reset.
            foreach (var t in teachers) await _databaseService.SaveTeacherAsync(t);
        }
    }
}
