/*
 * Lists the standard curriculum subjects with their grades and weekly periods for grades 1–6 and
 * 7–8, plus a list of names built from them.
 */
using System.Collections.Generic;

namespace TimetableApp.Models
{
    public static class SubjectTypes
    {
        /// <summary>
        /// A period count of 0 marks a grade band the subject is not taught in. The counts match
        /// the fallbacks in Subject.GetPeriodsForGrade, but nothing ties the two together.
        /// </summary>
        public record CurriculumSubject(string Name, string ShortName, List<int> Grades, int G1_6Periods, int G7_8Periods);

        public static readonly List<CurriculumSubject> CurriculumDefinitions = new List<CurriculumSubject>
        {
            new CurriculumSubject("Afan Oromo", "A/O", new List<int>{1,2,3,4,5,6,7,8}, 2, 3),
            new CurriculumSubject("Amharic", "Amh", new List<int>{1,2,3,4,5,6,7,8}, 5, 4),
            new CurriculumSubject("English", "Eng", new List<int>{1,2,3,4,5,6,7,8}, 6, 5),
            new CurriculumSubject("Mathematics", "Maths", new List<int>{1,2,3,4,5,6,7,8}, 6, 5),
            new CurriculumSubject("Environmental Science", "E/S", new List<int>{1,2,3,4,5,6}, 6, 0),
            new CurriculumSubject("General Science", "G/S", new List<int>{7,8}, 0, 5),
            new CurriculumSubject("Art", "Art", new List<int>{1,2,3,4,5,6,7,8}, 3, 1),
            new CurriculumSubject("Computer", "Com", new List<int>{1,2,3,4,5,6,7,8}, 2, 2),
            new CurriculumSubject("Sport", "Sport", new List<int>{1,2,3,4,5,6,7,8}, 2, 2),
            new CurriculumSubject("Moral/Ethics", "Ethic", new List<int>{1,2,3,4,5,6}, 3, 0),
            new CurriculumSubject("Social Studies", "S/studies", new List<int>{7,8}, 0, 3),
            new CurriculumSubject("Civics", "Civics", new List<int>{7,8}, 0, 3),
            new CurriculumSubject("TVT", "TVT", new List<int>{7,8}, 0, 2)
        };
        
        /// <summary>
        /// Static fields initialise in textual order, so this line must stay below
        /// CurriculumDefinitions. It copies the names once, so later changes to that list are not
        /// reflected here.
        /// </summary>
        public static readonly List<string> AllSubjects = new List<string>(System.Linq.Enumerable.Select(CurriculumDefinitions, c => c.Name));
    }
}
